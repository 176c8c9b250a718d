/*
 * Shows a fixed dialog with a title, a subtitle, a bordered card of contact lines, and copy and
 * close buttons. After the designer builds the controls, BuildDocument finds the card's labels
 * whose names start with _contact, sorts them by the number after that prefix, and stacks them
 * with measured heights. Copy puts the second line's Tag on the clipboard and closes with OK.
 * Close, which Enter and Esc also trigger, closes with Cancel.
 */
namespace zenrelin.ModbusSimulator
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// 联系方式窗口。正文每一行都是一个独立的标签控件，
    /// 由 BuildDocument 按行号依次排版到卡片中。
    /// </summary>
    internal sealed class ContactDialog : Form
    {
        private System.ComponentModel.IContainer components = null;

        private Label _lblTitle;
        private Label _lblSub;
        private Panel _card;
        private Label _lblHead;

        // 联系方式各行，由 BuildDocument 逐行排版。
        private Label _contact1;
        private Label _contact2;
        private Label _contact3;

        private Button _btnCopy;
        private Button _btnClose;

        public ContactDialog()
        {
            InitializeComponent();

            // Must run after InitializeComponent, because it reads the card's size and the labels
            // created there.
            BuildDocument();
        }

        /// <summary>
        /// 绘制卡片边框与竖向强调色条，只用常规 GDI 调用。
        /// </summary>
        private void Card_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            try
            {
                using (Pen border = new Pen(ControlColors.Border, 1.0f))
                {
                    // Width - 1 and Height - 1 keep the right and bottom edges of the one-pixel
                    // border inside the card's client area.
                    g.DrawRectangle(border, 0, 0, _card.Width - 1, _card.Height - 1);
                }

                using (SolidBrush bar = new SolidBrush(ControlColors.Accent))
                {
                    g.FillRectangle(bar, 0, 0, 4, _card.Height);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 按行号顺序排列联系方式各行的标签控件，
        /// 每一行独立成一个控件，高度按文本折行估算。
        /// </summary>
        private void BuildDocument()
        {
            _contact1.Text = string.Empty;
            _contact2.Text = string.Empty;
            _contact3.Text = string.Empty;
            _contact1.Visible = false;
            _contact2.Visible = false;
            _contact3.Visible = false;

            List<Label> lines = Lines();

            lines.Sort(delegate(Label a, Label b)
            {
                return LineNo(a.Name).CompareTo(LineNo(b.Name));
            });

            // A card width of 352 gives 352 - 28 - 8 = 316 pixels of content; lines start at x 22
            // and y 34, below the heading at y 16.
            int contentWidth = _card.Width - 28 - 8;
            int y = 34;

            foreach (Label line in lines)
            {
                line.Font = ControlThemeHelper.DefaultUiFont(10);
                line.Left = 22;
                line.Width = contentWidth;
                line.Height = MeasureText(line.Text, line.Font, line.Width);
                line.Top = y;
                line.Visible = true;

                ControlThemeHelper.SetCursor(line, Cursors.Hand);
                ControlThemeHelper.HandRedrawControl(line, ControlColors.Panel);

                ControlThemeHelper.ApplySwChannel(
                    line, ControlColors.Blue, ControlColors.Success, 1400);

                _card.Controls.Add(line);
                // Each line adds its height plus a 10-pixel gap; with the cleared text every
                // height is the 32-pixel minimum, so lines land at y 34, 76 and 118.
                y += line.Height + 10;
            }
        }

        /// <summary>
        /// 取得卡片中全部联系方式行：从 Controls 中按 _contact
        /// 前缀筛出标签，而不是维护一份硬编码列表。
        /// </summary>
        private List<Label> Lines()
        {
            List<Label> result = new List<Label>();

            foreach (Control child in _card.Controls)
            {
                Label label = child as Label;

                if (label == null)
                {
                    continue;
                }

                // The heading label has no Name set, so this prefix test leaves it out and only
                // _contact1 to _contact3 are returned.
                if (label.Name.StartsWith("_contact"))
                {
                    result.Add(label);
                }
            }

            return result;
        }

        private static int LineNo(string name)
        {
            int n = -1;
            // The prefix "_contact" is 8 characters, so "_contact2" yields 2; a name with no
            // number after the prefix fails to parse, and int.TryParse leaves 0.
            int.TryParse(name.Substring(8), out n);

            return n;
        }

        /// <summary>
        /// 估算一段文本在给定宽度下自动折行后占用的
        /// 像素高度，最少 32 像素。
        /// </summary>
        private static int MeasureText(string text, Font font, int width)
        {
            Size proposed = new Size(width, 4096);
            TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
            Size size = TextRenderer.MeasureText(text, font, proposed, flags);

            // Half a font height is added as padding, with a 32-pixel floor: a 17-pixel line in a
            // 17-pixel font gives 17 + 8 = 25, raised to 32.
            return Math.Max(32, size.Height + font.Height / 2);
        }

        private void BtnCopy_Click(object sender, EventArgs e)
        {
            try
            {
                string url = _contact2.Tag.ToString();

                Clipboard.SetText(url);
                // DialogResult is set only after the clipboard write succeeds; any exception
                // leaves the dialog open.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 释放窗体使用的全部设计器资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法，不能使用代码编辑器修改。
        /// </summary>
        private void InitializeComponent()
        {
            this._lblTitle = new System.Windows.Forms.Label();
            this._lblSub = new System.Windows.Forms.Label();
            this._card = new System.Windows.Forms.Panel();
            this._lblHead = new System.Windows.Forms.Label();
            this._contact1 = new System.Windows.Forms.Label();
            this._contact2 = new System.Windows.Forms.Label();
            this._contact3 = new System.Windows.Forms.Label();
            this._btnCopy = new System.Windows.Forms.Button();
            this._btnClose = new System.Windows.Forms.Button();
            this._card.SuspendLayout();
            this.SuspendLayout();

            this._lblTitle.AutoSize = true;
            this._lblTitle.Font = ControlThemeHelper.DefaultUiFont(12F, System.Drawing.FontStyle.Bold);
            this._lblTitle.Location = new System.Drawing.Point(24, 18);
            this._lblTitle.Text = "林老师远程技术客服";

            this._lblSub.AutoSize = true;
            this._lblSub.Location = new System.Drawing.Point(24, 46);
            this._lblSub.Text = "免费提供远程教导和技术支持，21 日内出现问题本人不收取费用";

            this._card.Location = new System.Drawing.Point(24, 84);
            this._card.Size = new System.Drawing.Size(352, 208);
            this._card.Controls.Add(this._lblHead);
            this._card.Controls.Add(this._contact1);
            this._card.Controls.Add(this._contact2);
            this._card.Controls.Add(this._contact3);
            this._card.Paint += new System.Windows.Forms.PaintEventHandler(this.Card_Paint);

            this._lblHead.AutoSize = true;
            this._lblHead.Font = ControlThemeHelper.DefaultUiFont(10F, System.Drawing.FontStyle.Bold);
            this._lblHead.Location = new System.Drawing.Point(22, 16);
            this._lblHead.Text = "联系方式";

            this._contact1.Name = "_contact1";
            this._contact2.Name = "_contact2";
            this._contact3.Name = "_contact3";

            this._btnCopy.BackColor = ControlColors.Accent;
            this._btnCopy.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnCopy.FlatAppearance.BorderSize = 0;
            this._btnCopy.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnCopy.ForeColor = System.Drawing.Color.White;
            this._btnCopy.Location = new System.Drawing.Point(24, 312);
            this._btnCopy.Size = new System.Drawing.Size(98, 32);
            this._btnCopy.Text = "复制网址";
            this._btnCopy.UseVisualStyleBackColor = false;
            this._btnCopy.Click += new System.EventHandler(this.BtnCopy_Click);

            this._btnClose.BackColor = ControlColors.Accent;
            this._btnClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnClose.FlatAppearance.BorderSize = 0;
            this._btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnClose.ForeColor = System.Drawing.ColorTranslator.FromHtml("#1F3864");
            this._btnClose.Location = new System.Drawing.Point(276, 312);
            this._btnClose.Size = new System.Drawing.Size(100, 32);
            this._btnClose.Text = "关闭";
            this._btnClose.UseVisualStyleBackColor = false;

            this.AcceptButton = this._btnClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._btnClose;
            this.ClientSize = new System.Drawing.Size(400, 360);
            this.Controls.Add(this._lblTitle);
            this.Controls.Add(this._lblSub);
            this.Controls.Add(this._card);
            this.Controls.Add(this._btnCopy);
            this.Controls.Add(this._btnClose);
            this.Font = ControlThemeHelper.DefaultUiFont(10F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "pelneRia";

            this._card.ResumeLayout(false);
            this._card.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
