/*
 * Edits one simulation rule in a modal form. Create builds the dialog, and Init copies a rule (or
 * the defaults) into the controls. Typing in the address or name reruns MbAddress parsing plus a
 * clash search over the other rules, and the result is painted into the check label. Choosing the
 * fixed-value kind disables the range and timing panels and the step box. Save validates again, asks before
 * keeping a clash, then writes the controls into the source rule itself or into a new SimRule and
 * exposes it as Rule with DialogResult.OK. Combo indexes are cast straight to MbDataType and
 * SimRuleKind, so item order must follow enum order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator
{
    // 数据模拟规则的编辑 / 新建对话框。
    // 地址随键入实时解析，下方显示结果；与已有规则的地址或变量名冲突时给出提示。
    sealed class SimRuleDialog : Form
    {
        /// <summary>
        /// Null until Save succeeds; when editing it is the very object passed in as source,
        /// changed in place.
        /// </summary>
        public SimRule Rule { get; private set; }

        /// <summary>
        /// The rule being edited, or null when adding; FindDuplicate skips it by reference so a
        /// rule never clashes with itself.
        /// </summary>
        SimRule _source;
        List<WatchItem> _variables;
        /// <summary>
        /// Never null after the constructor or Init, so FindDuplicate can loop without a null check
        /// on the list.
        /// </summary>
        List<SimRule> _existing;

        System.ComponentModel.IContainer components;

        Label _lblAddress, _lblName, _lblType, _lblKind, _lblRange, _lblPair, _lblTiming,
              _lblEnc, _lblRemark, _lblCheck, _lblTilde, _lblFixed, _lblStep, _lblPeriodUnit,
              _lblIntervalUnit;
        TextBox _txtAddress, _txtName, _txtMin, _txtMax, _txtFixed, _txtStep, _txtPeriod, _txtRemark;
        Button _btnPickVar, _btnOk, _btnCancel;
        ComboBox _cboType, _cboKind, _cboEnc;
        Panel _pnlButtons, _pnlRange, _pnlPair, _pnlTiming;
        NumericUpDown _numInterval;

        public SimRuleDialog()
        {
            _existing = new List<SimRule>();
            InitializeComponent();
            BindEvents();
        }

        /// <summary>
        /// The constructor wires events before Init fills the controls, so the TextChanged and
        /// SelectedIndexChanged handlers already fire while Init assigns values.
        /// </summary>
        public static SimRuleDialog Create(SimRule source, List<WatchItem> variables, List<SimRule> existingRules)
        {
            var d = new SimRuleDialog();
            d.Init(source, variables, existingRules);
            return d;
        }

        /// <summary>
        /// Passes null, which Init turns into an empty list, so only the address syntax is checked
        /// and no clash is ever reported.
        /// </summary>
        public static SimRuleDialog Create(SimRule source, List<WatchItem> variables)
        {
            return Create(source, variables, null);
        }

        // 把控件填成编辑（source 非空）或新建（source 为空），再刷新一次校验区。
        void Init(SimRule source, List<WatchItem> variables, List<SimRule> existingRules)
        {
            _source = source;
            _variables = variables ?? new List<WatchItem>();
            _existing = existingRules ?? new List<SimRule>();

            Text = source == null ? "添加规则" : "编辑规则";
            _txtAddress.Text = source == null ? "" : source.Address;
            _txtName.Text = source == null ? "" : (source.VariableName ?? "");
            _cboType.Items.Clear();
            _cboType.Items.AddRange(MbDataTypes.Names);
            // Works only while MbDataTypes.Names lists types in MbDataType enum order, because the
            // index is the enum value both here and in Save.
            _cboType.SelectedIndex = source == null ? (int)MbDataType.Real : (int)source.DataType;
            _cboKind.SelectedIndex = source == null ? (int)SimRuleKind.Random : (int)source.Kind;
            _txtMin.Text = source == null ? "0" : source.Min.ToString(CultureInfo.InvariantCulture);
            _txtMax.Text = source == null ? "100" : source.Max.ToString(CultureInfo.InvariantCulture);
            _txtFixed.Text = source == null ? "0" : source.FixedValue.ToString(CultureInfo.InvariantCulture);
            _txtStep.Text = source == null ? "1" : source.Step.ToString(CultureInfo.InvariantCulture);
            _txtPeriod.Text = source == null ? "10" : source.PeriodSeconds.ToString(CultureInfo.InvariantCulture);
            // The designer bounds this control to 20 through 60000, and NumericUpDown throws when
            // an assigned IntervalMs falls outside that range.
            _numInterval.Value = source == null ? 500 : source.IntervalMs;
            _txtRemark.Text = source == null ? "" : source.Remark;
            // A blank name selects index 0, "utf-8" in any letter case selects index 2, and any
            // other name selects index 1.
            _cboEnc.SelectedIndex = source == null ? 0 :
                string.IsNullOrWhiteSpace(source.StringEncodingName) ? 0 :
                source.StringEncodingName.Equals("utf-8", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
            UpdateKindState();
            CheckAddress();
        }

        void BindEvents()
        {
            _txtAddress.TextChanged += (_, __) => CheckAddress();
            _txtName.TextChanged += (_, __) => CheckAddress();
            _cboKind.SelectedIndexChanged += (_, __) => UpdateKindState();
            _btnPickVar.Click += (_, __) => PickVariable();
            _btnOk.Click += (_, __) => Save();
        }

        // 选变量的时候，名字、地址、类型一起带过来；下标即枚举值。
        void PickVariable()
        {
            if (_variables.Count == 0)
            {
                MessageBox.Show(this, "变量表里还没有变量，先去「过程数据查看」里把变量加进去吧。",
                    "选择变量", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var dlg = new VariablePickerDialog(_variables))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Selected == null)
                    return;
                var item = dlg.Selected;
                _txtName.Text = item.Name ?? "";
                _txtAddress.Text = item.Address ?? "";
                // An enum value outside the combo's item range leaves the previously chosen type
                // unchanged.
                int typeIndex = (int)item.DataType;
                if (typeIndex >= 0 && typeIndex < _cboType.Items.Count)
                    _cboType.SelectedIndex = typeIndex;
                CheckAddress();
            }
        }

        // "固定值"模式下不生效，把没用到的量置灰，用户一眼就知道哪些组是当前生效的。
        void UpdateKindState()
        {
            // True for every kind except Fixed.
            bool params_ = _cboKind.SelectedIndex != (int)SimRuleKind.Fixed;
            _pnlRange.Enabled = params_;
            _txtStep.Enabled = params_;
            _pnlTiming.Enabled = params_;
            if (params_)
                CheckAddress();
            else
            {
                _lblCheck.ForeColor = Ui.TextMuted;
                _lblCheck.Text = "固定值模式下下面这些参数不生效。";
            }
        }

        // 随键入实时解析，用户不用等到点"确定"才知道地址填的对不对。
        void CheckAddress()
        {
            MbAddress addr;
            string err;
            // On a parse failure the parser's own error text is shown in red and the clash search
            // is skipped.
            if (!MbAddress.TryParse(_txtAddress.Text, out addr, out err))
            {
                _lblCheck.ForeColor = Ui.Danger;
                _lblCheck.Text = err;
                return;
            }
            // A non-empty result is only a warning here; Save decides whether the rule is kept.
            string dup = FindDuplicate(addr);
            if (dup.Length > 0)
            {
                _lblCheck.ForeColor = Ui.Warning;
                _lblCheck.Text = "地址 " + addr.Raw + " 有效，但与「" + dup + "」重复；这一条不保存，请先改掉另一条。";
            }
            else
            {
                _lblCheck.ForeColor = Ui.Success;
                _lblCheck.Text = "地址 " + addr.Raw + " 可用。";
            }
        }

        // 解析后的地址转字符串来比。大小写不同的地址（4x1 和 4X1）实际
        // 指向同一个寄存器，文本直接比较会漏掉那种。
        static string AddressKey(MbAddress a)
        {
            if (a == null) return "";
            // Two addresses clash when area, DB number, byte offset and bit index all match,
            // whatever their spelling.
            return a.Area + ":" + a.DbNumber + ":" + a.ByteOffset + ":" + a.BitIndex;
        }

        static string AddressKey(string raw)
        {
            MbAddress a;
            string dummy;
            // An unparseable stored address yields an empty key, which never equals the non-empty
            // key of a parsed address.
            if (!MbAddress.TryParse(raw, out a, out dummy)) return "";
            return AddressKey(a);
        }

        // 检查冲突：与其他规则地址相同，或变量名相同（不区分大小写）时都记下来。
        string FindDuplicate(MbAddress addr)
        {
            string name = (_txtName.Text ?? "").Trim();
            string key = AddressKey(addr);
            var clash = new List<string>();
            for (int i = 0; i < _existing.Count; i++)
            {
                SimRule r = _existing[i];
                // Null entries and the rule being edited are skipped.
                if (r == null || ReferenceEquals(r, _source)) continue;
                // Tags use a 1-based position, so the rule at list index 2 named T1 reads "第 3
                // 条（T1）".
                string tag = "第 " + (i + 1) + " 条" +
                    (string.IsNullOrEmpty(r.VariableName) ? "" : "（" + r.VariableName + "）");
                // The name comparison runs only when the address did not clash, so each other rule
                // adds at most one message.
                if (key.Length > 0 && AddressKey(r.Address) == key)
                    clash.Add("地址 " + r.Address + " " + tag);
                else if (name.Length > 0 && !string.IsNullOrEmpty(r.VariableName) &&
                         string.Equals(r.VariableName.Trim(), name, StringComparison.OrdinalIgnoreCase))
                    clash.Add("变量名「" + name + "」" + tag + " 已使用地址 " + r.Address);
            }
            // Messages are joined with a full-width semicolon; an empty string means no clash was
            // found.
            return clash.Count == 0 ? "" : string.Join("；", clash.ToArray());
        }

        double ParseDouble(string text, double fallback)
        {
            double v;
            // Invariant culture means "1.5" parses to 1.5 while "1,5" fails and returns the
            // fallback; Float style also accepts exponents such as "1e3".
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        void Save()
        {
            MbAddress addr;
            string err;
            if (!MbAddress.TryParse(_txtAddress.Text, out addr, out err))
            {
                MessageBox.Show(this, "地址不合法，请不要保存成功。\n\n" + err, "添加规则",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Setting None keeps the modal form open so the address can be corrected.
                DialogResult = DialogResult.None;
                return;
            }
            string dup = FindDuplicate(addr);
            if (dup.Length > 0)
            {
                string ask = "与已有规则冲突：" + dup + "。\n仍要保存这一条吗？";
                // Button2 makes No the default, so pressing Enter does not keep a clashing rule.
                var r = MessageBox.Show(this, ask, "添加规则", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes)
                {
                    DialogResult = DialogResult.None;
                    _txtAddress.Focus();
                    return;
                }
            }

            // When editing, source is overwritten in place, so any reference the caller holds to
            // it carries the new values.
            SimRule rule = _source ?? new SimRule();
            // The address is stored trimmed and upper-cased.
            rule.Address = _txtAddress.Text.Trim().ToUpperInvariant();
            rule.VariableName = _txtName.Text.Trim();
            rule.DataType = (MbDataType)_cboType.SelectedIndex;
            rule.Kind = (SimRuleKind)_cboKind.SelectedIndex;
            // These fallbacks equal the defaults Init shows for a new rule.
            rule.Min = ParseDouble(_txtMin.Text, 0);
            rule.Max = ParseDouble(_txtMax.Text, 100);
            rule.FixedValue = ParseDouble(_txtFixed.Text, 0);
            rule.Step = ParseDouble(_txtStep.Text, 1);
            rule.PeriodSeconds = ParseDouble(_txtPeriod.Text, 10);
            rule.IntervalMs = (int)_numInterval.Value;
            rule.Remark = _txtRemark.Text.Trim();
            // Index 0 is stored as an empty name, and Init maps an empty name back to index 0.
            rule.StringEncodingName = _cboEnc.SelectedIndex == 0 ? "" : _cboEnc.Text.Trim();
            // Parsed is reset to null on every save, even when the address text is unchanged.
            rule.Parsed = null;
            Rule = rule;
            // Setting DialogResult on the modal form closes it and makes ShowDialog return OK.
            DialogResult = DialogResult.OK;
        }
        #region Windows Form Designer generated code

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this._lblAddress = new System.Windows.Forms.Label();
            this._txtAddress = new System.Windows.Forms.TextBox();
            this._btnPickVar = new System.Windows.Forms.Button();
            this._lblName = new System.Windows.Forms.Label();
            this._txtName = new System.Windows.Forms.TextBox();
            this._lblType = new System.Windows.Forms.Label();
            this._cboType = new System.Windows.Forms.ComboBox();
            this._lblKind = new System.Windows.Forms.Label();
            this._cboKind = new System.Windows.Forms.ComboBox();
            this._lblRange = new System.Windows.Forms.Label();
            this._pnlRange = new System.Windows.Forms.Panel();
            this._txtMin = new System.Windows.Forms.TextBox();
            this._lblTilde = new System.Windows.Forms.Label();
            this._txtMax = new System.Windows.Forms.TextBox();
            this._lblPair = new System.Windows.Forms.Label();
            this._pnlPair = new System.Windows.Forms.Panel();
            this._lblFixed = new System.Windows.Forms.Label();
            this._txtFixed = new System.Windows.Forms.TextBox();
            this._lblStep = new System.Windows.Forms.Label();
            this._txtStep = new System.Windows.Forms.TextBox();
            this._lblTiming = new System.Windows.Forms.Label();
            this._pnlTiming = new System.Windows.Forms.Panel();
            this._txtPeriod = new System.Windows.Forms.TextBox();
            this._lblPeriodUnit = new System.Windows.Forms.Label();
            this._numInterval = new System.Windows.Forms.NumericUpDown();
            this._lblIntervalUnit = new System.Windows.Forms.Label();
            this._lblEnc = new System.Windows.Forms.Label();
            this._cboEnc = new System.Windows.Forms.ComboBox();
            this._lblRemark = new System.Windows.Forms.Label();
            this._txtRemark = new System.Windows.Forms.TextBox();
            this._lblCheck = new System.Windows.Forms.Label();
            this._pnlButtons = new System.Windows.Forms.Panel();
            this._btnOk = new System.Windows.Forms.Button();
            this._btnCancel = new System.Windows.Forms.Button();
            this._pnlRange.SuspendLayout();
            this._pnlPair.SuspendLayout();
            this._pnlTiming.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._numInterval)).BeginInit();
            this._pnlButtons.SuspendLayout();
            this.SuspendLayout();
            //
            // _lblAddress
            //
            this._lblAddress.AutoSize = true;
            this._lblAddress.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblAddress.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._lblAddress.Location = new System.Drawing.Point(18, 51);
            this._lblAddress.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblAddress.Name = "_lblAddress";
            this._lblAddress.Size = new System.Drawing.Size(56, 17);
            this._lblAddress.TabIndex = 0;
            this._lblAddress.Text = "PLC 地址";
            this._lblAddress.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _txtAddress
            //
            this._txtAddress.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._txtAddress.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._txtAddress.Location = new System.Drawing.Point(116, 51);
            this._txtAddress.Margin = new System.Windows.Forms.Padding(2, 5, 4, 2);
            this._txtAddress.Name = "_txtAddress";
            this._txtAddress.Size = new System.Drawing.Size(196, 22);
            this._txtAddress.TabIndex = 1;
            this._txtAddress.Text = "";
            //
            // _btnPickVar
            //
            this._btnPickVar.BackColor = System.Drawing.Color.White;
            this._btnPickVar.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnPickVar.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(226)))), ((int)(((byte)(234)))));
            this._btnPickVar.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnPickVar.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._btnPickVar.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._btnPickVar.Location = new System.Drawing.Point(319, 51);
            this._btnPickVar.Name = "_btnPickVar";
            this._btnPickVar.Size = new System.Drawing.Size(105, 24);
            this._btnPickVar.TabIndex = 2;
            this._btnPickVar.Text = "选择变量(&P)…";
            this._btnPickVar.UseVisualStyleBackColor = false;
            //
            // _lblName
            //
            this._lblName.AutoSize = true;
            this._lblName.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblName.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._lblName.Location = new System.Drawing.Point(18, 17);
            this._lblName.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblName.Name = "_lblName";
            this._lblName.Size = new System.Drawing.Size(56, 17);
            this._lblName.TabIndex = 3;
            this._lblName.Text = "变量名";
            this._lblName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _txtName
            //
            this._txtName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._txtName.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._txtName.Location = new System.Drawing.Point(116, 14);
            this._txtName.Margin = new System.Windows.Forms.Padding(2, 5, 4, 2);
            this._txtName.Name = "_txtName";
            this._txtName.Size = new System.Drawing.Size(308, 23);
            this._txtName.TabIndex = 4;
            //
            // _lblType
            //
            this._lblType.AutoSize = true;
            this._lblType.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblType.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._lblType.Location = new System.Drawing.Point(18, 85);
            this._lblType.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblType.Name = "_lblType";
            this._lblType.Size = new System.Drawing.Size(56, 17);
            this._lblType.TabIndex = 5;
            this._lblType.Text = "变量类型";
            this._lblType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _cboType
            //
            this._cboType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cboType.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._cboType.Items.AddRange(new object[] {
            "",
            "BOOL",
            "BYTE",
            "CHAR",
            "WORD",
            "INT",
            "DWORD",
            "DINT",
            "REAL",
            "STRING",
            "DATE_TIME",
            "TIME_OF_DAY"});
            this._cboType.Location = new System.Drawing.Point(116, 84);
            this._cboType.Margin = new System.Windows.Forms.Padding(2, 5, 4, 2);
            this._cboType.Name = "_cboType";
            this._cboType.Size = new System.Drawing.Size(196, 25);
            this._cboType.TabIndex = 6;
            //
            // _lblKind
            //
            this._lblKind.AutoSize = true;
            this._lblKind.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblKind.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._lblKind.Location = new System.Drawing.Point(18, 119);
            this._lblKind.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblKind.Name = "_lblKind";
            this._lblKind.Size = new System.Drawing.Size(56, 17);
            this._lblKind.TabIndex = 7;
            this._lblKind.Text = "生成方式";
            this._lblKind.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _cboKind
            //
            this._cboKind.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cboKind.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._cboKind.Items.AddRange(new object[] {
            "固定值",
            "随机",
            "正弦",
            "递增",
            "开关翻转",
            "噪声",
            "停用"});
            this._cboKind.Location = new System.Drawing.Point(116, 118);
            this._cboKind.Margin = new System.Windows.Forms.Padding(2, 5, 4, 2);
            this._cboKind.Name = "_cboKind";
            this._cboKind.Size = new System.Drawing.Size(196, 25);
            this._cboKind.TabIndex = 8;
            //
            // _lblRange
            //
            this._lblRange.AutoSize = true;
            this._lblRange.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblRange.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._lblRange.Location = new System.Drawing.Point(18, 153);
            this._lblRange.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblRange.Name = "_lblRange";
            this._lblRange.Size = new System.Drawing.Size(56, 17);
            this._lblRange.TabIndex = 9;
            this._lblRange.Text = "取值范围";
            this._lblRange.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _pnlRange
            //
            this._pnlRange.Controls.Add(this._txtMin);
            this._pnlRange.Controls.Add(this._lblTilde);
            this._pnlRange.Controls.Add(this._txtMax);
            this._pnlRange.Location = new System.Drawing.Point(116, 152);
            this._pnlRange.Name = "_pnlRange";
            this._pnlRange.Size = new System.Drawing.Size(308, 32);
            this._pnlRange.TabIndex = 10;
            //
            // _txtMin
            //
            this._txtMin.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._txtMin.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._txtMin.Location = new System.Drawing.Point(2, 5);
            this._txtMin.Margin = new System.Windows.Forms.Padding(2, 5, 4, 2);
            this._txtMin.Name = "_txtMin";
            this._txtMin.Size = new System.Drawing.Size(90, 23);
            this._txtMin.TabIndex = 0;
            this._txtMin.Text = "0";
            //
            // _lblTilde
            //
            this._lblTilde.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblTilde.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._lblTilde.Location = new System.Drawing.Point(100, 4);
            this._lblTilde.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblTilde.Name = "_lblTilde";
            this._lblTilde.Size = new System.Drawing.Size(18, 24);
            this._lblTilde.TabIndex = 1;
            this._lblTilde.Text = "~";
            this._lblTilde.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _txtMax
            //
            this._txtMax.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._txtMax.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._txtMax.Location = new System.Drawing.Point(122, 4);
            this._txtMax.Margin = new System.Windows.Forms.Padding(2, 5, 4, 2);
            this._txtMax.Name = "_txtMax";
            this._txtMax.Size = new System.Drawing.Size(90, 23);
            this._txtMax.TabIndex = 2;
            this._txtMax.Text = "100";
            //
            // _lblPair
            //
            this._lblPair.AutoSize = true;
            this._lblPair.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblPair.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._lblPair.Location = new System.Drawing.Point(18, 187);
            this._lblPair.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblPair.Name = "_lblPair";
            this._lblPair.Size = new System.Drawing.Size(81, 17);
            this._lblPair.TabIndex = 11;
            this._lblPair.Text = "固定值 / 步长";
            this._lblPair.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _pnlPair
            //
            this._pnlPair.Controls.Add(this._lblFixed);
            this._pnlPair.Controls.Add(this._txtFixed);
            this._pnlPair.Controls.Add(this._lblStep);
            this._pnlPair.Controls.Add(this._txtStep);
            this._pnlPair.Location = new System.Drawing.Point(116, 186);
            this._pnlPair.Name = "_pnlPair";
            this._pnlPair.Size = new System.Drawing.Size(308, 32);
            this._pnlPair.TabIndex = 12;
            //
            // _lblFixed
            //
            this._lblFixed.AutoSize = true;
            this._lblFixed.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblFixed.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._lblFixed.Location = new System.Drawing.Point(4, 8);
            this._lblFixed.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblFixed.Name = "_lblFixed";
            this._lblFixed.Size = new System.Drawing.Size(32, 17);
            this._lblFixed.TabIndex = 0;
            this._lblFixed.Text = "固值";
            this._lblFixed.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _txtFixed
            //
            this._txtFixed.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._txtFixed.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._txtFixed.Location = new System.Drawing.Point(42, 5);
            this._txtFixed.Margin = new System.Windows.Forms.Padding(2, 5, 4, 2);
            this._txtFixed.Name = "_txtFixed";
            this._txtFixed.Size = new System.Drawing.Size(50, 23);
            this._txtFixed.TabIndex = 1;
            this._txtFixed.Text = "0";
            //
            // _lblStep
            //
            this._lblStep.AutoSize = true;
            this._lblStep.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblStep.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._lblStep.Location = new System.Drawing.Point(104, 9);
            this._lblStep.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblStep.Name = "_lblStep";
            this._lblStep.Size = new System.Drawing.Size(32, 17);
            this._lblStep.TabIndex = 2;
            this._lblStep.Text = "步长";
            this._lblStep.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _txtStep
            //
            this._txtStep.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._txtStep.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._txtStep.Location = new System.Drawing.Point(142, 5);
            this._txtStep.Margin = new System.Windows.Forms.Padding(2, 5, 4, 2);
            this._txtStep.Name = "_txtStep";
            this._txtStep.Size = new System.Drawing.Size(70, 23);
            this._txtStep.TabIndex = 3;
            this._txtStep.Text = "1";
            //
            // _lblTiming
            //
            this._lblTiming.AutoSize = true;
            this._lblTiming.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblTiming.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._lblTiming.Location = new System.Drawing.Point(18, 221);
            this._lblTiming.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblTiming.Name = "_lblTiming";
            this._lblTiming.Size = new System.Drawing.Size(69, 17);
            this._lblTiming.TabIndex = 13;
            this._lblTiming.Text = "周期 / 间隔";
            this._lblTiming.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _pnlTiming
            //
            this._pnlTiming.Controls.Add(this._txtPeriod);
            this._pnlTiming.Controls.Add(this._lblPeriodUnit);
            this._pnlTiming.Controls.Add(this._numInterval);
            this._pnlTiming.Controls.Add(this._lblIntervalUnit);
            this._pnlTiming.Location = new System.Drawing.Point(116, 220);
            this._pnlTiming.Name = "_pnlTiming";
            this._pnlTiming.Size = new System.Drawing.Size(308, 32);
            this._pnlTiming.TabIndex = 14;
            //
            // _txtPeriod
            //
            this._txtPeriod.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._txtPeriod.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._txtPeriod.Location = new System.Drawing.Point(2, 5);
            this._txtPeriod.Margin = new System.Windows.Forms.Padding(2, 5, 4, 2);
            this._txtPeriod.Name = "_txtPeriod";
            this._txtPeriod.Size = new System.Drawing.Size(90, 23);
            this._txtPeriod.TabIndex = 0;
            this._txtPeriod.Text = "10";
            //
            // _lblPeriodUnit
            //
            this._lblPeriodUnit.AutoSize = true;
            this._lblPeriodUnit.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblPeriodUnit.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._lblPeriodUnit.Location = new System.Drawing.Point(94, 8);
            this._lblPeriodUnit.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblPeriodUnit.Name = "_lblPeriodUnit";
            this._lblPeriodUnit.Size = new System.Drawing.Size(44, 17);
            this._lblPeriodUnit.TabIndex = 1;
            this._lblPeriodUnit.Text = "秒 / 周期";
            this._lblPeriodUnit.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _numInterval
            //
            this._numInterval.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._numInterval.Location = new System.Drawing.Point(142, 6);
            this._numInterval.Margin = new System.Windows.Forms.Padding(2, 5, 4, 2);
            this._numInterval.Maximum = new decimal(new int[] {
            60000,
            0,
            0,
            0});
            this._numInterval.Minimum = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this._numInterval.Name = "_numInterval";
            this._numInterval.Size = new System.Drawing.Size(70, 23);
            this._numInterval.TabIndex = 2;
            this._numInterval.Value = new decimal(new int[] {
            500,
            0,
            0,
            0});
            //
            // _lblIntervalUnit
            //
            this._lblIntervalUnit.AutoSize = true;
            this._lblIntervalUnit.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblIntervalUnit.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._lblIntervalUnit.Location = new System.Drawing.Point(220, 9);
            this._lblIntervalUnit.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblIntervalUnit.Name = "_lblIntervalUnit";
            this._lblIntervalUnit.Size = new System.Drawing.Size(53, 17);
            this._lblIntervalUnit.TabIndex = 3;
            this._lblIntervalUnit.Text = "毫秒 / 间隔";
            this._lblIntervalUnit.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _lblEnc
            //
            this._lblEnc.AutoSize = true;
            this._lblEnc.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblEnc.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._lblEnc.Location = new System.Drawing.Point(18, 255);
            this._lblEnc.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblEnc.Name = "_lblEnc";
            this._lblEnc.Size = new System.Drawing.Size(68, 17);
            this._lblEnc.TabIndex = 15;
            this._lblEnc.Text = "字符串编码";
            this._lblEnc.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _cboEnc
            //
            this._cboEnc.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cboEnc.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._cboEnc.Items.AddRange(new object[] {
            "GB2312",
            "Unicode",
            "utf-8"});
            this._cboEnc.Location = new System.Drawing.Point(116, 254);
            this._cboEnc.Margin = new System.Windows.Forms.Padding(2, 5, 4, 2);
            this._cboEnc.Name = "_cboEnc";
            this._cboEnc.Size = new System.Drawing.Size(120, 25);
            this._cboEnc.TabIndex = 16;
            //
            // _lblRemark
            //
            this._lblRemark.AutoSize = true;
            this._lblRemark.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblRemark.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._lblRemark.Location = new System.Drawing.Point(18, 289);
            this._lblRemark.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblRemark.Name = "_lblRemark";
            this._lblRemark.Size = new System.Drawing.Size(32, 17);
            this._lblRemark.TabIndex = 17;
            this._lblRemark.Text = "备注";
            this._lblRemark.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _txtRemark
            //
            this._txtRemark.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._txtRemark.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._txtRemark.Location = new System.Drawing.Point(116, 288);
            this._txtRemark.Margin = new System.Windows.Forms.Padding(2, 5, 4, 2);
            this._txtRemark.Name = "_txtRemark";
            this._txtRemark.Size = new System.Drawing.Size(308, 23);
            this._txtRemark.TabIndex = 18;
            //
            // _lblCheck
            //
            this._lblCheck.Font = new System.Drawing.Font("微软雅黑", 8.5F);
            this._lblCheck.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(110)))), ((int)(((byte)(120)))), ((int)(((byte)(135)))));
            this._lblCheck.Location = new System.Drawing.Point(18, 316);
            this._lblCheck.Name = "_lblCheck";
            this._lblCheck.Size = new System.Drawing.Size(406, 40);
            this._lblCheck.TabIndex = 19;
            this._lblCheck.Text = "";
            //
            // _pnlButtons
            //
            this._pnlButtons.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(247)))), ((int)(((byte)(249)))), ((int)(((byte)(252)))));
            this._pnlButtons.Controls.Add(this._btnOk);
            this._pnlButtons.Controls.Add(this._btnCancel);
            this._pnlButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._pnlButtons.Location = new System.Drawing.Point(0, 361);
            this._pnlButtons.Name = "_pnlButtons";
            this._pnlButtons.Size = new System.Drawing.Size(445, 40);
            this._pnlButtons.TabIndex = 20;
            //
            // _btnOk
            //
            this._btnOk.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(42)))), ((int)(((byte)(108)))), ((int)(((byte)(178)))));
            this._btnOk.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnOk.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(42)))), ((int)(((byte)(108)))), ((int)(((byte)(178)))));
            this._btnOk.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnOk.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold);
            this._btnOk.ForeColor = System.Drawing.Color.White;
            this._btnOk.Location = new System.Drawing.Point(242, 6);
            this._btnOk.Margin = new System.Windows.Forms.Padding(2, 4, 4, 2);
            this._btnOk.Name = "_btnOk";
            this._btnOk.Size = new System.Drawing.Size(84, 27);
            this._btnOk.TabIndex = 0;
            this._btnOk.Text = "确定(&O)";
            this._btnOk.UseVisualStyleBackColor = false;
            //
            // _btnCancel
            //
            this._btnCancel.BackColor = System.Drawing.Color.White;
            this._btnCancel.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCancel.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(226)))), ((int)(((byte)(234)))));
            this._btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnCancel.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._btnCancel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(46)))), ((int)(((byte)(58)))));
            this._btnCancel.Location = new System.Drawing.Point(344, 6);
            this._btnCancel.Margin = new System.Windows.Forms.Padding(2, 4, 4, 2);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new System.Drawing.Size(80, 27);
            this._btnCancel.TabIndex = 1;
            this._btnCancel.Text = "取消(&C)";
            this._btnCancel.UseVisualStyleBackColor = false;
            //
            // SimRuleDialog
            //
            this.AcceptButton = this._btnOk;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this._btnCancel;
            this.ClientSize = new System.Drawing.Size(445, 401);
            this.Controls.Add(this._lblAddress);
            this.Controls.Add(this._txtAddress);
            this.Controls.Add(this._btnPickVar);
            this.Controls.Add(this._lblName);
            this.Controls.Add(this._txtName);
            this.Controls.Add(this._lblType);
            this.Controls.Add(this._cboType);
            this.Controls.Add(this._lblKind);
            this.Controls.Add(this._cboKind);
            this.Controls.Add(this._lblRange);
            this.Controls.Add(this._pnlRange);
            this.Controls.Add(this._lblPair);
            this.Controls.Add(this._pnlPair);
            this.Controls.Add(this._lblTiming);
            this.Controls.Add(this._pnlTiming);
            this.Controls.Add(this._lblEnc);
            this.Controls.Add(this._cboEnc);
            this.Controls.Add(this._lblRemark);
            this.Controls.Add(this._txtRemark);
            this.Controls.Add(this._lblCheck);
            this.Controls.Add(this._pnlButtons);
            this.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SimRuleDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "添加规则";
            this._pnlRange.ResumeLayout(false);
            this._pnlRange.PerformLayout();
            this._pnlPair.ResumeLayout(false);
            this._pnlPair.PerformLayout();
            this._pnlTiming.ResumeLayout(false);
            this._pnlTiming.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._numInterval)).EndInit();
            this._pnlButtons.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit Dispose and only when it
            // exists; base.Dispose runs in every case.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
