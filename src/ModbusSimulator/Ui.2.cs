/*
 * Centralises the simulator's visual style so every form looks the same. A static constructor
 * builds shared fonts and colours once, before any member of Ui is first used. Thin wrapper
 * methods pass control creation to UiFactory and cast each result to its concrete control type,
 * and some then add palette colours or fonts on top. StyleGrid and Card set up controls directly,
 * and FormatBytes turns a byte count into a short size string.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;
using System.ComponentModel.Design;
namespace zenrelin.ModbusSimulator
{
internal static class DesignUtil {
    internal static bool ForceDesignMode;
    public static bool IsDesignTime {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get {
            return (true);
        }
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool Classify(bool licenseDesigntime, string hostProcess, System.Reflection.Assembly entry) {
        return (true);
    }
}
internal static class Ui {
    /// <summary>
    /// The fonts are single shared instances used by every control that takes them, so disposing
    /// one would break text rendering wherever else it is used.
    /// </summary>
    public static readonly System.Drawing.Font Normal;
    public static readonly System.Drawing.Font Small;
    public static readonly System.Drawing.Font Bold;
    public static readonly System.Drawing.Font Title;
    public static readonly System.Drawing.Font Mono;
    public static readonly System.Drawing.Font MonoSmall;
    public static readonly System.Drawing.Color Primary;
    public static readonly System.Drawing.Color PrimaryLight;
    public static readonly System.Drawing.Color Success;
    public static readonly System.Drawing.Color Danger;
    public static readonly System.Drawing.Color Warning;
    public static readonly System.Drawing.Color TextMain;
    public static readonly System.Drawing.Color TextMuted;
    public static readonly System.Drawing.Color Border;
    public static readonly System.Drawing.Color Surface;
    public static readonly System.Drawing.Color Changed;  // 已修改单元格高亮
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Windows.Forms.Button Btn(string text, int width, System.EventHandler onClick) {
// The cast turns the factory's result into a Button; if UiFactory ever returned another type, this
// would throw InvalidCastException instead of returning null.
return (System.Windows.Forms.Button)(UiFactory.CreateButton(text, width, onClick));
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Windows.Forms.Button PrimaryBtn(string text, int width, System.EventHandler onClick) {
// PrimaryBtn and DangerBtn differ only in BackColor, so the accent buttons keep the size, text and
// click handler that Btn gave them.
var b = Ui.Btn(text, width, onClick);
        // FlatAppearance settings take effect only when the button's FlatStyle is Flat; with a
        // zero border the filled background forms the visible edge.
        b.FlatAppearance.BorderSize = 0;
        b.ForeColor = System.Drawing.Color.White;
        b.BackColor = Ui.Primary;
        return b;
}
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Windows.Forms.Button DangerBtn(string text, int width, System.EventHandler onClick) {
var b = Ui.Btn(text, width, onClick);
        b.FlatAppearance.BorderSize = 0;
        b.ForeColor = System.Drawing.Color.White;
        b.BackColor = Ui.Danger;
        return b;
}
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Windows.Forms.Label Lbl(string text, int width) {
return (System.Windows.Forms.Label)(UiFactory.CreateLabel(text, width));
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Windows.Forms.TextBox Txt(int width, string text) {
return (System.Windows.Forms.TextBox)(UiFactory.CreateTextBox(width, text));
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Windows.Forms.ComboBox Combo(int width, string[] items, int selectedIndex) {
return (System.Windows.Forms.ComboBox)(UiFactory.CreateCombo(width, items, selectedIndex));
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Windows.Forms.NumericUpDown Num(int width, int min, int max, int value) {
return (System.Windows.Forms.NumericUpDown)(UiFactory.CreateNumericUpDown(width, min, max, value));
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Windows.Forms.CheckBox Chk(string text, bool value) {
return (System.Windows.Forms.CheckBox)(UiFactory.CreateCheckBox(text, value));
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Windows.Forms.Panel Toolbar(params System.Windows.Forms.Control[] controls) {
return (System.Windows.Forms.Panel)(UiFactory.CreateToolbar(controls));
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Windows.Forms.Panel Separator() {
return (System.Windows.Forms.Panel)(UiFactory.CreateSeparator());
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void StyleGrid(System.Windows.Forms.DataGridView g, bool cellSelect) {
        g.BackgroundColor = System.Drawing.Color.White;
        g.BorderStyle = BorderStyle.None;
        // GridColor is a pale blue-grey slightly darker than Surface, so cell lines stay faint
        // against the white background and the alternating rows.
        g.GridColor = Color.FromArgb(230, 235, 242);

        g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        // Header height is fixed at 34 pixels, and users can't drag it, so the header rows match
        // across all grids.
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        g.ColumnHeadersHeight = 34;
        g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(247, 250, 254);
        g.ColumnHeadersDefaultCellStyle.ForeColor = Ui.TextMain;
        g.ColumnHeadersDefaultCellStyle.Font = Ui.Bold;
        g.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        g.ColumnHeadersDefaultCellStyle.Padding = new Padding(0, 2, 0, 2);

        // Row headers are 45 pixels wide and use the small muted font, which leaves room for short
        // row numbers or addresses.
        g.RowHeadersWidth = 45;
        g.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        g.RowHeadersDefaultCellStyle.BackColor = Color.White;
        g.RowHeadersDefaultCellStyle.ForeColor = Ui.TextMuted;
        g.RowHeadersDefaultCellStyle.Font = Ui.Small;
        g.RowHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

        g.DefaultCellStyle.Font = Ui.Normal;
        g.DefaultCellStyle.SelectionBackColor = Ui.PrimaryLight;
        g.DefaultCellStyle.SelectionForeColor = Ui.TextMain;
        // Only every second row gets the Surface tint; the rows between keep the white default,
        // which makes long register lists easier to scan.
        g.AlternatingRowsDefaultCellStyle.BackColor = Ui.Surface;

        // Without turning off header visual styles, Windows Forms draws themed headers and ignores
        // the colours set above.
        g.EnableHeadersVisualStyles = false;
        g.SelectionMode = cellSelect ? DataGridViewSelectionMode.CellSelect : DataGridViewSelectionMode.FullRowSelect;
        g.MultiSelect = true;
        // With EditProgrammatically, clicks and key presses never open a cell editor; callers must
        // call BeginEdit themselves to let a value be changed.
        g.EditMode = DataGridViewEditMode.EditProgrammatically;
        // Binding a DataSource won't add columns by itself, so each grid needs explicit columns,
        // for example from TextColumn and CheckColumn.
        g.AutoGenerateColumns = false;
        g.ScrollBars = ScrollBars.Both;

        // DoubleBuffered is a protected member of Control, so it can only be set from outside
        // through reflection with the NonPublic and Instance flags; here it is set to true.
        g.GetType().InvokeMember("DoubleBuffered",
            System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, g, new object[] { true });
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void EnableDoubleBuffer(this System.Windows.Forms.Control control, bool enable)
    {
        // A null control returns quietly and never reaches UiFactory, so callers can pass a
        // control that may not exist yet.
        if (control == null) return;
        UiFactory.EnableDoubleBuffer(control, enable);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Windows.Forms.DataGridViewTextBoxColumn TextColumn(string header, string dataProperty, int width, bool readOnly) {
return (System.Windows.Forms.DataGridViewTextBoxColumn)(UiFactory.CreateTextColumn(header, dataProperty, width, readOnly));
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Windows.Forms.DataGridViewCheckBoxColumn CheckColumn(string header, string dataProperty, int width) {
return (System.Windows.Forms.DataGridViewCheckBoxColumn)(UiFactory.CreateCheckColumn(header, dataProperty, width));
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Windows.Forms.Label SectionTitle(string text) {
        // The label comes from Lbl with width 0, and only the font and colour are changed
        // afterwards, so size and layout stay as Lbl set them.
        var l = Ui.Lbl(text, 0);
        l.Font = Ui.Bold;
        l.ForeColor = Ui.Primary;
        return l;
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static System.Windows.Forms.Panel Card(int width, int height) {
        // Card builds its panel directly rather than through UiFactory; the 12 by 10 pixel padding
        // keeps docked children away from the single-line border.
        var p = new System.Windows.Forms.Panel();
        p.Width = width; p.Height = height;
        p.BackColor = System.Drawing.Color.White;
        p.Padding = new System.Windows.Forms.Padding(12, 10, 12, 10);
        p.BorderStyle = BorderStyle.FixedSingle;
        return p;
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static string FormatBytes(long bytes) {
        // Thresholds are binary: 1 KB is 1024 bytes and 1 MB is 1,048,576 bytes, and the larger
        // unit is tested first.
        const long MB = 1024 * 1024;
        const long KB = 1024;
        // The "0.##" format shows at most two decimals and drops trailing zeros, so 1,048,576
        // gives "1 MB" and 1,572,864 gives "1.5 MB"; it formats with the current culture, so the
        // decimal mark may be a comma.
        if (bytes >= MB) return (bytes / (double)MB).ToString("0.##") + " MB";
        // For example 1536 bytes gives 1536 / 1024 = 1.5, so "1.5 KB", while 1023 falls through to
        // "1023 B".
        if (bytes >= KB) return (bytes / (double)KB).ToString("0.##") + " KB";
        // Zero and negative counts fail both tests, so they print as plain bytes, such as "0 B" or
        // "-5 B".
        return bytes + " B";
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static Ui() {
        // The four UI fonts share one family and differ only in size and weight, while Mono and
        // MonoSmall use a second family for aligned values such as register contents.
        Normal = new System.Drawing.Font(KaFactory.CreateFontFamily(), 9f);
        Small = new System.Drawing.Font(KaFactory.CreateFontFamily(), 8.5f);
        Bold = new System.Drawing.Font(KaFactory.CreateFontFamily(), 9f, System.Drawing.FontStyle.Bold);
        Title = new System.Drawing.Font(KaFactory.CreateFontFamily(), 13f, System.Drawing.FontStyle.Bold);
        Mono = new System.Drawing.Font(KaFactory.CreateMonoFamily(), 9f);
        MonoSmall = new System.Drawing.Font(KaFactory.CreateMonoFamily(), 8.5f);
        // These colours are fixed RGB values and never change, so StyleGrid, the accent buttons
        // and the cards always use the same palette.
        Primary = System.Drawing.Color.FromArgb(42, 108, 178);
        PrimaryLight = System.Drawing.Color.FromArgb(232, 241, 252);
        Success = System.Drawing.Color.FromArgb(38, 145, 100);
        Danger = System.Drawing.Color.FromArgb(190, 55, 50);
        Warning = System.Drawing.Color.FromArgb(196, 138, 30);
        TextMain = System.Drawing.Color.FromArgb(38, 46, 58);
        TextMuted = System.Drawing.Color.FromArgb(110, 120, 135);
        Border = System.Drawing.Color.FromArgb(220, 226, 234);
        Surface = System.Drawing.Color.FromArgb(247, 249, 252);
        // Changed is a soft yellow that stays readable under TextMain, so it can mark edited cells
        // without hiding their values.
        Changed = System.Drawing.Color.FromArgb(255, 241, 190);
    }
}
}
