/*
 * Lets the user pick one saved variable from a read-only grid of name, address and type. The
 * constructor builds the controls, keeps the list, wires the OK button, a double-click and
 * selection changes to the same accept path, then fills the grid. On accept, the item at the
 * current row's position becomes Selected and the dialog closes with OK. Cancel comes only from
 * the designer-set cancel button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator
{
    // 变量选择器：从已保存的变量列表中选择一个变量。
    internal sealed class VariablePickerDialog : Form
    {
        private readonly List<WatchItem> _items;
        private System.ComponentModel.IContainer components;
        private Label _lblHeader;
        private DataGridView _grid;
        private DataGridViewTextBoxColumn _colName;
        private DataGridViewTextBoxColumn _colAddr;
        private DataGridViewTextBoxColumn _colType;
        private Label _lblEmpty;
        private Button _btnOk;
        private Button _btnCancel;

        // 调用方读取已选中的变量项
        public WatchItem Selected { get; private set; }

        public VariablePickerDialog(List<WatchItem> items)
        {
            InitializeComponent();

            // A null list is treated as empty, so Populate shows the empty-state label instead of
            // failing.
            _items = items ?? new List<WatchItem>();
            Selected = null;

            _btnOk.Click += (s, e) => Accept();
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Accept(); };
            // OK is enabled only while some row is current.
            _grid.SelectionChanged += (s, e) =>
                _btnOk.Enabled = _grid.CurrentRow != null;

            Populate();
        }

        // 接受当前选择项并关闭对话框
        private void Accept()
        {
            if (_grid.CurrentRow == null) return;
            // Row positions match list positions because Populate adds exactly one row per item,
            // in list order.
            int i = _grid.CurrentRow.Index;
            if (i >= 0 && i < _items.Count) Selected = _items[i];
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }

        // 填充变量列表
        private void Populate()
        {
            // With no items, the grid is hidden and the message label takes its place, and OK
            // stays disabled.
            if (_items.Count == 0)
            {
                _grid.Visible = false;
                _lblEmpty.Visible = true;
                _btnOk.Enabled = false;
                return;
            }

            foreach (WatchItem it in _items)
            {
                int idx = _grid.Rows.Add();
                _grid.Rows[idx].Cells[0].Value = it.Name;
                _grid.Rows[idx].Cells[1].Value = it.Address;
                // The type column shows the display name of the data type, not its raw value.
                _grid.Rows[idx].Cells[2].Value = MbDataTypes.Name(it.DataType);
            }

            // Making the first row current up front lets OK or Enter accept at once without a
            // click.
            if (_grid.Rows.Count > 0)
            {
                _grid.Rows[0].Selected = true;
                _grid.CurrentCell = _grid.Rows[0].Cells[0];
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            this._lblHeader = new System.Windows.Forms.Label();
            this._grid = new System.Windows.Forms.DataGridView();
            this._colName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._colAddr = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._colType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._lblEmpty = new System.Windows.Forms.Label();
            this._btnOk = new System.Windows.Forms.Button();
            this._btnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            this.SuspendLayout();
            //
            // _lblHeader
            //
            this._lblHeader.AutoSize = false;
            this._lblHeader.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblHeader.ForeColor = System.Drawing.Color.FromArgb(110, 120, 135);
            this._lblHeader.Location = new System.Drawing.Point(12, 10);
            this._lblHeader.Name = "_lblHeader";
            this._lblHeader.Size = new System.Drawing.Size(416, 22);
            this._lblHeader.TabIndex = 0;
            this._lblHeader.Text = "请选择变量，将填充到对话框的地址输入框中。";
            this._lblHeader.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _grid
            //
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.FromArgb(240, 244, 249);
            dataGridViewCellStyle1.Font = new System.Drawing.Font("微软雅黑", 8.5F);
            dataGridViewCellStyle1.ForeColor = System.Drawing.Color.FromArgb(110, 120, 135);
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.Color.FromArgb(240, 244, 249);
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.Color.FromArgb(110, 120, 135);
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("微软雅黑", 9F);
            dataGridViewCellStyle2.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.Color.FromArgb(198, 224, 255);
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Consolas", 9F);
            dataGridViewCellStyle3.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.Color.FromArgb(198, 224, 255);
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._grid.AllowUserToAddRows = false;
            this._grid.AllowUserToDeleteRows = false;
            this._grid.AllowUserToResizeRows = false;
            this._grid.BackgroundColor = System.Drawing.Color.White;
            this._grid.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this._grid.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this._grid.ColumnHeadersHeight = 26;
            this._grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this._grid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this._colName,
            this._colAddr,
            this._colType});
            this._grid.DefaultCellStyle = dataGridViewCellStyle2;
            this._grid.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this._grid.GridColor = System.Drawing.Color.FromArgb(232, 236, 242);
            this._grid.Location = new System.Drawing.Point(12, 36);
            this._grid.MultiSelect = false;
            this._grid.Name = "_grid";
            this._grid.ReadOnly = true;
            this._grid.RowHeadersVisible = false;
            this._grid.RowTemplate.Height = 23;
            this._grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this._grid.Size = new System.Drawing.Size(416, 218);
            this._grid.TabIndex = 1;
            //
            // _colName
            //
            this._colName.HeaderText = "名称";
            this._colName.Name = "_colName";
            this._colName.ReadOnly = true;
            this._colName.Width = 150;
            //
            // _colAddr
            //
            this._colAddr.DefaultCellStyle = dataGridViewCellStyle3;
            this._colAddr.HeaderText = "地址";
            this._colAddr.Name = "_colAddr";
            this._colAddr.ReadOnly = true;
            this._colAddr.Width = 150;
            //
            // _colType
            //
            this._colType.HeaderText = "类型";
            this._colType.Name = "_colType";
            this._colType.ReadOnly = true;
            this._colType.Width = 114;
            //
            // _lblEmpty
            //
            this._lblEmpty.AutoSize = false;
            this._lblEmpty.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblEmpty.ForeColor = System.Drawing.Color.FromArgb(190, 55, 50);
            this._lblEmpty.Location = new System.Drawing.Point(12, 36);
            this._lblEmpty.Name = "_lblEmpty";
            this._lblEmpty.Size = new System.Drawing.Size(416, 218);
            this._lblEmpty.TabIndex = 2;
            this._lblEmpty.Text = "暂无已保存的变量。\r\n请先在数据库管理页签中添加并保存变量。";
            this._lblEmpty.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._lblEmpty.Visible = false;
            //
            // _btnOk
            //
            this._btnOk.BackColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._btnOk.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnOk.Enabled = false;
            this._btnOk.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._btnOk.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnOk.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold);
            this._btnOk.ForeColor = System.Drawing.Color.White;
            this._btnOk.Location = new System.Drawing.Point(256, 262);
            this._btnOk.Name = "_btnOk";
            this._btnOk.Size = new System.Drawing.Size(84, 27);
            this._btnOk.TabIndex = 3;
            this._btnOk.Text = "确定";
            this._btnOk.UseVisualStyleBackColor = false;
            //
            // _btnCancel
            //
            this._btnCancel.BackColor = System.Drawing.Color.White;
            this._btnCancel.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCancel.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnCancel.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._btnCancel.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._btnCancel.Location = new System.Drawing.Point(348, 262);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new System.Drawing.Size(80, 27);
            this._btnCancel.TabIndex = 4;
            this._btnCancel.Text = "取消";
            this._btnCancel.UseVisualStyleBackColor = false;
            //
            // VariablePickerDialog
            //
            this.AcceptButton = this._btnOk;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this._btnCancel;
            this.ClientSize = new System.Drawing.Size(440, 320);
            this.Controls.Add(this._lblHeader);
            this.Controls.Add(this._grid);
            this.Controls.Add(this._lblEmpty);
            this.Controls.Add(this._btnOk);
            this.Controls.Add(this._btnCancel);
            this.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "VariablePickerDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "选择变量";
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
