/*
 * Builds the help dialog's layout at runtime. The constructor adds a border painter to both cards
 * and then lays everything out once. The dialog width comes from the working area of the screen
 * under the cursor. Up to three layout passes run, each with smaller fonts, until the stacked
 * cards fit. Each pass collects a card's step labels by name prefix and sorts them by their
 * numeric suffix. It hides empty steps, sizes the rest from measured text and adds new number
 * labels, after disposing the ones from the previous pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator {
    internal sealed partial class QuickStartDialog : Form {
        private static readonly Font SmallBold = new Font("Segoe UI", 8F, FontStyle.Bold);
        private static readonly Font TinyBody = new Font("Segoe UI", 8F, FontStyle.Regular);
        /// <summary>
        /// Holds the number labels that LayoutPass creates, so that the next pass can remove and
        /// dispose them.
        /// </summary>
        private readonly List<Label> _numLabels;

        public QuickStartDialog() {
            _numLabels = new List<Label>();
            InitializeComponent();
            _cardOpen.Paint += new PaintEventHandler(Card_Paint);
            _cardRun.Paint += new PaintEventHandler(Card_Paint);
            BuildDocument();
        }

        private void Card_Paint(object sender, PaintEventArgs e) {
            Control c = (Control)sender;
            using (Pen border = new Pen(Ui.Border)) {
                // Width and height minus one keep the right and bottom border lines inside the
                // card, because DrawRectangle covers one extra pixel in each direction.
                e.Graphics.DrawRectangle(border, 0, 0, c.Width - 1, c.Height - 1);
            }
        }

        // 总高度超出屏幕工作区时逐级缩小字体。
        private void BuildDocument() {
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Width is capped at 980 and never drops below 680, even on a narrower screen. For
            // example, a 1366-wide area gives min(980, 1306) = 980.
            int width = Math.Min(980, area.Width - 60);
            if (width < 680) width = 680;
            int screenHeight = area.Height - 60;

            int total = LayoutPass(width, Ui.Normal, Ui.Bold);
            // Later passes run only while the previous total is too tall. If the third pass still
            // overflows, the dialog keeps that height anyway.
            if (total > screenHeight) total = LayoutPass(width, Ui.Small, SmallBold);
            if (total > screenHeight) total = LayoutPass(width, TinyBody, SmallBold);

            _btnClose.Left = width - 14 - _btnClose.Width;
            // The total already includes the 12px gap after the last card.
            _btnClose.Top = total + 2;
            ClientSize = new Size(width, _btnClose.Bottom + 14);
        }

        private int LayoutPass(int width, Font body, Font bold) {
            ClearNumLabels();
            ClientSize = new Size(width, ClientSize.Height);
            _lblTitle.Width = width - 32;
            _lblSub.Width = width - 32;

            Panel[] panels = { _cardOpen, _cardRun };
            Label[] titles = { _lblOpenTitle, _lblRunTitle };
            string[] prefixes = { "_openStep", "_runStep" };
            int top = 70;
            // The step counter is not reset per card, so numbering continues across both cards:
            // open steps are 1–4 and run steps are 5–10.
            int n = 1;
            for (int p = 0; p < panels.Length; p++) {
                Panel card = panels[p];
                // A height of 100 is provisional; it is replaced once the steps have been
                // measured.
                card.SetBounds(14, top, width - 28, 100);
                titles[p].SetBounds(22, 11, card.Width - 44, 20);

                int y = 41;
                // The text width leaves the card margins, the 24px number column and 4px. For
                // example, a card 952px wide gives 880.
                int textW = card.Width - 44 - 24 - 4;
                foreach (Label step in StepsOf(card, prefixes[p])) {
                    string text = (step.Text ?? "").Trim();
                    // Blank steps get no number and take no vertical space.
                    if (text.Length == 0) { step.Visible = false; continue; }
                    step.Visible = true;
                    step.Font = body;
                    int h = MeasureText(text, body, textW);
                    step.SetBounds(46, y, textW, h);

                    Label num = new Label();
                    num.AutoSize = false;
                    num.BackColor = Color.Transparent;
                    num.Font = bold;
                    num.ForeColor = Ui.Primary;
                    num.TextAlign = ContentAlignment.TopLeft;
                    num.Text = n + ".";
                    num.SetBounds(22, y, 24, 18);
                    card.Controls.Add(num);
                    _numLabels.Add(num);

                    y += h + 5;
                    n += 1;
                }
                // Because y already includes the last 5px gap, the bottom padding comes to 12px.
                card.Height = y + 7;
                top = card.Bottom + 12;
            }
            return top;
        }

        // 卡片内编号顺序来自控件名(_openStep1..4 / _runStep1..6),按名称取出并按数字排序。
        private static List<Label> StepsOf(Panel card, string prefix) {
            List<Label> list = new List<Label>();
            foreach (Control c in card.Controls) {
                Label l = c as Label;
                if (l != null && l.Name != null && l.Name.StartsWith(prefix, StringComparison.Ordinal))
                    list.Add(l);
            }
            // A numeric comparison puts a suffix of 10 after 9, where ordinal string order would
            // put it after 1.
            list.Sort(delegate(Label a, Label b) {
                return StepNo(a.Name, prefix).CompareTo(StepNo(b.Name, prefix));
            });
            return list;
        }

        private static int StepNo(string name, string prefix) {
            int v;
            // A suffix that is not a number sorts last as 999.
            return int.TryParse(name.Substring(prefix.Length), out v) ? v : 999;
        }

        private void ClearNumLabels() {
            foreach (Label l in _numLabels) {
                if (l.Parent != null) l.Parent.Controls.Remove(l);
                l.Dispose();
            }
            _numLabels.Clear();
        }

        private static int MeasureText(string text, Font font, int width) {
            // The 4000 height limit leaves the width as the only constraint, so text wraps to fit
            // it.
            Size size = TextRenderer.MeasureText(text, font, new Size(width, 4000),
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            // The 18px minimum matches the height of the number label.
            return Math.Max(18, size.Height + 2);
        }
    }
}
