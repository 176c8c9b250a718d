/*
 * Lays out every ChangeLog entry as fixed-position labels inside an auto-scrolling panel, sized to
 * the working area of the screen under the mouse cursor. The constructor creates the controls,
 * hooks the events, then runs BuildDocument. BuildDocument calls Render, which places the labels
 * and records separator positions in _rules. If the content is taller than the allowed height, the
 * labels are cleared and rendered again at a narrower width so a vertical scrollbar fits.
 * List_Paint draws the recorded separators shifted by the scroll offset, Form_Paint draws a border
 * around the panel, and the copy button turns the same entries into plain text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// 更新日志面板：
    /// - 头部为标题与副标题
    /// - 下方为可滚动的版本列表（版本号、当前版本标签、日期、标题与条目，版本之间以分隔线隔开）
    /// - 底部为复制全部与关闭按钮
    /// </summary>
    sealed class ChangelogDialog : Form
    {
        /// <summary>
        /// These fonts are static, so every dialog instance shares them.
        /// </summary>
        private static readonly Font VerFont = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
        private static readonly Font TitleFont = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
        private static readonly Font TagFont = new Font("Microsoft YaHei UI", 8f, FontStyle.Bold);

        /// <summary>
        /// Positions are in unscrolled content coordinates; Render clears and refills the list, and
        /// List_Paint reads it.
        /// </summary>
        private readonly List<int> _rules; // 条目之间的分隔线位置
        /// <summary>
        /// Width of the content column from the last Render; List_Paint uses it for the right end
        /// of each separator.
        /// </summary>
        private int _innerW;

        public ChangelogDialog()
        {
            // The list must exist before BuildDocument, because Render clears it.
            _rules = new List<int>();
            InitializeComponent();
            BindEvents();
            // Must run after InitializeComponent, because layout needs the designer-created
            // controls.
            BuildDocument();
        }

        void BindEvents()
        {
            Paint += Form_Paint;
            _list.Paint += List_Paint;
            _btnCopy.Click += BtnCopy_Click;
            Ui.EnableDoubleBuffer(_list, true);
        }

        void Form_Paint(object sender, PaintEventArgs e)
        {
            // 列表容器的边框
            if (_list == null) return;
            using (var pen = new Pen(Ui.Border))
                e.Graphics.DrawRectangle(pen, _list.Left - 1, _list.Top - 1, _list.Width + 1, _list.Height + 1);
        }

        void List_Paint(object sender, PaintEventArgs e)
        {
            // AutoScrollPosition.Y is zero or negative, so adding it turns a content y into a
            // visible y: a rule at 400 with scroll -150 draws at 250.
            int scroll = _list.AutoScrollPosition.Y;
            int left = 20;
            int right = 20 + _innerW - 1;

            // 分隔线
            using (var pen = new Pen(Ui.Border))
            {
                foreach (var ruleTop in _rules)
                {
                    int yy = ruleTop + scroll;
                    // Lines scrolled outside the visible area, or onto the panel's top or bottom
                    // pixel, are skipped.
                    if (yy >= 1 && yy <= _list.Height - 2)
                    {
                        e.Graphics.DrawLine(pen, left, yy, right, yy);
                    }
                }
            }
        }

        void BuildDocument()
        {
            // ---- 位置与尺寸 ----
            var workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Width is the screen width minus 60, at most 720 and at least 560: a 1024-wide area
            // gives 720, and a 600-wide area gives 540, raised to 560.
            int formW = Math.Min(720, workArea.Width - 60);
            if (formW < 560) formW = 560;

            // 列表最大可见高度
            int maxVisH = workArea.Height - 60 - 130;
            if (maxVisH > 560) maxVisH = 560;
            if (maxVisH < 260) maxVisH = 260;

            _lblTitle.SetBounds(18, 12, formW - 36, 30);
            _lblSub.SetBounds(20, 44, formW - 40, 20);

            // 预留列表内横向边距
            int innerW = formW - 28 - 40;
            int viewH;

            // 解析条目
            viewH = Render(innerW);

            // 检查是否需要滚动条
            if (viewH > maxVisH)
            {
                // 收窄宽度，把空间留给滚动条
                innerW = innerW - SystemInformation.VerticalScrollBarWidth - 2;
                ClearList();
                viewH = Render(innerW);
            }

            _innerW = innerW;
            // When the content fits, the panel takes its exact height; otherwise it is capped and
            // AutoScroll supplies the scrollbar.
            int visH = Math.Min(viewH, maxVisH);

            _list.SetBounds(14, 72, formW - 28, visH);
            // The form is repainted because the border in Form_Paint depends on the panel's new
            // bounds.
            Invalidate(); // 重绘边框

            // Buttons sit right-aligned 12 pixels under the list, with copy 8 pixels left of
            // close.
            _btnClose.SetBounds(formW - 14 - _btnClose.Width, _list.Bottom + 12, _btnClose.Width, _btnClose.Height);
            _btnCopy.SetBounds(_btnClose.Left - 8 - _btnCopy.Width, _btnClose.Top, _btnCopy.Width, _btnCopy.Height);

            // The client height follows the button row, so the form grows or shrinks with the
            // list.
            ClientSize = new Size(formW, _btnClose.Bottom + 14);
        }

        int Render(int innerW)
        {
            _list.SuspendLayout();
            _rules.Clear();
            // y accumulates the content height, starting with 16 pixels of top padding.
            int y = 16;

            int lastIndex = ChangeLog.Entries.Length - 1;

            for (int i = 0; i < ChangeLog.Entries.Length; i++)
            {
                var e = ChangeLog.Entries[i];
                bool isCurrent = ChangeLog.IsCurrent(e);

                // 版本号
                string verText = "v" + e.Version;
                int verW = TextRenderer.MeasureText(verText, VerFont).Width + 2;
                AddLabel(verText, VerFont, Ui.Primary, 20, y, verW, 22);

                // 当前版本标签
                int tagRight = 20 + verW;
                if (isCurrent)
                {
                    string tag = "当前版本";
                    int tagW = TextRenderer.MeasureText(tag, TagFont).Width + 16;
                    Label tagLabel = AddLabel(tag, TagFont, Ui.Primary, tagRight + 10, y + 4, tagW, 18);
                    tagLabel.BackColor = Ui.PrimaryLight;
                    tagLabel.TextAlign = ContentAlignment.MiddleCenter;
                    tagRight = tagLabel.Right;
                }

                // 日期（右靠）
                AddLabel(e.Date, Ui.Small, Ui.TextMuted, 20 + innerW - 90, y + 5, 90, 20)
                    .TextAlign = ContentAlignment.TopRight;

                y += 28;

                // 标题
                int titleH = MeasureText(e.Title, TitleFont, innerW);
                AddLabel(e.Title, TitleFont, Ui.TextMain, 20, y, innerW, titleH);
                y += titleH + 8;

                // 条目
                int textX = 20 + 32 + 8;
                // Item text starts after a 32-pixel kind badge and an 8-pixel gap.
                int textW = innerW - 32 - 8;
                foreach (var item in e.Items)
                {
                    int h = MeasureText(item.Text, Ui.Normal, textW);
                    // 类型徽标（小字体）
                    AddLabel(item.Kind, TagFont, KindColor(item.Kind), 20, y + 2, 32, 16);
                    AddLabel(item.Text, Ui.Normal, Ui.TextMain, textX, y, textW, h);
                    // Each item row advances by its wrapped text height plus 6.
                    y += Math.Max(h, 18) + 6;
                }

                // 分隔线
                if (i < lastIndex)
                {
                    // The rule sits 10 below the last item, and adding 26 leaves 16 between the
                    // rule and the next version.
                    _rules.Add(y + 10);
                    y += 26;
                }
                else
                {
                    y += 6;
                }
            }

            _list.ResumeLayout();
            // The returned height includes 16 pixels of bottom padding.
            return y + 16;
        }

        /// <summary>
        /// UseMnemonic is false, so an ampersand shows literally. AutoSize is off, so the bounds
        /// Render computed stay fixed.
        /// </summary>
        Label AddLabel(string text, Font font, Color color, int x, int y, int width, int height)
        {
            var lb = new Label
            {
                Text = text ?? "",
                Font = font,
                ForeColor = color,
                BackColor = Color.Transparent,
                UseMnemonic = false,
                AutoSize = false,
                TextAlign = ContentAlignment.TopLeft
            };
            lb.SetBounds(x, y, width, height);
            _list.Controls.Add(lb);
            return lb;
        }

        void ClearList()
        {
            // Removal runs backwards so indices stay valid. Each label is disposed, because
            // removing it alone does not free it.
            for (int i = _list.Controls.Count - 1; i >= 0; i--)
            {
                var c = _list.Controls[i];
                _list.Controls.RemoveAt(i);
                c.Dispose();
            }
        }

        /// <summary>
        /// Kinds are matched by exact string; any kind other than the two listed falls to the
        /// success colour.
        /// </summary>
        static Color KindColor(string kind)
        {
            if (kind == "修复") return Ui.Danger;       // 红系：修复
            if (kind == "改进") return Ui.Primary;      // 天蓝：改进
            return Ui.Success;                          // 绿系：其他
        }

        static int MeasureText(string text, Font font, int width)
        {
            // The 4000-pixel height limit is only a ceiling for measurement. WordBreak wraps at
            // the given width, and NoPrefix matches the labels' disabled mnemonics.
            var size = TextRenderer.MeasureText(
                text ?? "",
                font,
                new Size(width, 4000),
                TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            // Two pixels of slack are added, and the result is never below 18.
            return Math.Max(18, size.Height + 2);
        }

        void BtnCopy_Click(object sender, EventArgs e)
        {
            string plain = BuildPlainText();
            try
            {
                Clipboard.SetText(plain);
                // The button caption changes and stays changed while the dialog is open.
                _btnCopy.Text = "已复制";
            }
            catch (Exception ex)
            {
                // If the clipboard call throws, the full text is shown in the message so it is not
                // lost.
                MessageBox.Show(this,
                    "复制失败：" + ex.Message + "\n\n可截图保存或手抄以下内容：\n\n" + plain,
                    "更新日志", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        static string BuildPlainText()
        {
            var sb = new System.Text.StringBuilder();
            // The first line names the current version; a blank line then precedes each entry.
            sb.AppendLine("Modbus 数据仿真器 " + ChangeLog.CurrentVersionText + " 更新日志");
            foreach (var e in ChangeLog.Entries)
            {
                sb.AppendLine();
                sb.AppendLine("v" + e.Version + " (" + e.Date + ")" +
                    (ChangeLog.IsCurrent(e) ? " [当前版本]" : ""));
                sb.AppendLine("  " + e.Title);
                foreach (var item in e.Items)
                    sb.AppendLine("  · [" + item.Kind + "] " + item.Text);
            }
            return sb.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private Label _lblTitle;
        private Label _lblSub;
        private Panel _list;
        private Button _btnCopy;
        private Button _btnClose;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._lblTitle = new System.Windows.Forms.Label();
            this._lblSub = new System.Windows.Forms.Label();
            this._list = new System.Windows.Forms.Panel();
            this._btnCopy = new System.Windows.Forms.Button();
            this._btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _lblTitle
            // 
            this._lblTitle.Font = new System.Drawing.Font("Microsoft YaHei UI", 13.0F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this._lblTitle.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._lblTitle.Location = new System.Drawing.Point(18, 12);
            this._lblTitle.Name = "_lblTitle";
            this._lblTitle.Size = new System.Drawing.Size(400, 30);
            this._lblTitle.TabIndex = 0;
            this._lblTitle.Text = "更新日志";
            this._lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _lblSub
            // 
            this._lblSub.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this._lblSub.ForeColor = System.Drawing.Color.FromArgb(110, 120, 135);
            this._lblSub.Location = new System.Drawing.Point(20, 44);
            this._lblSub.Name = "_lblSub";
            this._lblSub.Size = new System.Drawing.Size(660, 20);
            this._lblSub.TabIndex = 1;
            this._lblSub.Text = "最新功能与修复，一览无余";
            this._lblSub.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _list
            // 
            this._list.AutoScroll = true;
            this._list.BackColor = System.Drawing.Color.White;
            this._list.Location = new System.Drawing.Point(14, 72);
            this._list.Name = "_list";
            this._list.Size = new System.Drawing.Size(692, 470);
            this._list.TabIndex = 2;
            // 
            // _btnCopy
            // 
            this._btnCopy.BackColor = System.Drawing.Color.White;
            this._btnCopy.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnCopy.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._btnCopy.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnCopy.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this._btnCopy.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._btnCopy.Location = new System.Drawing.Point(498, 552);
            this._btnCopy.Name = "_btnCopy";
            this._btnCopy.Size = new System.Drawing.Size(100, 32);
            this._btnCopy.TabIndex = 3;
            this._btnCopy.Text = "复制全部";
            this._btnCopy.UseVisualStyleBackColor = false;
            // 
            // _btnClose
            // 
            this._btnClose.BackColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._btnClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnClose.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnClose.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this._btnClose.ForeColor = System.Drawing.Color.White;
            this._btnClose.Location = new System.Drawing.Point(610, 552);
            this._btnClose.Name = "_btnClose";
            this._btnClose.Size = new System.Drawing.Size(96, 32);
            this._btnClose.TabIndex = 4;
            this._btnClose.Text = "关闭";
            this._btnClose.UseVisualStyleBackColor = false;
            // 
            // ChangelogDialog
            // 
            this.BackColor = System.Drawing.Color.FromArgb(245, 246, 248);
            this.CancelButton = this._btnClose;
            this.ClientSize = new System.Drawing.Size(720, 600);
            this.Controls.Add(this._lblTitle);
            this.Controls.Add(this._lblSub);
            this.Controls.Add(this._list);
            this.Controls.Add(this._btnCopy);
            this.Controls.Add(this._btnClose);
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChangelogDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "版本更新日志";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
