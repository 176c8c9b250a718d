/*
 * Dialog that edits a WatchItem's name, address, data type, string length, encoding and remark.
 * Create builds and wires the controls, then Init fills them from the source item, or from
 * defaults when the source is null. Every address edit runs CheckAddress, which shows a green or
 * red status line. On OK, Save parses the address again and, only if it parses, writes the fields
 * into the source item or a new one and returns it through Item.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator
{
    internal sealed class WatchItemDialog : Form
    {
        public WatchItem Item { get; private set; }

        public WatchItemDialog()
        {
            InitializeComponent();
            BindEvents();
        }

        public static WatchItemDialog Create(WatchItem source)
        {
            var dlg = new WatchItemDialog();
            dlg.Init(source);
            return dlg;
        }

        private void Init(WatchItem source)
        {
            _source = source;
            this.Text = source == null ? "添加监控项" : "修改监控项";
            _txtName.Text = source == null ? "" : source.Name;
            _txtAddress.Text = source == null ? "" : source.Address;

            _cboType.Items.Clear();
            _cboType.Items.AddRange(MbDataTypes.Names);
            // The combo index is cast to MbDataType in Save and from it here, so the order of
            // MbDataTypes.Names must match the enum's numbering.
            _cboType.SelectedIndex = source == null
                ? (int)MbDataType.Word
                : (int)source.DataType;
            // NumericUpDown throws when a value falls outside its 1 to 512 range, so a stored
            // StringLength outside that range fails here.
            _numLength.Value = source == null ? 16 : source.StringLength;
            _txtRemark.Text = source == null ? "" : source.Remark;
            // A blank name selects ASCII (0) and "Unicode" in any case selects 2. Any other name
            // selects UTF8, so saving writes it back as "UTF8". Save stores index 0 as an empty
            // string, so ASCII round-trips as blank.
            _cboEnc.SelectedIndex = source == null
                ? 0
                : string.IsNullOrWhiteSpace(source.StringEncodingName)
                    ? 0
                    : source.StringEncodingName.Equals("Unicode",
                        StringComparison.OrdinalIgnoreCase)
                        ? 2
                        : 1;
            // Called directly because TextChanged does not fire when an empty address stays empty,
            // which would leave the hint text in place.
            CheckAddress();
        }

        private void BindEvents()
        {
            _txtAddress.TextChanged += (sender, e) => CheckAddress();
            _btnOk.Click += (sender, e) => Save();
        }

        private void CheckAddress()
        {
            MbAddress parsed;
            string error;
            if (MbAddress.TryParse(_txtAddress.Text, out parsed, out error))
            {
                _lblCheck.Text = "地址有效：" + parsed.ToDisplay() + "   位地址= " +
                                 parsed.BitAddress;
                _lblCheck.ForeColor = Ui.Success;
            }
            else
            {
                _lblCheck.Text = error;
                _lblCheck.ForeColor = Ui.Danger;
            }
        }

        private void Save()
        {
            MbAddress parsed;
            string error;
            if (!MbAddress.TryParse(_txtAddress.Text, out parsed, out error))
            {
                MessageBox.Show(this, "地址无效：" + error, "提醒", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                // None keeps the dialog open so the user can correct the address.
                DialogResult = DialogResult.None;
                return;
            }

            // When editing, the source object is changed in place, so the caller's own reference
            // already holds the new values.
            var item = _source ?? new WatchItem();
            item.Name = _txtName.Text.Trim();
            item.Address = _txtAddress.Text.Trim().ToUpperInvariant();
            item.DataType = (MbDataType)_cboType.SelectedIndex;
            item.StringLength = (int)_numLength.Value;
            item.Remark = _txtRemark.Text.Trim();
            item.StringEncodingName = _cboEnc.SelectedIndex == 0
                ? ""
                : _cboEnc.Text.Trim();
            // Runs only after every field is assigned, so it sees the new address and type
            // together.
            item.Reparse();
            Item = item;
            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            _lblName = new Label();
            _txtName = new TextBox();
            _lblAddress = new Label();
            _txtAddress = new TextBox();
            _lblType = new Label();
            _cboType = new ComboBox();
            _lblLength = new Label();
            _numLength = new NumericUpDown();
            _lblEnc = new Label();
            _cboEnc = new ComboBox();
            _lblRemark = new Label();
            _txtRemark = new TextBox();
            _lblCheck = new Label();
            _pnlButtons = new Panel();
            _btnOk = new Button();
            _btnCancel = new Button();
            _pnlButtons.SuspendLayout();
            SuspendLayout();

            Text = "监控项";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(430, 342);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;

            _lblName.Text = "名称";
            _lblName.Width = 92;
            _lblName.Font = new Font("Segoe UI", 9F);
            _lblName.ForeColor = Color.FromArgb(38, 46, 58);
            _lblName.AutoSize = false;
            _lblName.TextAlign = ContentAlignment.MiddleLeft;
            _lblName.Margin = new Padding(4, 6, 2, 2);
            _lblName.Height = 24;
            _lblName.Location = new Point(18, 23);

            _txtName.Width = 280;
            _txtName.Font = new Font("Segoe UI", 9F);
            _txtName.Text = "";
            _txtName.Margin = new Padding(2, 5, 4, 2);
            _txtName.BorderStyle = BorderStyle.FixedSingle;
            _txtName.Location = new Point(116, 20);

            _lblAddress.Text = "地址";
            _lblAddress.Width = 92;
            _lblAddress.Font = new Font("Segoe UI", 9F);
            _lblAddress.ForeColor = Color.FromArgb(38, 46, 58);
            _lblAddress.AutoSize = false;
            _lblAddress.TextAlign = ContentAlignment.MiddleLeft;
            _lblAddress.Margin = new Padding(4, 6, 2, 2);
            _lblAddress.Height = 24;
            _lblAddress.Location = new Point(18, 57);

            _txtAddress.Width = 280;
            _txtAddress.Font = new Font("Cascadia Mono", 9F);
            _txtAddress.Text = "";
            _txtAddress.Margin = new Padding(2, 5, 4, 2);
            _txtAddress.BorderStyle = BorderStyle.FixedSingle;
            _txtAddress.Location = new Point(116, 54);

            _lblType.Text = "类型";
            _lblType.Width = 92;
            _lblType.Font = new Font("Segoe UI", 9F);
            _lblType.ForeColor = Color.FromArgb(38, 46, 58);
            _lblType.AutoSize = false;
            _lblType.TextAlign = ContentAlignment.MiddleLeft;
            _lblType.Margin = new Padding(4, 6, 2, 2);
            _lblType.Height = 24;
            _lblType.Location = new Point(18, 91);

            _cboType.Width = 180;
            _cboType.Font = new Font("Segoe UI", 9F);
            _cboType.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboType.Margin = new Padding(2, 5, 4, 2);
            _cboType.Items.AddRange(new object[] { "Bit", "Byte", "SByte", "Int16", "UInt16", 
                "Int32", "UInt32", "Int64", "UInt64", "Float", "Double", "String" });
            _cboType.SelectedIndex = 3;
            _cboType.Location = new Point(116, 88);

            _lblLength.Text = "字符串长度";
            _lblLength.Width = 92;
            _lblLength.Font = new Font("Segoe UI", 9F);
            _lblLength.ForeColor = Color.FromArgb(38, 46, 58);
            _lblLength.AutoSize = false;
            _lblLength.TextAlign = ContentAlignment.MiddleLeft;
            _lblLength.Margin = new Padding(4, 6, 2, 2);
            _lblLength.Height = 24;
            _lblLength.Location = new Point(18, 125);

            _numLength.Width = 90;
            _numLength.Font = new Font("Segoe UI", 9F);
            _numLength.Minimum = 1;
            _numLength.Maximum = 512;
            _numLength.Margin = new Padding(2, 5, 4, 2);
            _numLength.Value = 16;
            _numLength.Location = new Point(116, 122);

            _lblEnc.Text = "字符串编码";
            _lblEnc.Width = 92;
            _lblEnc.Font = new Font("Segoe UI", 9F);
            _lblEnc.ForeColor = Color.FromArgb(38, 46, 58);
            _lblEnc.AutoSize = false;
            _lblEnc.TextAlign = ContentAlignment.MiddleLeft;
            _lblEnc.Margin = new Padding(4, 6, 2, 2);
            _lblEnc.Height = 24;
            _lblEnc.Location = new Point(18, 159);

            _cboEnc.Width = 120;
            _cboEnc.Font = new Font("Segoe UI", 9F);
            _cboEnc.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboEnc.Margin = new Padding(2, 5, 4, 2);
            _cboEnc.Items.AddRange(new object[] { "ASCII", "UTF8", "Unicode" });
            _cboEnc.SelectedIndex = 0;
            _cboEnc.Location = new Point(116, 156);

            _lblRemark.Text = "备注";
            _lblRemark.Width = 92;
            _lblRemark.Font = new Font("Segoe UI", 9F);
            _lblRemark.ForeColor = Color.FromArgb(38, 46, 58);
            _lblRemark.AutoSize = false;
            _lblRemark.TextAlign = ContentAlignment.MiddleLeft;
            _lblRemark.Margin = new Padding(4, 6, 2, 2);
            _lblRemark.Height = 24;
            _lblRemark.Location = new Point(18, 193);

            _txtRemark.Width = 280;
            _txtRemark.Font = new Font("Segoe UI", 9F);
            _txtRemark.Text = "";
            _txtRemark.Margin = new Padding(2, 5, 4, 2);
            _txtRemark.BorderStyle = BorderStyle.FixedSingle;
            _txtRemark.Location = new Point(116, 190);

            _lblCheck.Location = new Point(18, 224);
            _lblCheck.Width = 395;
            _lblCheck.Height = 44;
            _lblCheck.Font = new Font("Segoe UI", 8.5F);
            _lblCheck.ForeColor = Color.FromArgb(110, 120, 135);
            _lblCheck.Text = "请输入 modbus / sim 地址或数字地址。";

            _pnlButtons.Dock = DockStyle.Bottom;
            _pnlButtons.Height = 48;
            _pnlButtons.BackColor = Color.FromArgb(247, 249, 252);
            _pnlButtons.Padding = new Padding(0);

            _btnOk.Text = "确定";
            _btnOk.Width = 84;
            _btnOk.Height = 27;
            _btnOk.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _btnOk.FlatStyle = FlatStyle.Flat;
            _btnOk.FlatAppearance.BorderColor = Color.FromArgb(42, 108, 178);
            _btnOk.FlatAppearance.BorderSize = 1;
            _btnOk.BackColor = Color.FromArgb(42, 108, 178);
            _btnOk.ForeColor = Color.White;
            _btnOk.Margin = new Padding(2, 4, 4, 2);
            _btnOk.Cursor = Cursors.Hand;
            _btnOk.Location = new Point(234, 10);

            _btnCancel.Text = "取消";
            _btnCancel.Width = 80;
            _btnCancel.Height = 27;
            _btnCancel.Font = new Font("Segoe UI", 9F);
            _btnCancel.FlatStyle = FlatStyle.Flat;
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(220, 226, 234);
            _btnCancel.FlatAppearance.BorderSize = 1;
            _btnCancel.BackColor = Color.White;
            _btnCancel.ForeColor = Color.FromArgb(38, 46, 58);
            _btnCancel.Margin = new Padding(2, 4, 4, 2);
            _btnCancel.Cursor = Cursors.Hand;
            _btnCancel.Location = new Point(326, 10);
            _btnCancel.DialogResult = DialogResult.Cancel;

            Controls.Add(_lblName);
            Controls.Add(_txtName);
            Controls.Add(_lblAddress);
            Controls.Add(_txtAddress);
            Controls.Add(_lblType);
            Controls.Add(_cboType);
            Controls.Add(_lblLength);
            Controls.Add(_numLength);
            Controls.Add(_lblEnc);
            Controls.Add(_cboEnc);
            Controls.Add(_lblRemark);
            Controls.Add(_txtRemark);
            Controls.Add(_lblCheck);
            Controls.Add(_pnlButtons);
            _pnlButtons.Controls.Add(_btnOk);
            _pnlButtons.Controls.Add(_btnCancel);
            _pnlButtons.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Null when adding a new item, and the item being edited otherwise.
        /// </summary>
        private WatchItem _source;
        private System.ComponentModel.IContainer components;
        private Label _lblName;
        private TextBox _txtName;
        private Label _lblAddress;
        private TextBox _txtAddress;
        private Label _lblType;
        private ComboBox _cboType;
        private Label _lblLength;
        private NumericUpDown _numLength;
        private Label _lblEnc;
        private ComboBox _cboEnc;
        private Label _lblRemark;
        private TextBox _txtRemark;
        private Label _lblCheck;
        private Panel _pnlButtons;
        private Button _btnOk;
        private Button _btnCancel;
    }
}
