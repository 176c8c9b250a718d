/*
 * Keeps one shared set of fonts and colours in static read-only fields and builds Windows Forms
 * controls that use them. Each factory method creates a new control, fills in size, font, colour
 * and margin, and returns it. PrimaryBtn and DangerBtn first call Btn and then change a few
 * properties. StyleGrid and EnableDoubleBuffer change a grid that already exists, and FormatBytes
 * turns a byte count into a short text. The only state kept across calls is the fonts and colours,
 * which are never changed after the class is set up.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// 简易UI的集中样式与工厂方法：统一字体、配色，避免到处写 new Font(...)
    /// </summary>
    static partial class Ui
    {
        /// <summary>
        /// Each font is made once, when the class is first used. Every control built here gets a
        /// reference to the same Font object, not its own copy.
        /// </summary>
        public static readonly Font Normal = new Font("Microsoft YaHei UI", 9f);
        public static readonly Font Small = new Font("Microsoft YaHei UI", 8.5f);
        public static readonly Font Bold = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
        public static readonly Font Title = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
        public static readonly Font Mono = new Font("Consolas", 9f);
        public static readonly Font MonoSmall = new Font("Consolas", 8.5f);

        /// <summary>
        /// FromArgb with three arguments gives a fully opaque colour, with alpha at 255.
        /// </summary>
        public static readonly Color Primary = Color.FromArgb(42, 108, 178);
        public static readonly Color PrimaryLight = Color.FromArgb(232, 241, 252);
        public static readonly Color Success = Color.FromArgb(38, 145, 100);
        public static readonly Color Danger = Color.FromArgb(190, 55, 50);
        public static readonly Color Warning = Color.FromArgb(196, 138, 30);
        public static readonly Color TextMain = Color.FromArgb(38, 46, 58);
        public static readonly Color TextMuted = Color.FromArgb(110, 120, 135);
        public static readonly Color Border = Color.FromArgb(220, 226, 234);
        public static readonly Color Surface = Color.FromArgb(247, 249, 252);
        public static readonly Color Changed = Color.FromArgb(255, 241, 190);

        /// <summary>
        /// This is the base button. The other button factories start from it, so a change here
        /// reaches them too. When onClick is null, no Click handler is attached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Button Btn(string text, int width, EventHandler onClick)
        {
            var b = new Button
            {
                Text = text,
                Width = width,
                Height = 27,
                Font = Normal,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = TextMain,
                Margin = new Padding(2, 4, 4, 2),
                Cursor = Cursors.Hand,
            };
            // FlatAppearance settings only take effect because FlatStyle is Flat.
            b.FlatAppearance.BorderColor = Border;
            b.FlatAppearance.BorderSize = 1;
            if (onClick != null) b.Click += onClick;
            return b;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Button PrimaryBtn(string text, int width, EventHandler onClick)
        {
            // The border colour is set to Primary so the 1-pixel edge matches the filled
            // background.
            var b = Btn(text, width, onClick);
            b.BackColor = Primary;
            b.ForeColor = Color.White;
            b.FlatAppearance.BorderColor = Primary;
            b.Font = Bold;
            return b;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Button DangerBtn(string text, int width, EventHandler onClick)
        {
            // Only the text colour changes, so the white fill and the grey Border edge from Btn
            // stay.
            var b = Btn(text, width, onClick);
            b.ForeColor = Danger;
            return b;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Label Lbl(string text, int width)
        {
            // AutoSize is off so the given width and the 24-pixel height stay fixed. Text that is
            // too long is cut off instead of making the label grow.
            return new Label
            {
                Text = text,
                Width = width,
                Font = Normal,
                ForeColor = TextMain,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(4, 6, 2, 2),
                Height = 24,
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TextBox Txt(int width, string text)
        {
            // The argument order is width then text, the reverse of Lbl.
            return new TextBox { Width = width, Font = Normal, Text = text, Margin = new Padding(2, 5, 4, 2), BorderStyle = BorderStyle.FixedSingle };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ComboBox Combo(int width, string[] items, int selectedIndex)
        {
            // DropDownList stops the user from typing, so only values in items can be chosen.
            var cb = new ComboBox { Width = width, Font = Normal, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(2, 5, 4, 2) };
            cb.Items.AddRange(items);
            // An index outside the list is ignored and the box is left with no selection. For
            // example, with three items an index of 3 or -1 selects nothing.
            if (selectedIndex >= 0 && selectedIndex < cb.Items.Count) cb.SelectedIndex = selectedIndex;
            return cb;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static NumericUpDown Num(int width, int min, int max, int value)
        {
            // Object initializers assign in written order, so the range is set before Value is
            // checked against it. Num(80, 1, 247, 1) sets Minimum 1, then Maximum 247, then Value
            // 1. A value outside min..max makes NumericUpDown throw ArgumentOutOfRangeException.
            return new NumericUpDown { Width = width, Font = Normal, Minimum = min, Maximum = max, Value = value, Margin = new Padding(2, 5, 4, 2) };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CheckBox Chk(string text, bool value)
        {
            // AutoSize lets the width follow the text, unlike Lbl.
            return new CheckBox
            {
                Text = text,
                Checked = value,
                Font = Normal,
                AutoSize = true,
                ForeColor = TextMain,
                Margin = new Padding(6, 8, 6, 2),
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Panel Toolbar(params Control[] controls)
        {
            // The panel docks to the top edge at 38 pixels high. AutoScroll adds scroll bars when
            // the child controls go past its bounds.
            var p = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(6, 2, 6, 2), BackColor = Surface, AutoScroll = true };
            p.Controls.AddRange(controls);
            return p;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Panel Separator()
        {
            // A 1-pixel-wide panel in the Border colour draws a thin vertical divider.
            return new Panel { Width = 1, Height = 22, BackColor = Border, Margin = new Padding(6, 7, 6, 2) };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StyleGrid(DataGridView g, bool cellSelect)
        {
            g.BackgroundColor = Color.White;
            g.BorderStyle = BorderStyle.None;
            // Header visual styles must be turned off, or the system theme would ignore the header
            // colours and font set below.
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 244, 249);
            g.ColumnHeadersDefaultCellStyle.ForeColor = TextMuted;
            g.ColumnHeadersDefaultCellStyle.Font = Small;
            g.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            g.ColumnHeadersHeight = 26;
            // Turning off header resizing keeps the 26-pixel height fixed.
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.DefaultCellStyle.Font = Normal;
            g.DefaultCellStyle.ForeColor = TextMain;
            g.DefaultCellStyle.SelectionBackColor = PrimaryLight;
            g.DefaultCellStyle.SelectionForeColor = TextMain;
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(251, 252, 254);
            g.RowHeadersVisible = false;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false;
            g.AllowUserToOrderColumns = false;
            // When cellSelect is true, one cell is highlighted at a time; when false, the whole
            // row is. MultiSelect below limits selection to a single one.
            g.SelectionMode = cellSelect ? DataGridViewSelectionMode.CellSelect : DataGridViewSelectionMode.FullRowSelect;
            g.GridColor = Color.FromArgb(232, 236, 242);
            // RowTemplate only affects rows added afterwards, so call this before filling the
            // grid.
            g.RowTemplate.Height = 23;
            // EditOnEnter starts editing as soon as a cell gets focus. Read-only columns still
            // cannot be edited.
            g.EditMode = DataGridViewEditMode.EditOnEnter;
            g.MultiSelect = false;
            g.EnableDoubleBuffer(true);
        }

        /// <summary>
        /// DoubleBuffered is a protected property of Control, so it is found by reflection with
        /// NonPublic. If the lookup returns null, the call does nothing and throws no error.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnableDoubleBuffer(this Control control, bool enable)
        {
            var prop = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
            if (prop != null) prop.SetValue(control, enable, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DataGridViewTextBoxColumn TextColumn(string header, string dataProperty, int width, bool readOnly)
        {
            // DataPropertyName links the column to a property of the bound data source.
            // NotSortable stops a header click from reordering rows.
            return new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                DataPropertyName = dataProperty,
                Width = width,
                ReadOnly = readOnly,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DataGridViewCheckBoxColumn CheckColumn(string header, string dataProperty, int width)
        {
            // There is no readOnly parameter, so the check box stays editable unless the caller
            // changes it.
            return new DataGridViewCheckBoxColumn
            {
                HeaderText = header,
                DataPropertyName = dataProperty,
                Width = width,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Label SectionTitle(string text)
        {
            // It docks to the top, and the padding moves the text 8 pixels in from the left and
            // down from the top.
            return new Label
            {
                Text = text,
                Font = Bold,
                ForeColor = Primary,
                Height = 28,
                Dock = DockStyle.Top,
                Padding = new Padding(8, 8, 0, 0),
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Panel Card(int width, int height)
        {
            // A fixed-size white box with a single border. Padding 12 keeps docked children away
            // from its edges.
            return new Panel
            {
                Width = width,
                Height = height,
                BackColor = Color.White,
                Padding = new Padding(12),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(8),
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.#") + " KB";
            return (bytes / (1024.0 * 1024.0)).ToString("0.##") + " MB";
        }
    }
}
