/*
 * Shows a searchable list of watch items and returns the chosen name through SelectedName. Init
 * loads the items, and each keystroke in the search box calls Fill again to rebuild the rows from
 * the full list. Enter, a double-click and the OK button all go through Accept. Accept closes with
 * OK only when the search text parses as an absolute address or a row is selected; otherwise the
 * dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator
{
    internal sealed class LadderAddressDialog : Form
    {
        /// <summary>
        /// The full, unfiltered source. Fill derives each visible row set from it and never changes
        /// it.
        /// </summary>
        private List<WatchItem> _items;
        private TextBox _txtSearch;
        private ListView _list;
        private ColumnHeader _colName;
        private ColumnHeader _colAddr;
        private ColumnHeader _colType;
        private ColumnHeader _colRemark;
        private Label _lblCount;
        private Button _btnOk;
        private Button _btnCancel;

        /// <summary>
        /// Set only by Accept, just before it closes with OK. It holds either the parsed address's
        /// Raw form or the Name text of the selected row.
        /// </summary>
        public string SelectedName { get; private set; }

        public LadderAddressDialog()
        {
            _items = new List<WatchItem>();
            InitializeComponent();
        }

        public void Init(List<WatchItem> items, string current)
        {
            // A null argument becomes an empty list, so Filter and the Count check in Fill never
            // see null.
            _items = items ?? new List<WatchItem>();
            Fill("");
            // Runs after Fill("") so every item can match. Because MultiSelect is false, a match
            // replaces the row-0 selection; with no match, row 0 stays selected.
            if (!string.IsNullOrEmpty(current))
                SelectName(current);
            _txtSearch.Focus();
        }

        private void Fill(string keyword)
        {
            List<WatchItem> src = LadderAddressFilter.Filter(_items, keyword);
            // EndUpdate sits in finally so the list is never left frozen if building a row throws.
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (WatchItem w in src)
                {
                    ListViewItem li = new ListViewItem(w.Name ?? "");
                    li.SubItems.Add(w.Address ?? "");
                    li.SubItems.Add(w.DataType.ToString());
                    li.SubItems.Add(w.Remark ?? "");
                    li.Tag = w;
                    _list.Items.Add(li);
                }
            }
            finally { _list.EndUpdate(); }

            // Separates an empty source from a filter with no hits: with 10 items and no match,
            // the label shows a count of 0 instead of the no-items text.
            _lblCount.Text = _items.Count == 0
                ? "当前没有监视项"
                : "共 " + src.Count + " 条，回车/双击选中";

            // Preselecting the top row lets Enter accept the best match at once.
            if (_list.Items.Count > 0)
                _list.Items[0].Selected = true;
        }

        private void SelectName(string name)
        {
            foreach (ListViewItem li in _list.Items)
            {
                // Ordinal, case-sensitive match against the Name column only.
                if (string.Equals(li.Text, name, StringComparison.Ordinal))
                {
                    li.Selected = true;
                    li.Focused = true;
                    li.EnsureVisible();
                    return;
                }
            }
        }

        private void TxtSearch_TextChanged(object sender, EventArgs e)
        {
            Fill(_txtSearch.Text);
        }

        private void TxtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Down moves focus from the search box into the list at its first row.
            if (e.KeyCode == Keys.Down)
            {
                if (_list.Items.Count > 0)
                {
                    _list.Focus();
                    _list.Items[0].Selected = true;
                }
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Return)
            {
                Accept();
                e.Handled = true;
            }
        }

        private void List_DoubleClick(object sender, EventArgs e)
        {
            Accept();
        }

        private void List_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                Accept();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            Accept();
        }

        private void Accept()
        {
            // 1) 搜索框是绝对地址 -> 不在监视表也接受
            string abs = (_txtSearch.Text ?? "").Trim();
            MbAddress m;
            string el;
            // Parsed text wins over any highlighted row, so an address typed outside the list is
            // still accepted.
            if (ExternalVars.TryParseAbsolute(abs, out m, out el))
            {
                SelectedName = m.Raw;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // 2) 否则必须在监视表中选中
            if (_list.SelectedItems.Count == 0) return;
            SelectedName = _list.SelectedItems[0].Text;
            DialogResult = DialogResult.OK;
            Close();
        }

        #region Designer

        private void InitializeComponent()
        {
            this._txtSearch = new TextBox();
            this._list = new ListView();
            this._colName = new ColumnHeader();
            this._colAddr = new ColumnHeader();
            this._colType = new ColumnHeader();
            this._colRemark = new ColumnHeader();
            this._lblCount = new Label();
            this._btnOk = new Button();
            this._btnCancel = new Button();
            this.SuspendLayout();

            // _txtSearch
            this._txtSearch.Anchor = ((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right);
            this._txtSearch.BorderStyle = BorderStyle.FixedSingle;
            this._txtSearch.Font = new Font("Microsoft YaHei UI", 10F);
            this._txtSearch.Location = new Point(12, 12);
            this._txtSearch.Name = "_txtSearch";
            this._txtSearch.Size = new Size(428, 27);
            this._txtSearch.TabIndex = 0;
            this._txtSearch.TextChanged += new EventHandler(this.TxtSearch_TextChanged);
            this._txtSearch.KeyDown += new KeyEventHandler(this.TxtSearch_KeyDown);

            // _list
            this._list.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right;
            this._list.BorderStyle = BorderStyle.FixedSingle;
            this._list.Columns.AddRange(new ColumnHeader[] { this._colName, this._colAddr, this._colType, this._colRemark });
            this._list.Font = new Font("Microsoft YaHei UI", 9F);
            this._list.FullRowSelect = true;
            this._list.GridLines = false;
            this._list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this._list.HideSelection = false;
            this._list.Location = new Point(12, 45);
            this._list.MultiSelect = false;
            this._list.Name = "_list";
            this._list.Size = new Size(428, 297);
            this._list.TabIndex = 1;
            this._list.UseCompatibleStateImageBehavior = false;
            this._list.View = View.Details;
            this._list.DoubleClick += new EventHandler(this.List_DoubleClick);
            this._list.KeyDown += new KeyEventHandler(this.List_KeyDown);

            // columns
            this._colName.Text = "地址名";
            this._colName.Width = 150;
            this._colAddr.Text = "地址";
            this._colAddr.Width = 110;
            this._colType.Text = "类型";
            this._colType.Width = 62;
            this._colRemark.Text = "备注";
            this._colRemark.Width = 100;

            // _lblCount
            this._lblCount.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this._lblCount.Font = new Font("Microsoft YaHei UI", 8.5F);
            this._lblCount.ForeColor = Color.FromArgb(110, 120, 135);
            this._lblCount.Location = new Point(12, 350);
            this._lblCount.Name = "_lblCount";
            this._lblCount.Size = new Size(200, 22);
            this._lblCount.TabIndex = 2;
            this._lblCount.Text = "";
            this._lblCount.TextAlign = ContentAlignment.MiddleLeft;

            // _btnOk
            this._btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._btnOk.BackColor = Color.White;
            this._btnOk.FlatAppearance.BorderColor = Color.FromArgb(220, 226, 234);
            this._btnOk.FlatStyle = FlatStyle.Flat;
            this._btnOk.Font = new Font("Microsoft YaHei UI", 9F);
            this._btnOk.Location = new Point(283, 348);
            this._btnOk.Name = "_btnOk";
            this._btnOk.Size = new Size(74, 27);
            this._btnOk.TabIndex = 3;
            this._btnOk.Text = "确定";
            this._btnOk.UseVisualStyleBackColor = false;
            this._btnOk.Click += new EventHandler(this.BtnOk_Click);

            // _btnCancel
            this._btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._btnCancel.BackColor = Color.White;
            this._btnCancel.DialogResult = DialogResult.Cancel;
            this._btnCancel.FlatAppearance.BorderColor = Color.FromArgb(220, 226, 234);
            this._btnCancel.FlatStyle = FlatStyle.Flat;
            this._btnCancel.Font = new Font("Microsoft YaHei UI", 9F);
            this._btnCancel.Location = new Point(363, 348);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new Size(74, 27);
            this._btnCancel.TabIndex = 4;
            this._btnCancel.Text = "取消";
            this._btnCancel.UseVisualStyleBackColor = false;

            // form
            this.AcceptButton = this._btnOk;
            this.BackColor = Color.White;
            this.CancelButton = this._btnCancel;
            this.ClientSize = new Size(452, 387);
            this.Controls.Add(this._txtSearch);
            this.Controls.Add(this._list);
            this.Controls.Add(this._lblCount);
            this.Controls.Add(this._btnOk);
            this.Controls.Add(this._btnCancel);
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LadderAddressDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "选择地址";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
