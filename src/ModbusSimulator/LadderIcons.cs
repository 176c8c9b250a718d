/*
 * Draws the small toolbar icons of the ladder editor with System.Drawing. Every member returns a
 * new 24x16 bitmap on a transparent background; LadderEditorControl caches them per key.
 */
using System; // 委托
using System.Drawing; // 绘图
using System.Drawing.Drawing2D; // 平滑

namespace zenrelin.ModbusSimulator
{
    // 梯形图工具栏图标
    internal static class LadderIcons
    {
        /// <summary>
        /// Every coordinate below is a pixel in this 24x16 box. y = 8 is the middle row where lead
        /// lines and rungs run, and x = 0 and x = 24 are the icon's left and right edges.
        /// </summary>
        private const int W = 24, H = 16; // 图标尺寸
        private static readonly Color Ink = Color.FromArgb(55, 65, 81); // 线条色
        private static readonly Color Red = Color.FromArgb(220, 38, 38); // 删除色

        // 画布
        private static Bitmap Make(Action<Graphics, Pen> draw)
        {
            // The caller owns the returned bitmap. The Graphics and the pen are disposed before
            // Make returns, so a draw delegate must not keep either of them.
            Bitmap b = new Bitmap(W, H);
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = new Pen(Ink, 1.5f))
            {
                // Anti-aliasing smooths the 1.5 px diagonals, circles and arrow heads. Clearing to
                // transparent then gives every icon the same see-through background.
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                draw(g, p);
            }
            return b;
        }

        // 居中文字
        private static void Text(Graphics g, string s, RectangleF r)
        {
            using (Font f = new Font(FontFamily.GenericSansSerif, 6f))
            using (Brush br = new SolidBrush(Ink))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // A null string is drawn as empty text. The text is centred both ways in r, using
                // a 6 pt sans-serif font created on each call.
                g.DrawString(s ?? "", f, br, r, sf);
            }
        }

        // 箭头(from -> to)
        private static void Arrow(Graphics g, Pen p, float x1, float y1, float x2, float y2)
        {
            // The arrow cap goes on a clone, so the pen shared by the draw delegate keeps plain
            // ends for the other lines of the same icon.
            using (Pen a = (Pen)p.Clone())
            {
                a.CustomEndCap = new AdjustableArrowCap(3, 3);
                g.DrawLine(a, x1, y1, x2, y2);
            }
        }

        // 叉号
        private static void Cross(Graphics g, float x, float y, float s)
        {
            // Crosses use their own red pen, not the ink pen. They draw both diagonals of an
            // s-by-s square whose top-left is (x, y). For example, DeleteItem's Cross(7, 3, 10)
            // spans x 7 to 17 and y 3 to 13, centred on (12, 8).
            using (Pen r = new Pen(Red, 1.5f))
            {
                g.DrawLine(r, x, y, x + s, y + s);
                g.DrawLine(r, x + s, y, x, y + s);
            }
        }

        // 触点:两条引线加两条竖线
        private static Bitmap Contact(Action<Graphics, Pen> extra)
        {
            return Make((g, p) =>
            {
                // The leads end at x = 8 and start at x = 16, where the two bars stand. That
                // leaves the gap between the bars for the extra mark, which is drawn last, on top.
                g.DrawLine(p, 0, 8, 8, 8);
                g.DrawLine(p, 16, 8, 24, 8);
                g.DrawLine(p, 8, 2, 8, 14);
                g.DrawLine(p, 16, 2, 16, 14);
                extra?.Invoke(g, p);
            });
        }

        // 线圈:两条引线加圆
        private static Bitmap CoilWith(string mark)
        {
            return Make((g, p) =>
            {
                g.DrawLine(p, 0, 8, 6, 8);
                g.DrawLine(p, 18, 8, 24, 8);
                // The 12 px circle spans x 6 to 18, so it meets both leads. A mark is centred in
                // the same square.
                g.DrawEllipse(p, 6, 2, 12, 12);
                if (mark != null) { Text(g, mark, new RectangleF(6, 2, 12, 12)); }
            });
        }

        // 运算框
        private static Bitmap BoxWith(Action<Graphics, Pen> inner)
        {
            return Make((g, p) =>
            {
                // The frame spans x 3 to 21 and y 1 to 15. Compare and Box centre their text in
                // exactly this rectangle.
                g.DrawRectangle(p, 3, 1, 18, 14);
                inner(g, p);
            });
        }

        public static Bitmap ContactNo() { return Contact(null); } // 常开
        /// <summary>
        /// The closed contact adds a slash from (6, 14) to (18, 2) across the bars. The two edge
        /// contacts instead put an arrow at x = 12, between the bars, pointing up or down.
        /// </summary>
        public static Bitmap ContactNc() { return Contact((g, p) => g.DrawLine(p, 6, 14, 18, 2)); } // 常闭
        public static Bitmap ContactRTrig() { return Contact((g, p) => Arrow(g, p, 12, 14, 12, 3)); } // 上升沿
        public static Bitmap ContactFTrig() { return Contact((g, p) => Arrow(g, p, 12, 2, 12, 13)); } // 下降沿
        public static Bitmap Wire() { return Make((g, p) => g.DrawLine(p, 0, 8, 24, 8)); } // 连线
        public static Bitmap Compare(string op) { return BoxWith((g, p) => Text(g, op, new RectangleF(3, 1, 18, 14))); } // 比较
        public static Bitmap Coil() { return CoilWith(null); } // 线圈
        public static Bitmap CoilSet() { return CoilWith("S"); } // 置位
        public static Bitmap CoilRst() { return CoilWith("R"); } // 复位
        public static Bitmap Box(string text) { return BoxWith((g, p) => Text(g, text, new RectangleF(3, 1, 18, 14))); } // 功能块
        public static Bitmap BoxArrow() { return BoxWith((g, p) => Arrow(g, p, 6, 8, 18, 8)); } // 传送
        /// <summary>
        /// Plus sign with 8 px arms crossing at (12, 8), the centre of the frame.
        /// </summary>
        public static Bitmap BoxPlus() { return BoxWith((g, p) => { g.DrawLine(p, 12, 4, 12, 12); g.DrawLine(p, 8, 8, 16, 8); }); } // 加法

        // 加一条梯级
        public static Bitmap AddRung()
        {
            return Make((g, p) =>
            {
                // Left rail at x = 1 with a rung to x = 14, then a small plus from x 15 to 23,
                // centred on x = 19.
                g.DrawLine(p, 1, 1, 1, 15);
                g.DrawLine(p, 1, 8, 14, 8);
                g.DrawLine(p, 19, 4, 19, 12);
                g.DrawLine(p, 15, 8, 23, 8);
            });
        }

        // 向右加一级
        public static Bitmap ExtendRight()
        {
            return Make((g, p) =>
            {
                g.DrawLine(p, 2, 3, 2, 13);
                g.DrawLine(p, 6, 3, 6, 13);
                Arrow(g, p, 6, 8, 22, 8);
            });
        }

        // 加并联支路
        public static Bitmap BranchOpen()
        {
            return Make((g, p) =>
            {
                // Top line at y = 4, with a branch that drops to y = 12 between x = 4 and x = 20
                // and rises back to it.
                g.DrawLine(p, 0, 4, 24, 4);
                g.DrawLines(p, new[] { new PointF(4, 4), new PointF(4, 12), new PointF(20, 12), new PointF(20, 4) });
            });
        }

        // 删并联支路
        public static Bitmap DelRow()
        {
            return Make((g, p) =>
            {
                g.DrawLine(p, 0, 4, 24, 4);
                // Same top line, but only the start of the branch, to x = 8, followed by a red
                // cross spanning x 11 to 19.
                g.DrawLines(p, new[] { new PointF(4, 4), new PointF(4, 12), new PointF(8, 12) });
                Cross(g, 11, 8, 8);
            });
        }

        // 删梯级
        public static Bitmap DeleteRung()
        {
            return Make((g, p) =>
            {
                g.DrawLine(p, 1, 1, 1, 15);
                g.DrawLine(p, 1, 8, 10, 8);
                Cross(g, 13, 4, 8);
            });
        }

        public static Bitmap MoveUp() { return Make((g, p) => Arrow(g, p, 12, 14, 12, 2)); } // 上移
        public static Bitmap MoveDown() { return Make((g, p) => Arrow(g, p, 12, 2, 12, 14)); } // 下移
        public static Bitmap DeleteItem() { return Make((g, p) => Cross(g, 7, 3, 10)); } // 删元件
    } // LadderIcons 结束
} // 命名空间结束
