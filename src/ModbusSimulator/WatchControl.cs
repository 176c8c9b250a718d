/*
 * Shows a reorderable list of watched addresses and keeps it in step with a grid. Row i of the
 * grid always shows _items[i]. Adding, editing, deleting, moving, importing and restoring items
 * each change the list, then rebuild every grid row from it. Every change except restore also
 * raises Status and ItemsChanged. Init supplies the shared PlcMemory and a string-mode query;
 * RefreshValues does nothing until a memory is set. Callers drive RefreshValues and
 * ClearHighlights to update values and fade the change colour. Writes encode text into memory
 * through MbValueCodec, then re-read the item so the cell shows the stored result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// 监视列表控件：地址列表用于批量监视 PLC 数据。
    /// 支持增删改查、CSV 导入导出、实时刷新与单行写值。
    /// </summary>
    internal sealed class WatchControl : UserControl
    {
        /// <summary>
        /// Memory injected by Init and read by every refresh and write; it stays null until Init
        /// runs, and RefreshValues returns early while it is.
        /// </summary>
        private PlcMemory _memory;
        /// <summary>
        /// Asked again on every refresh and write instead of being cached, so a mode change made
        /// elsewhere applies on the next call.
        /// </summary>
        private Func<bool> _stringPerRegister;
        /// <summary>
        /// List order is display order; GetItems hands out this same instance, and SetItems and
        /// ImportCsv replace it.
        /// </summary>
        private List<WatchItem> _items;

        /// <summary>状态改变时通知外部更新状态栏</summary>
        public event Action<string> Status;

        /// <summary>所有监视列表发生改变（增删改）时引发</summary>
        public event Action ItemsChanged;

        public WatchControl()
        {
            _items = new List<WatchItem>();
            InitializeComponent();
            // Double buffering on both the control and the grid reduces flicker when value cells
            // are repainted on each refresh.
            Ui.EnableDoubleBuffer(this, true);
            Ui.EnableDoubleBuffer(_grid, true);
            // Default delegate, so the mode query can always be called even if Init is never run
            // or is given null.
            _stringPerRegister = () => false;
            BindEvents();
        }

        /// <summary>初始化，需注入 PLC 内存与列模式</summary>
        public void Init(PlcMemory memory, Func<bool> stringPerRegister)
        {
            _memory = memory;
            // A null argument falls back to the always-false query, so later calls never hit a
            // null delegate.
            _stringPerRegister = stringPerRegister ?? (() => false);
        }

        /// <summary>当前列表项（供持久化）</summary>
        public List<WatchItem> GetItems()
        {
            // Returns the live list, not a copy; a caller that adds or removes items must call
            // SetItems so the grid rows line up again.
            return _items;
        }

        /// <summary>设置列表（从持久化恢复）</summary>
        public void SetItems(List<WatchItem> items)
        {
            // A null argument becomes an empty list; a non-null list is kept by reference, not
            // copied.
            _items = items ?? new List<WatchItem>();
            foreach (WatchItem w in _items)
            {
                // Reparse sets each item's Parsed or Error (DoWrite relies on this), so restored
                // items have a parsed address before they are shown or refreshed.
                w.Reparse();
            }
            RebuildGrid();
        }

        // ============================================================
        // 事件绑定
        // ============================================================

        private void BindEvents()
        {
            _btnAdd.Click += (a, b) => AddItem();
            _btnEdit.Click += (a, b) => EditItem();
            _btnDelete.Click += (a, b) => DeleteItem();
            _btnUp.Click += (a, b) => MoveItem(-1);
            _btnDown.Click += (a, b) => MoveItem(1);
            _btnRefresh.Click += (a, b) => RefreshValues();
            _btnImportCsv.Click += (a, b) => ImportCsv();
            _btnExportCsv.Click += (a, b) => ExportCsv();

            // The context-menu write sends the text of the row's value cell; the button below
            // sends the text box contents instead.
            _miWrite.Click += (a, b) => WriteSelected();
            _btnWriteValue.Click += (a, b) => WriteFromBox();
            _miCopy.Click += (a, b) => CopyAddress();
            _miDelete.Click += (a, b) => DeleteItem();

            _grid.CellDoubleClick += Grid_CellDoubleClick;
            _grid.CellFormatting += Grid_CellFormatting;
        }

        // ============================================================
        // 数据网格
        // ============================================================

        /// <summary>重建网格（与 _items 同步）</summary>
        private void RebuildGrid()
        {
            // Clearing and re-adding every row drops the current cell, so AddItem and MoveItem set
            // CurrentCell again after calling this.
            _grid.Rows.Clear();
            foreach (WatchItem w in _items)
            {
                int i = _grid.Rows.Add();
                FillRow(i, w);
            }
        }

        /// <summary>填充单行</summary>
        private void FillRow(int index, WatchItem w)
        {
            DataGridViewRow r = _grid.Rows[index];
            // The number column is 1-based: the item at list index 0 shows 1.
            r.Cells[_colNo.Index].Value = index + 1;
            r.Cells[_colName.Index].Value = w.Name;
            r.Cells[_colAddress.Index].Value = w.Address;
            r.Cells[_colType.Index].Value = MbDataTypes.Name(w.DataType);
            r.Cells[_colLength.Index].Value = w.StringLength;
            r.Cells[_colEnc.Index].Value = w.GetEncodingLabel();
            r.Cells[_colValue.Index].Value = w.Value;
            r.Cells[_colRemark.Index].Value = w.Remark;
            // The row keeps its item in Tag, but the rest of this class finds items by row index
            // instead.
            r.Tag = w;
        }

        // ============================================================
        // 实时刷新
        // ============================================================

        /// <summary>定时刷新所有项的数值</summary>
        public void RefreshValues()
        {
            if (_memory == null)
            {
                return;
            }
            // The mode is read once per pass, so every item in one refresh is decoded the same
            // way.
            bool mode = _stringPerRegister();
            for (int i = 0; i < _items.Count; i++)
            {
                // Stops if the list has more items than the grid has rows, for example after a
                // caller changed the list from GetItems without a rebuild.
                if (i >= _grid.Rows.Count)
                {
                    break;
                }
                WatchItem w = _items[i];
                DataGridViewCell vc = _grid.Rows[i].Cells[_colValue.Index];

                // Refresh re-reads the item from memory; its return value decides the highlight
                // below, while the cell text is updated either way.
                bool changed = w.Refresh(_memory, mode);
                if (string.IsNullOrEmpty(w.Error))
                {
                    vc.Value = w.Value;
                    vc.Style.ForeColor = Ui.Primary;
                }
                else
                {
                    vc.Value = "(错误)";
                    vc.Style.ForeColor = Ui.Danger;
                }

                // Only rows reported changed are highlighted here; ClearHighlights turns them
                // back to white once the highlight has expired.
                if (changed)
                {
                    vc.Style.BackColor = Ui.Changed;
                }
            }
        }

        /// <summary>清除过期高亮</summary>
        public void ClearHighlights()
        {
            for (int i = 0; i < _items.Count; i++)
            {
                if (i >= _grid.Rows.Count)
                {
                    break;
                }
                // Both conditions must hold: MinValue marks an item never seen changing. Example:
                // changed at 10:00:00.0 and checked at 10:00:02.5 gives 2.5 s > 2.0, so the cell
                // turns white.
                if ((DateTime.Now - _items[i].ChangedAt).TotalSeconds > 2.0 &&
                    _items[i].ChangedAt != DateTime.MinValue)
                {
                    DataGridViewCell vc = _grid.Rows[i].Cells[_colValue.Index];
                    vc.Style.BackColor = Color.White;
                }
            }
        }

        // ============================================================
        // 增删改查
        // ============================================================

        /// <summary>当前选中项，没有则 null</summary>
        private WatchItem SelectedItem()
        {
            // CurrentRow is null when the grid is empty or nothing is selected.
            if (_grid.CurrentRow == null || _grid.CurrentRow.Index < 0)
            {
                return null;
            }
            int i = _grid.CurrentRow.Index;
            // Guards against a row index with no matching list item.
            if (i >= _items.Count)
            {
                return null;
            }
            return _items[i];
        }

        /// <summary>添加</summary>
        private void AddItem()
        {
            // Create(null) opens the dialog for a new item, which is read back from dlg.Item after
            // OK.
            using (WatchItemDialog dlg = WatchItemDialog.Create(null))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                _items.Add(dlg.Item);
                RebuildGrid();
                // Selects the new last row so a following edit, write or move acts on it.
                _grid.CurrentCell = _grid.Rows[_items.Count - 1].Cells[_colName.Index];
                RaiseChanged("已添加：" + dlg.Item.Address);
            }
        }

        /// <summary>编辑选中项</summary>
        private void EditItem()
        {
            WatchItem w = SelectedItem();
            if (w == null)
            {
                return;
            }

            // After OK the list is not changed here, only rebuilt, so any edit must already have
            // been applied to w itself.
            using (WatchItemDialog dlg = WatchItemDialog.Create(w))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                RebuildGrid();
                RaiseChanged("已修改：" + w.Address);
            }
        }

        /// <summary>删除选中项</summary>
        private void DeleteItem()
        {
            WatchItem w = SelectedItem();
            if (w == null)
            {
                return;
            }
            // Cancelling or answering No leaves the list untouched and raises no events.
            if (MessageBox.Show(this, "删除：" + w.Name + " @ " + w.Address + "？",
                "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            _items.Remove(w);
            RebuildGrid();
            RaiseChanged("已删除");
        }

        /// <summary>调整顺序</summary>
        private void MoveItem(int delta)
        {
            // delta is -1 for up and +1 for down; the selected item swaps places with its
            // neighbour.
            if (_grid.CurrentRow == null)
            {
                return;
            }
            int i = _grid.CurrentRow.Index;
            int j = i + delta;
            // Moves past either end are ignored. Example: i = 0 with delta -1 gives j = -1, and
            // the last row with +1 gives j = Count; both return.
            if (j < 0 || j >= _items.Count)
            {
                return;
            }
            WatchItem t = _items[i];
            _items[i] = _items[j];
            _items[j] = t;
            RebuildGrid();
            // Selection follows the moved item to its new index j.
            _grid.CurrentCell = _grid.Rows[j].Cells[_colName.Index];
            RaiseChanged("已调整顺序");
        }

        /// <summary>复制地址到剪切板</summary>
        private void CopyAddress()
        {
            WatchItem w = SelectedItem();
            if (w == null)
            {
                return;
            }
            try
            {
                // Clipboard.SetText can throw, for example when the clipboard is busy or the text
                // is empty; the catch swallows that and no status is raised.
                Clipboard.SetText(w.Address);
                RaiseStatus("已复制：" + w.Address);
            }
            catch
            {
            }
        }

        // ============================================================
        // 写值
        // ============================================================

        /// <summary>把选中行写入当前格子内容</summary>
        private void WriteSelected()
        {
            WatchItem w = SelectedItem();
            if (w == null)
            {
                return;
            }
            if (_grid.CurrentRow == null)
            {
                return;
            }
            // Takes the text shown in the row's value cell, which refreshes fill with the current
            // value, and writes it back as typed.
            string text = Convert.ToString(_grid.CurrentRow.Cells[_colValue.Index].Value);
            if (string.IsNullOrWhiteSpace(text))
            {
                RaiseStatus("请输入要写入的数值");
                return;
            }
            DoWrite(w, text, _grid.CurrentRow.Index);
        }

        /// <summary>从下方写值条写入</summary>
        private void WriteFromBox()
        {
            WatchItem w = SelectedItem();
            if (w == null)
            {
                RaiseStatus("请先在表格中选中行");
                return;
            }
            // Leading and trailing spaces are trimmed before the empty check and before the write.
            string text = _txtWriteValue.Text.Trim();
            if (string.IsNullOrEmpty(text))
            {
                RaiseStatus("请输入要写入的数值");
                return;
            }

            if (_grid.CurrentRow == null)
            {
                return;
            }
            DoWrite(w, text, _grid.CurrentRow.Index);
        }

        /// <summary>执行写入</summary>
        private void DoWrite(WatchItem w, string text, int rowIndex)
        {
            try
            {
                // Reparse first so the write uses the current address text; a null Parsed means
                // the address did not parse, and its Error goes to the same warning box.
                w.Reparse();
                if (w.Parsed == null)
                {
                    throw new Exception(w.Error);
                }
                // The string mode is queried here and again for the re-read, matching what
                // RefreshValues uses.
                MbValueCodec.Write(_memory, w.Parsed, w.DataType, w.StringLength,
                    _stringPerRegister(), text, w.GetEncoding());
                // Re-reads right after writing so the cell shows the value as it was encoded into
                // memory, which can differ from the typed text; the changed flag is ignored here.
                w.Refresh(_memory, _stringPerRegister());
                _grid.Rows[rowIndex].Cells[_colValue.Index].Value = w.Value;
                // The written cell is highlighted whether or not the value actually changed.
                _grid.Rows[rowIndex].Cells[_colValue.Index].Style.BackColor = Ui.Changed;
                w.ChangedAt = DateTime.Now;
                RaiseStatus("已写入 " + w.Address + " = " + text);
            }
            catch (Exception ex)
            {
                // Any failure, from address parsing or from the codec, ends in this warning; the
                // grid and status bar are left as they were.
                MessageBox.Show(this, "写入失败：" + ex.Message, "pelneRia",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header double-clicks come with RowIndex -1 and are ignored; any data row opens the
            // editor for the current row.
            if (e.RowIndex < 0)
            {
                return;
            }
            EditItem();
        }

        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Formatting fires for every painted cell, including headers; the bounds check keeps
            // _items indexing in range.
            if (e.RowIndex < 0 || e.RowIndex >= _items.Count)
            {
                return;
            }
            WatchItem w = _items[e.RowIndex];
            // Only the address cell of an item whose Error is set is drawn red and bold; other
            // cells keep the column styles.
            if (e.ColumnIndex == _colAddress.Index && !string.IsNullOrEmpty(w.Error))
            {
                e.CellStyle.ForeColor = Ui.Danger;
                e.CellStyle.Font = Ui.Bold;
            }
        }

        // ============================================================
        // CSV 导入导出
        // ============================================================

        /// <summary>导出 CSV</summary>
        private void ExportCsv()
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "CSV(*.csv)|*.csv|所有文件|*.*";
                sfd.FileName = "监视列表.csv";
                if (sfd.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                StringBuilder sb = new StringBuilder();
                // The header has both the address and encoding column names, which ImportCsv uses
                // to skip the first line and to read the six-column layout.
                sb.AppendLine("名称,地址,类型,字符串长度,编码,备注");
                foreach (WatchItem w in _items)
                {
                    // The data type is written as its enum name, which ImportCsv reads back
                    // case-insensitively; the length uses invariant culture so it parses with
                    // int.TryParse.
                    sb.AppendLine(string.Join(",", new string[]
                    {
                        Csv(w.Name), Csv(w.Address), w.DataType.ToString(),
                        w.StringLength.ToString(CultureInfo.InvariantCulture),
                        w.GetEncodingLabel(), Csv(w.Remark)
                    }));
                }
                // Encoding.UTF8 writes a byte-order mark, and File.ReadAllLines with UTF-8 strips
                // it when the file is read back.
                try
                {
                    File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "导出失败：" + ex.Message, "错误",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                RaiseStatus("已导出 " + _items.Count.ToString() + " 项到 " + sfd.FileName);
            }
        }

        /// <summary>导入 CSV</summary>
        private void ImportCsv()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "CSV(*.csv)|*.csv|所有文件|*.*";
                if (ofd.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(ofd.FileName, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "导入失败：" + ex.Message, "错误",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                List<WatchItem> added = new List<WatchItem>();
                int start = 0;
                // An empty file gives an empty header, so nothing is skipped and no items are
                // found.
                string header = lines.Length > 0 ? lines[0] : "";
                bool hasEnc = header.Contains("编码");
                // The first line is skipped only if it contains the address column name; otherwise
                // it is parsed as data.
                if (header.Contains("地址"))
                {
                    start = 1;
                }
                for (int i = start; i < lines.Length; i++)
                {
                    string[] p = SplitCsv(lines[i]);
                    // A row needs at least name, address and type, and a non-blank address. Blank
                    // lines split into one empty field and are skipped here.
                    if (p.Length < 3 || string.IsNullOrWhiteSpace(p[1]))
                    { continue; }
                    WatchItem w = new WatchItem();
                    w.Name = p[0];
                    w.Address = p[1];
                    try
                    {
                        // Enum.Parse also accepts numeric strings; any value it rejects falls back
                        // to Word.
                        w.DataType = (MbDataType)Enum.Parse(typeof(MbDataType), p[2], true);
                    }
                    catch
                    {
                        w.DataType = MbDataType.Word;
                    }
                    int len;
                    if (p.Length > 3 && int.TryParse(p[3], out len))
                    {
                        w.StringLength = len;
                    }
                    // A missing, unparsable or non-positive length ends up as 16. Example: "0"
                    // parses, then 0 <= 0 sets 16.
                    if (w.StringLength <= 0)
                    {
                        w.StringLength = 16;
                    }
                    // 兼容旧格式：有编码列时 备注在第6列，否则在第5列
                    if (hasEnc)
                    {
                        if (p.Length > 4)
                        {
                            // Both the label "(全局)" and a blank cell map to an empty encoding
                            // name.
                            w.StringEncodingName = (p[4] == "(全局)" || string.IsNullOrWhiteSpace(p[4])) ? "" : p[4];
                        }
                        if (p.Length > 5)
                        {
                            w.Remark = p[5];
                        }
                    }
                    else if (p.Length > 4)
                    {
                        w.Remark = p[4];
                    }
                    added.Add(w);
                }
                if (added.Count == 0)
                {
                    MessageBox.Show(this, "未能从该文件识别出有效地址。\r\n格式示例：名称,地址,类型,长度,编码,备注",
                        "pelneRia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Import replaces the whole list instead of appending; SetItems then reparses
                // every item and rebuilds the grid.
                _items = added;
                SetItems(_items);
                RaiseChanged("已导入 " + added.Count.ToString() + " 个监视地址");
            }
        }

        /// <summary>
        /// Quotes a field that contains a comma, quote or newline, doubling inner quotes. Example:
        /// a"b,c becomes "a""b,c".
        /// </summary>
        private static string Csv(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            if (s.Contains(",") || s.Contains("\"") || s.Contains("\n"))
            {
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            }
            return s;
        }

        /// <summary>
        /// Reverses Csv for one line: a quote toggles quoted mode, a doubled quote inside quotes
        /// gives one quote, and commas split only outside quotes. Example: x,"a""b,c",y gives x,
        /// a"b,c and y. The last field is always added, so "a," gives two fields.
        /// </summary>
        private static string[] SplitCsv(string line)
        {
            List<string> parts = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = !quoted;
                    }
                }
                else if (c == ',' && !quoted)
                {
                    parts.Add(sb.ToString());
                    sb.Length = 0;
                }
                else
                {
                    sb.Append(c);
                }
            }
            parts.Add(sb.ToString());
            return parts.ToArray();
        }

        // ============================================================
        // 事件通知
        // ============================================================

        private void RaiseStatus(string text)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null call.
            Action<string> a = Status;
            if (a != null)
            {
                a(text);
            }
        }

        /// <summary>
        /// Status is raised before ItemsChanged, so a handler that saves on change runs after the
        /// status text is set.
        /// </summary>
        private void RaiseChanged(string text)
        {
            RaiseStatus(text);
            RaiseItemsChanged();
        }

        private void RaiseItemsChanged()
        {
            Action a = ItemsChanged;
            if (a != null)
            {
                a();
            }
        }

        // ============================================================
        // 界面
        // ============================================================

        private System.ComponentModel.IContainer components;
        private ContextMenuStrip _menu;
        private Panel _bar;
        private Button _btnAdd;
        private Button _btnEdit;
        private Button _btnDelete;
        private Button _btnUp;
        private Button _btnDown;
        private Panel _sep1;
        private Button _btnRefresh;
        private Panel _sep2;
        private Button _btnImportCsv;
        private Button _btnExportCsv;
        private Label _lblHint;

        private DataGridView _grid;
        private DataGridViewTextBoxColumn _colNo;
        private DataGridViewTextBoxColumn _colName;
        private DataGridViewTextBoxColumn _colAddress;
        private DataGridViewTextBoxColumn _colType;
        private DataGridViewTextBoxColumn _colLength;
        private DataGridViewTextBoxColumn _colValue;
        private DataGridViewTextBoxColumn _colRemark;

        /// <summary>编码列</summary>
        private DataGridViewTextBoxColumn _colEnc;

        private ToolStripMenuItem _miWrite;
        private ToolStripMenuItem _miCopy;
        private ToolStripSeparator _miSep;
        private ToolStripMenuItem _miDelete;

        private Panel _writeBar;
        private Label _lblWrite;
        private TextBox _txtWriteValue;
        private Button _btnWriteValue;

        protected override void Dispose(bool disposing)
        {
            // components owns the context menu, so disposing it here frees the menu with the
            // control.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid is added before both bars, so it is docked last and its Fill takes the space
        /// between the top toolbar and the bottom write bar.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._menu = new ContextMenuStrip(this.components);
            this._miWrite = new ToolStripMenuItem();
            this._miCopy = new ToolStripMenuItem();
            this._miSep = new ToolStripSeparator();
            this._miDelete = new ToolStripMenuItem();
            this._bar = new Panel();
            this._btnAdd = new Button();
            this._btnEdit = new Button();
            this._btnDelete = new Button();
            this._btnUp = new Button();
            this._btnDown = new Button();
            this._sep1 = new Panel();
            this._btnRefresh = new Button();
            this._sep2 = new Panel();
            this._btnImportCsv = new Button();
            this._btnExportCsv = new Button();
            this._lblHint = new Label();
            this._grid = new DataGridView();
            this._colNo = new DataGridViewTextBoxColumn();
            this._colName = new DataGridViewTextBoxColumn();
            this._colAddress = new DataGridViewTextBoxColumn();
            this._colType = new DataGridViewTextBoxColumn();
            this._colLength = new DataGridViewTextBoxColumn();
            this._colEnc = new DataGridViewTextBoxColumn();
            this._colValue = new DataGridViewTextBoxColumn();
            this._colRemark = new DataGridViewTextBoxColumn();
            this._writeBar = new Panel();
            this._lblWrite = new Label();
            this._txtWriteValue = new TextBox();
            this._btnWriteValue = new Button();
            this._menu.SuspendLayout();
            this._bar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            this._writeBar.SuspendLayout();
            this.SuspendLayout();

            // _menu
            this._menu.Items.AddRange(new ToolStripItem[] { this._miWrite, this._miCopy, this._miSep, this._miDelete });
            this._menu.Name = "_menu";
            this._menu.Size = new System.Drawing.Size(137, 76);

            // _miWrite
            this._miWrite.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._miWrite.Name = "_miWrite";
            this._miWrite.Size = new System.Drawing.Size(136, 22);
            this._miWrite.Text = "写入当前值";

            // _miCopy
            this._miCopy.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._miCopy.Name = "_miCopy";
            this._miCopy.Size = new System.Drawing.Size(136, 22);
            this._miCopy.Text = "复制地址";

            // _miSep
            this._miSep.Name = "_miSep";
            this._miSep.Size = new System.Drawing.Size(133, 6);

            // _miDelete
            this._miDelete.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._miDelete.Name = "_miDelete";
            this._miDelete.Size = new System.Drawing.Size(136, 22);
            this._miDelete.Text = "删除";

            // _bar
            this._bar.AutoScroll = true;
            this._bar.BackColor = System.Drawing.Color.FromArgb(247, 249, 252);
            this._bar.Controls.Add(this._btnAdd);
            this._bar.Controls.Add(this._btnEdit);
            this._bar.Controls.Add(this._btnDelete);
            this._bar.Controls.Add(this._btnUp);
            this._bar.Controls.Add(this._btnDown);
            this._bar.Controls.Add(this._sep1);
            this._bar.Controls.Add(this._btnRefresh);
            this._bar.Controls.Add(this._sep2);
            this._bar.Controls.Add(this._btnImportCsv);
            this._bar.Controls.Add(this._btnExportCsv);
            this._bar.Controls.Add(this._lblHint);
            this._bar.Dock = System.Windows.Forms.DockStyle.Top;
            this._bar.Location = new System.Drawing.Point(0, 0);
            this._bar.Name = "_bar";
            this._bar.Padding = new System.Windows.Forms.Padding(6, 2, 6, 2);
            this._bar.Size = new System.Drawing.Size(1237, 38);
            this._bar.TabIndex = 3;

            // _btnAdd
            this._btnAdd.BackColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._btnAdd.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnAdd.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._btnAdd.FlatAppearance.BorderSize = 1;
            this._btnAdd.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnAdd.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold);
            this._btnAdd.ForeColor = System.Drawing.Color.White;
            this._btnAdd.Location = new System.Drawing.Point(8, 6);
            this._btnAdd.Margin = new System.Windows.Forms.Padding(2, 4, 4, 2);
            this._btnAdd.Name = "_btnAdd";
            this._btnAdd.Size = new System.Drawing.Size(84, 27);
            this._btnAdd.TabIndex = 0;
            this._btnAdd.Text = "＋ 添加地址";
            this._btnAdd.UseVisualStyleBackColor = false;

            // _btnEdit
            this._btnEdit.BackColor = System.Drawing.Color.White;
            this._btnEdit.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnEdit.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._btnEdit.FlatAppearance.BorderSize = 1;
            this._btnEdit.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnEdit.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._btnEdit.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._btnEdit.Location = new System.Drawing.Point(98, 6);
            this._btnEdit.Margin = new System.Windows.Forms.Padding(2, 4, 4, 2);
            this._btnEdit.Name = "_btnEdit";
            this._btnEdit.Size = new System.Drawing.Size(56, 27);
            this._btnEdit.TabIndex = 1;
            this._btnEdit.Text = "编辑";
            this._btnEdit.UseVisualStyleBackColor = false;

            // _btnDelete
            this._btnDelete.BackColor = System.Drawing.Color.White;
            this._btnDelete.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnDelete.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._btnDelete.FlatAppearance.BorderSize = 1;
            this._btnDelete.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnDelete.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._btnDelete.ForeColor = System.Drawing.Color.FromArgb(190, 55, 50);
            this._btnDelete.Location = new System.Drawing.Point(160, 6);
            this._btnDelete.Margin = new System.Windows.Forms.Padding(2, 4, 4, 2);
            this._btnDelete.Name = "_btnDelete";
            this._btnDelete.Size = new System.Drawing.Size(56, 27);
            this._btnDelete.TabIndex = 2;
            this._btnDelete.Text = "删除";
            this._btnDelete.UseVisualStyleBackColor = false;

            // _btnUp
            this._btnUp.BackColor = System.Drawing.Color.White;
            this._btnUp.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnUp.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._btnUp.FlatAppearance.BorderSize = 1;
            this._btnUp.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnUp.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._btnUp.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._btnUp.Location = new System.Drawing.Point(222, 6);
            this._btnUp.Margin = new System.Windows.Forms.Padding(2, 4, 4, 2);
            this._btnUp.Name = "_btnUp";
            this._btnUp.Size = new System.Drawing.Size(52, 27);
            this._btnUp.TabIndex = 3;
            this._btnUp.Text = "上移";
            this._btnUp.UseVisualStyleBackColor = false;

            // _btnDown
            this._btnDown.BackColor = System.Drawing.Color.White;
            this._btnDown.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnDown.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._btnDown.FlatAppearance.BorderSize = 1;
            this._btnDown.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnDown.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._btnDown.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._btnDown.Location = new System.Drawing.Point(280, 6);
            this._btnDown.Margin = new System.Windows.Forms.Padding(2, 4, 4, 2);
            this._btnDown.Name = "_btnDown";
            this._btnDown.Size = new System.Drawing.Size(52, 27);
            this._btnDown.TabIndex = 4;
            this._btnDown.Text = "下移";
            this._btnDown.UseVisualStyleBackColor = false;

            // _sep1
            this._sep1.BackColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._sep1.Location = new System.Drawing.Point(342, 9);
            this._sep1.Margin = new System.Windows.Forms.Padding(6, 7, 6, 2);
            this._sep1.Name = "_sep1";
            this._sep1.Size = new System.Drawing.Size(1, 22);
            this._sep1.TabIndex = 5;

            // _btnRefresh
            this._btnRefresh.BackColor = System.Drawing.Color.White;
            this._btnRefresh.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnRefresh.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._btnRefresh.FlatAppearance.BorderSize = 1;
            this._btnRefresh.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnRefresh.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._btnRefresh.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._btnRefresh.Location = new System.Drawing.Point(351, 6);
            this._btnRefresh.Margin = new System.Windows.Forms.Padding(2, 4, 4, 2);
            this._btnRefresh.Name = "_btnRefresh";
            this._btnRefresh.Size = new System.Drawing.Size(56, 27);
            this._btnRefresh.TabIndex = 6;
            this._btnRefresh.Text = "刷新";
            this._btnRefresh.UseVisualStyleBackColor = false;

            // _sep2
            this._sep2.BackColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._sep2.Location = new System.Drawing.Point(417, 9);
            this._sep2.Margin = new System.Windows.Forms.Padding(6, 7, 6, 2);
            this._sep2.Name = "_sep2";
            this._sep2.Size = new System.Drawing.Size(1, 22);
            this._sep2.TabIndex = 7;

            // _btnImportCsv
            this._btnImportCsv.BackColor = System.Drawing.Color.White;
            this._btnImportCsv.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnImportCsv.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._btnImportCsv.FlatAppearance.BorderSize = 1;
            this._btnImportCsv.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnImportCsv.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._btnImportCsv.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._btnImportCsv.Location = new System.Drawing.Point(426, 6);
            this._btnImportCsv.Margin = new System.Windows.Forms.Padding(2, 4, 4, 2);
            this._btnImportCsv.Name = "_btnImportCsv";
            this._btnImportCsv.Size = new System.Drawing.Size(78, 27);
            this._btnImportCsv.TabIndex = 8;
            this._btnImportCsv.Text = "导入 CSV";
            this._btnImportCsv.UseVisualStyleBackColor = false;

            // _btnExportCsv
            this._btnExportCsv.BackColor = System.Drawing.Color.White;
            this._btnExportCsv.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnExportCsv.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._btnExportCsv.FlatAppearance.BorderSize = 1;
            this._btnExportCsv.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnExportCsv.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._btnExportCsv.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._btnExportCsv.Location = new System.Drawing.Point(510, 6);
            this._btnExportCsv.Margin = new System.Windows.Forms.Padding(2, 4, 4, 2);
            this._btnExportCsv.Name = "_btnExportCsv";
            this._btnExportCsv.Size = new System.Drawing.Size(78, 27);
            this._btnExportCsv.TabIndex = 9;
            this._btnExportCsv.Text = "导出 CSV";
            this._btnExportCsv.UseVisualStyleBackColor = false;

            // _lblHint
            this._lblHint.AutoSize = true;
            this._lblHint.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblHint.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._lblHint.Location = new System.Drawing.Point(596, 11);
            this._lblHint.Margin = new System.Windows.Forms.Padding(4, 6, 2, 2);
            this._lblHint.Name = "_lblHint";
            this._lblHint.Size = new System.Drawing.Size(381, 17);
            this._lblHint.TabIndex = 10;
            this._lblHint.Text = "添加需要监视的 PLC 地址，界面会每 500ms 自动刷新数值";
            this._lblHint.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // _grid
            this._grid.AllowUserToAddRows = false;
            this._grid.AllowUserToDeleteRows = false;
            this._grid.AllowUserToResizeRows = false;
            this._grid.AlternatingRowsDefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(251, 252, 254);
            this._grid.BackgroundColor = System.Drawing.Color.White;
            this._grid.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this._grid.ColumnHeadersDefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this._grid.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(240, 244, 249);
            this._grid.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._grid.ColumnHeadersDefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(110, 120, 135);
            this._grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(240, 244, 249);
            this._grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = System.Drawing.Color.FromArgb(110, 120, 135);
            this._grid.ColumnHeadersDefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this._grid.ColumnHeadersHeight = 26;
            this._grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this._grid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[]
            {
                this._colNo, this._colName, this._colAddress, this._colType, this._colLength,
                this._colEnc, this._colValue, this._colRemark
            });
            this._grid.ContextMenuStrip = this._menu;
            this._grid.DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            this._grid.DefaultCellStyle.BackColor = System.Drawing.SystemColors.Window;
            this._grid.DefaultCellStyle.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._grid.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._grid.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(198, 224, 255);
            this._grid.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._grid.DefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
            this._grid.EnableHeadersVisualStyles = false;
            this._grid.GridColor = System.Drawing.Color.FromArgb(232, 236, 242);
            this._grid.Location = new System.Drawing.Point(0, 38);
            this._grid.MultiSelect = false;
            this._grid.Name = "_grid";
            this._grid.RowHeadersVisible = false;
            this._grid.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this._grid.RowTemplate.Height = 23;
            this._grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this._grid.Size = new System.Drawing.Size(1237, 760);
            this._grid.TabIndex = 1;

            // 列：No
            this._colNo.DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this._colNo.HeaderText = "No.";
            this._colNo.MinimumWidth = 46;
            this._colNo.Name = "_colNo";
            this._colNo.ReadOnly = true;
            this._colNo.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this._colNo.Width = 46;

            // 列：名称
            this._colName.HeaderText = "名称";
            this._colName.Name = "_colName";
            this._colName.ReadOnly = true;
            this._colName.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this._colName.Width = 120;

            // 列：地址
            this._colAddress.DefaultCellStyle.Font = new System.Drawing.Font("Consolas", 9F);
            this._colAddress.HeaderText = "地址";
            this._colAddress.Name = "_colAddress";
            this._colAddress.ReadOnly = true;
            this._colAddress.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this._colAddress.Width = 140;

            // 列：类型
            this._colType.HeaderText = "类型";
            this._colType.Name = "_colType";
            this._colType.ReadOnly = true;
            this._colType.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this._colType.Width = 120;

            // 列：长度
            this._colLength.DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this._colLength.HeaderText = "长度";
            this._colLength.Name = "_colLength";
            this._colLength.ReadOnly = true;
            this._colLength.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this._colLength.Width = 55;

            // 列：编码
            this._colEnc.DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this._colEnc.HeaderText = "编码";
            this._colEnc.Name = "_colEnc";
            this._colEnc.ReadOnly = true;
            this._colEnc.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this._colEnc.Width = 70;

            // 列：数值
            this._colValue.DefaultCellStyle.Font = new System.Drawing.Font("Consolas", 9F);
            this._colValue.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._colValue.HeaderText = "当前数值";
            this._colValue.Name = "_colValue";
            this._colValue.ReadOnly = true;
            this._colValue.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this._colValue.Width = 130;

            // 列：备注（填满剩余宽度）
            this._colRemark.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this._colRemark.FillWeight = 1F;
            this._colRemark.HeaderText = "备注";
            this._colRemark.MinimumWidth = 120;
            this._colRemark.Name = "_colRemark";
            this._colRemark.ReadOnly = true;
            this._colRemark.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;

            // _writeBar
            this._writeBar.AutoScroll = true;
            this._writeBar.BackColor = System.Drawing.Color.FromArgb(247, 249, 252);
            this._writeBar.Controls.Add(this._lblWrite);
            this._writeBar.Controls.Add(this._txtWriteValue);
            this._writeBar.Controls.Add(this._btnWriteValue);
            this._writeBar.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._writeBar.Location = new System.Drawing.Point(0, 798);
            this._writeBar.Name = "_writeBar";
            this._writeBar.Padding = new System.Windows.Forms.Padding(8, 4, 6, 4);
            this._writeBar.Size = new System.Drawing.Size(1237, 34);
            this._writeBar.TabIndex = 2;

            // _lblWrite
            this._lblWrite.AutoSize = true;
            this._lblWrite.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblWrite.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._lblWrite.Location = new System.Drawing.Point(10, 9);
            this._lblWrite.Margin = new System.Windows.Forms.Padding(2, 4, 4, 2);
            this._lblWrite.Name = "_lblWrite";
            this._lblWrite.Size = new System.Drawing.Size(56, 17);
            this._lblWrite.TabIndex = 0;
            this._lblWrite.Text = "写入值：";
            this._lblWrite.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // _txtWriteValue
            this._txtWriteValue.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._txtWriteValue.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._txtWriteValue.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._txtWriteValue.Location = new System.Drawing.Point(72, 6);
            this._txtWriteValue.Margin = new System.Windows.Forms.Padding(2, 2, 4, 2);
            this._txtWriteValue.Name = "_txtWriteValue";
            this._txtWriteValue.Size = new System.Drawing.Size(170, 23);
            this._txtWriteValue.TabIndex = 1;

            // _btnWriteValue
            this._btnWriteValue.BackColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._btnWriteValue.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnWriteValue.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._btnWriteValue.FlatAppearance.BorderSize = 1;
            this._btnWriteValue.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnWriteValue.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._btnWriteValue.ForeColor = System.Drawing.Color.White;
            this._btnWriteValue.Location = new System.Drawing.Point(248, 4);
            this._btnWriteValue.Margin = new System.Windows.Forms.Padding(2, 2, 4, 2);
            this._btnWriteValue.Name = "_btnWriteValue";
            this._btnWriteValue.Size = new System.Drawing.Size(104, 27);
            this._btnWriteValue.TabIndex = 2;
            this._btnWriteValue.Text = "写入 >>";
            this._btnWriteValue.UseVisualStyleBackColor = false;

            // WatchControl
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this._grid);
            this.Controls.Add(this._writeBar);
            this.Controls.Add(this._bar);
            this.Name = "WatchControl";
            this.Size = new System.Drawing.Size(1237, 832);

            this._menu.ResumeLayout(false);
            this._bar.ResumeLayout(false);
            this._bar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            this._writeBar.ResumeLayout(false);
            this._writeBar.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
