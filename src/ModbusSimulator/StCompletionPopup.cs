/*
 * Shows completion items in an owner-drawn list with a fixed hint footer beneath it. The host
 * calls ShowItems with the items, an anchor point, bounds and a line height. It then drives
 * MoveSelection from keys, reads SelectedItem to accept, and calls CloseTip. _items and the
 * ListBox's Items stay index-aligned, so one index serves drawing, hover, click and SelectedItem
 * alike. Mouse hover only changes the selection, while a click raises Accepted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator {
    // 自绘补全弹层。设计要点:
    //   - 仅 Visible = true/false 显示隐藏,不增删控件;
    //   - 鼠标悬停直接选中 + 单击确认;
    //   - 高度按行数限制 10 行,底部额外留 22px 给提示区;
    //   - Kind 标记颜色沿用项目配色,清晰区分关键字/变量/地址/函数/类型。
    internal sealed class StCompletionPopup : Panel {
        private readonly ListBox _list;
        private readonly Label _footer;
        /// <summary>
        /// Holds the caller's list reference from ShowItems, index for index with _list.Items.
        /// </summary>
        private List<StCompletionItem> _items;
        /// <summary>
        /// Raised only by a mouse click on an item; keyboard acceptance goes through SelectedItem.
        /// </summary>
        public event Action<StCompletionItem> Accepted;

        public StCompletionPopup() {
            _list = new ListBox();
            _footer = new Label();
            _items = new List<StCompletionItem>();

            // A height of 46 is the empty-list size from ShowItems: one 22px row, the 22px footer
            // and 2px of padding.
            Width = 460; Height = 46;
            BackColor = Color.FromArgb(0xB0, 0xC1, 0xD3);
            Padding = new Padding(1);
            Visible = false; TabStop = false;

            _footer.Dock = DockStyle.Bottom; _footer.Height = 22;
            _footer.BackColor = Ui.Surface; _footer.ForeColor = Ui.TextMuted; _footer.Font = Ui.Small;
            _footer.TextAlign = ContentAlignment.MiddleLeft;
            _footer.Padding = new Padding(6, 0, 0, 0);
            _footer.Text = "Tab / Enter 接受  ·  Esc 取消";

            _list.Dock = DockStyle.Fill; _list.BorderStyle = BorderStyle.None;
            _list.BackColor = Color.White; _list.Font = Ui.Mono;
            // ItemHeight must stay 22 to match the row maths in ShowItems, and IntegralHeight off
            // lets the list take exactly that height.
            _list.ItemHeight = 22; _list.IntegralHeight = false;
            _list.DrawMode = DrawMode.OwnerDrawFixed;
            _list.TabStop = false; _list.SelectionMode = SelectionMode.One;
            _list.DrawItem += List_DrawItem;
            _list.MouseMove += List_MouseMove;
            _list.MouseClick += List_MouseClick;

            Controls.Add(_list);
            Controls.Add(_footer);
        }

        public StCompletionItem SelectedItem {
            get {
                int i = _list.SelectedIndex;
                // Returns null on an empty list, where SelectedIndex is -1.
                if (i < 0 || i >= _items.Count) return null;
                return _items[i];
            }
        }

        public bool IsShowing { get { return Visible; } }

        /// <summary>展示候选项并定位到指定坐标</summary>
        public void ShowItems(List<StCompletionItem> items, Point at, Size limit, int lineHeight) {
            // A null argument becomes an empty list, so later Count checks never meet null.
            _items = items ?? new List<StCompletionItem>();
            _list.Items.Clear();
            foreach (var it in _items) _list.Items.Add(it);
            // The first entry is preselected so Enter works at once; with no items there is no
            // selection.
            _list.SelectedIndex = _items.Count > 0 ? 0 : -1;

            int rows = Math.Min(_items.Count, 10);
            if (rows < 1) rows = 1;
            // For example, 3 items give 3*22+22+2 = 90; 15 items are capped at 10 rows, giving
            // 244; 0 items still give 46.
            Height = rows * 22 + 22 + 2;

            int x = at.X; int y = at.Y;
            // Keeps a 6px gap from the right edge; the x < 0 clamp wins when the limit is narrower
            // than the panel.
            if (x + Width > limit.Width) x = limit.Width - Width - 6;
            if (x < 0) x = 0;
            // Example: at.Y=300, lineHeight=18, Height=90, limit.Height=350, so 390 > 350 and y =
            // 300-18-90 = 192.
            if (y + Height > limit.Height) y = at.Y - lineHeight - Height;  // 下方空间不足时向上展开
            if (y < 0) y = 0;
            Location = new Point(x, y);
            // BringToFront keeps the panel above sibling controls each time it is shown.
            if (!Visible) Visible = true;
            BringToFront();
        }

        public void MoveSelection(int delta) {
            if (_items.Count == 0) return;
            // The index clamps without wrapping, so delta -1 at index 0 stays at 0 and a large
            // delta stops at the last item.
            int idx = _list.SelectedIndex + delta;
            if (idx < 0) idx = 0;
            if (idx >= _items.Count) idx = _items.Count - 1;
            if (idx != _list.SelectedIndex) _list.SelectedIndex = idx;
        }

        public void CloseTip() {
            if (Visible) Visible = false;
        }

        private void List_MouseMove(object sender, MouseEventArgs e) {
            // IndexFromPoint gives -1 below the last item, so hovering there keeps the current
            // selection.
            int idx = _list.IndexFromPoint(e.Location);
            if (idx >= 0 && idx != _list.SelectedIndex) _list.SelectedIndex = idx;
        }

        private void List_MouseClick(object sender, MouseEventArgs e) {
            int idx = _list.IndexFromPoint(e.Location);
            if (idx < 0 || idx >= _items.Count) return;
            _list.SelectedIndex = idx;
            // Copying the handler first avoids a null call if it is unsubscribed between the check
            // and the invoke.
            var h = Accepted; if (h != null) h(_items[idx]);
        }

        private void List_DrawItem(object sender, DrawItemEventArgs e) {
            // DrawItem can fire with index -1, for example on an empty list.
            if (e.Index < 0 || e.Index >= _items.Count) return;
            var it = _items[e.Index];
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (var bg = new SolidBrush(sel ? Ui.PrimaryLight : Color.White)) {
                e.Graphics.FillRectangle(bg, e.Bounds);
            }
            using (var kindLine = new SolidBrush(KindColor(it.Kind))) {
                e.Graphics.FillRectangle(kindLine, e.Bounds.X, e.Bounds.Y + 3, 3, e.Bounds.Height - 6);
            }
            using (var fg = new SolidBrush(sel ? Ui.Primary : Ui.TextMain)) {
                e.Graphics.DrawString(it.Display, Ui.Mono, fg, e.Bounds.X + 10, e.Bounds.Y + 2);
            }
            using (var det = new SolidBrush(Ui.TextMuted)) {
                e.Graphics.DrawString(it.Detail, Ui.Small, det, e.Bounds.X + 168, e.Bounds.Y + 3);
            }
        }

        /// <summary>
        /// Local and Keyword share the same colour; any unlisted kind falls back to the muted text
        /// colour.
        /// </summary>
        private static Color KindColor(StCompletionKind kind) {
            switch (kind) {
                case StCompletionKind.Variable: return Ui.Success;
                case StCompletionKind.Address:  return Color.FromArgb(0x0F, 0x6E, 0x56);
                case StCompletionKind.Local:    return Ui.Primary;
                case StCompletionKind.Function: return Color.FromArgb(0x94, 0x3C, 0xAA);
                case StCompletionKind.Keyword:  return Ui.Primary;
                case StCompletionKind.Type:     return Ui.Warning;
                default:                        return Ui.TextMuted;
            }
        }
    }
}
