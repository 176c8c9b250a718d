/*
 * Lays out a fixed-size dialog whose white card of labels is resized to fit its text, and lets the
 * user copy that text. The constructor runs the designer setup first, then wires the card's border
 * painting and the copy click, then calls BuildDocument once to set every bound. BuildDocument and
 * the copy handler both get the contact lines from Lines, which finds card labels by name prefix
 * and orders them by the number after that prefix, so an added line only needs a matching name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// 开源社区联系方式面板。
    /// </summary>
    internal sealed class ContactDialog : Form
    {
        private System.ComponentModel.IContainer components;

        private Label _lblTitle;
        private Label _lblSub;
        private Panel _card;
        private Label _lblHead;
        private Label _contact1;
        private Label _contact2;
        private Label _contact3;
        private Button _btnCopy;
        private Button _btnClose;

        /// <summary>构造联系方式面板。</summary>
        public ContactDialog()
        {
            InitializeComponent();
            // 正文卡片与交互在设计器自动生成的初始化之后接线
            _card.Paint += Card_Paint;
            _btnCopy.Click += BtnCopy_Click;
            // Layout has to run after InitializeComponent, because it reads the labels' text and
            // fonts and replaces the designer's bounds.
            BuildDocument();
        }

        private void Card_Paint(object sender, PaintEventArgs e)
        {
            Control card = (Control)sender;
            using (Pen border = new Pen(Ui.Border))
            {
                // Drawing to Width - 1 and Height - 1 keeps the right and bottom edges inside the
                // panel; a full-size rectangle would be clipped there.
                e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
            }
        }

        private void BuildDocument()
        {
            Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
            // The width is 568 on a wide screen, else the working width less 60, but never under
            // 460; a 500 px area gives 440, raised to 460.
            int width = Math.Min(568, work.Width - 60);
            if (width < 460) { width = 460; }
            // The card spans width - 28 and text starts at x 22 with width - 72, which leaves a 22
            // px margin on both sides inside the card.
            int textW = width - 72;
            _lblTitle.Width = width - 32;
            _lblSub.Width = width - 32;

            // y tracks the next top inside the card: a 10 px gap follows the header, 4 px separate
            // lines, and 8 px pad the card's bottom.
            int y = 14;
            int headH = MeasureText(_lblHead.Text, _lblHead.Font, textW);
            _lblHead.SetBounds(22, y, textW, headH);
            y += headH + 10;
            foreach (Label line in Lines())
            {
                int hh = MeasureText(line.Text, line.Font, textW);
                line.SetBounds(22, y, textW, hh);
                y += hh + 4;
            }
            _card.SetBounds(14, 70, width - 28, y + 8);

            // The buttons are right-aligned under the card, Close 14 px from the edge and Copy 8
            // px to its left, and the client height ends 14 px below them.
            int btnTop = _card.Bottom + 14;
            _btnClose.SetBounds(width - 14 - _btnClose.Width, btnTop, _btnClose.Width, _btnClose.Height);
            _btnCopy.SetBounds(_btnClose.Left - 8 - _btnCopy.Width, _btnClose.Top,
                _btnCopy.Width, _btnCopy.Height);
            ClientSize = new Size(width, _btnClose.Bottom + 14);
        }

        private List<Label> Lines()
        {
            List<Label> list = new List<Label>();
            foreach (Control child in _card.Controls)
            {
                Label l = child as Label;
                // Only card children whose names start with "_contact" are taken, so the header
                // label is skipped.
                if (l != null && l.Name != null && l.Name.StartsWith("_contact", StringComparison.Ordinal))
                {
                    list.Add(l);
                }
            }
            // Sorting on the number, not the text, puts "_contact10" after "_contact9".
            list.Sort(delegate(Label a, Label b) { return LineNo(a.Name).CompareTo(LineNo(b.Name)); });
            return list;
        }

        private static int LineNo(string name)
        {
            int n;
            // A suffix that is not a number sorts as 999, after the numbered lines.
            if (!int.TryParse(name.Substring("_contact".Length), out n)) { return 999; }
            return n;
        }

        private static int MeasureText(string text, Font font, int width)
        {
            // The 4000 px height leaves wrapping free; the height returned gets 2 px added and is
            // at least 22, so 17 becomes 22 and 51 becomes 53.
            Size size = TextRenderer.MeasureText(text ?? "", font, new Size(width, 4000),
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            return Math.Max(22, size.Height + 2);
        }

        private void BtnCopy_Click(object sender, EventArgs e)
        {
            List<string> parts = new List<string>();
            // Blank header or lines are left out, so the copied text has no empty rows.
            if (!string.IsNullOrEmpty((_lblHead.Text ?? "").Trim())) { parts.Add(_lblHead.Text.Trim()); }
            foreach (Label line in Lines())
            {
                string t = (line.Text ?? "").Trim();
                if (t.Length > 0) { parts.Add(t); }
            }
            string text = string.Join(Environment.NewLine, parts.ToArray());
            try
            {
                Clipboard.SetText(text);
                // The button keeps this text after a copy; nothing resets it while the dialog is
                // open.
                _btnCopy.Text = "已复制";
            }
            catch (Exception ex)
            {
                // The warning includes the text itself, so it can still be copied by hand.
                MessageBox.Show(this, "复制失败：" + ex.Message + "。\r\n请手动选择窗口内的文字复制。" + text, "复制联系方式",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// 清理由IDisposable持有的非托管资源。
        /// </summary>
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
            // 
            // _lblTitle
            // 
            this._lblTitle.AutoSize = false;
            this._lblTitle.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Bold);
            this._lblTitle.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._lblTitle.Location = new System.Drawing.Point(16, 12);
            this._lblTitle.Name = "_lblTitle";
            this._lblTitle.Size = new System.Drawing.Size(528, 26);
            this._lblTitle.TabIndex = 0;
            this._lblTitle.Text = "开源社区联系方式";
            this._lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _lblSub
            // 
            this._lblSub.AutoSize = false;
            this._lblSub.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblSub.ForeColor = System.Drawing.Color.FromArgb(110, 120, 135);
            this._lblSub.Location = new System.Drawing.Point(16, 40);
            this._lblSub.Name = "_lblSub";
            this._lblSub.Size = new System.Drawing.Size(528, 22);
            this._lblSub.TabIndex = 1;
            this._lblSub.Text = "pelneRia属于信必达配套开源工具";
            this._lblSub.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _card
            // 
            this._card.BackColor = System.Drawing.Color.White;
            this._card.Controls.Add(this._lblHead);
            this._card.Controls.Add(this._contact1);
            this._card.Controls.Add(this._contact2);
            this._card.Controls.Add(this._contact3);
            this._card.Location = new System.Drawing.Point(14, 70);
            this._card.Name = "_card";
            this._card.Size = new System.Drawing.Size(532, 160);
            this._card.TabIndex = 2;
            // 
            // _lblHead
            // 
            this._lblHead.AutoSize = false;
            this._lblHead.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Bold);
            this._lblHead.ForeColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._lblHead.Location = new System.Drawing.Point(22, 14);
            this._lblHead.Name = "_lblHead";
            this._lblHead.Size = new System.Drawing.Size(488, 24);
            this._lblHead.TabIndex = 0;
            this._lblHead.Text = "pelneRia-开源社区";
            // 
            // _contact1
            // 
            this._contact1.AutoSize = false;
            this._contact1.Font = new System.Drawing.Font("微软雅黑", 10F);
            this._contact1.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._contact1.Location = new System.Drawing.Point(22, 48);
            this._contact1.Name = "_contact1";
            this._contact1.Size = new System.Drawing.Size(488, 22);
            this._contact1.TabIndex = 1;
            this._contact1.Text = "技术交流 QQ 群：100000001";
            // 
            // _contact2
            // 
            this._contact2.AutoSize = false;
            this._contact2.Font = new System.Drawing.Font("微软雅黑", 10F);
            this._contact2.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._contact2.Location = new System.Drawing.Point(22, 76);
            this._contact2.Name = "_contact2";
            this._contact2.Size = new System.Drawing.Size(488, 22);
            this._contact2.TabIndex = 2;
            this._contact2.Text = "公众号：信必达开源智能制造";
            // 
            // _contact3
            // 
            this._contact3.AutoSize = false;
            this._contact3.Font = new System.Drawing.Font("微软雅黑", 10F);
            this._contact3.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._contact3.Location = new System.Drawing.Point(22, 104);
            this._contact3.Name = "_contact3";
            this._contact3.Size = new System.Drawing.Size(488, 22);
            this._contact3.TabIndex = 3;
            this._contact3.Text = "微博：https://community.example/u/1000000001";
            // 
            // _btnCopy
            // 
            this._btnCopy.BackColor = System.Drawing.Color.White;
            this._btnCopy.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnCopy.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._btnCopy.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnCopy.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._btnCopy.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._btnCopy.Location = new System.Drawing.Point(334, 240);
            this._btnCopy.Name = "_btnCopy";
            this._btnCopy.Size = new System.Drawing.Size(116, 32);
            this._btnCopy.TabIndex = 3;
            this._btnCopy.Text = "复制联系方式";
            this._btnCopy.UseVisualStyleBackColor = false;
            // 
            // _btnClose
            // 
            this._btnClose.BackColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._btnClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnClose.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnClose.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold);
            this._btnClose.ForeColor = System.Drawing.Color.White;
            this._btnClose.Location = new System.Drawing.Point(458, 240);
            this._btnClose.Name = "_btnClose";
            this._btnClose.Size = new System.Drawing.Size(96, 32);
            this._btnClose.TabIndex = 4;
            this._btnClose.Text = "关闭";
            this._btnClose.UseVisualStyleBackColor = false;
            // 
            // ContactDialog
            // 
            this.BackColor = System.Drawing.Color.FromArgb(245, 246, 248);
            this.CancelButton = this._btnClose;
            this.ClientSize = new System.Drawing.Size(568, 288);
            this.Controls.Add(this._lblTitle);
            this.Controls.Add(this._lblSub);
            this.Controls.Add(this._card);
            this.Controls.Add(this._btnCopy);
            this.Controls.Add(this._btnClose);
            this.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ContactDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "开源社区联系方式";
            this._card.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
