/*
 * Edits a PlcMemory image through a grid with ten value columns per row. In the coil area each
 * cell shows two coils stored one byte each; in other areas each cell shows one 16-bit register
 * built from two bytes, high byte first. Init stores the memory and calls ApplyArea, which picks
 * the area, rounds the row count and rebuilds the rows. RefreshData then reads one snapshot of the
 * visible bytes and turns a cell's text red where it differs from the previous snapshot. Cell
 * edits, QuickWrite, FillBlock and ImportBinary write through PlcMemory and then refresh, and
 * messages go out through the Status event. A list of RegisterTypeEntry items, possibly the same
 * list object the parent holds, tags registers with formats set from the right-click menu: cell
 * painting shades the cells they cover, and a click on a plain STRING entry decodes its text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator {
    /// <summary>
    /// Modbus 内存映像编辑控件。
    /// 逻辑以 0x 线圈(位值) 与 4x 保持寄存器(16 位值) 两大区域为核心；
    /// 0x 线圈区永远是 1 字节一个线圈，寄存器区每个寄存器占 2 字节。
    /// </summary>
    internal sealed class HexEditorControl : UserControl {
        /// <summary>
        /// Every read and write goes through this memory. It stays null until Init, and RefreshData
        /// returns early while it is null.
        /// </summary>
        private PlcMemory _memory;

        /// <summary>
        /// Starts as MbArea.DB, but Init runs ApplyArea, which always replaces it with CO, DI or IR
        /// according to the area combo box.
        /// </summary>
        private byte _area = MbArea.DB;
        /// <summary>
        /// Passed to every memory call, and shown in labels only when the area is DB.
        /// </summary>
        private int _dbNumber;
        /// <summary>
        /// First unit of the view, counted in coils for the coil area and in registers otherwise.
        /// ByteOffsetOfView turns it into a byte offset.
        /// </summary>
        private int _offset;
        /// <summary>
        /// Number of visible rows. ApplyAreaView rounds it up to a multiple of ten, with a minimum
        /// of ten.
        /// </summary>
        private int _rowCount = 16;

        // 用于高亮本轮发生改变的位/字节
        private byte[] _lastSnapshot;
        private byte _lastSnapshotArea;
        private int _lastSnapshotByteOffset = -1;

        /// <summary>
        /// Shade for a cell with at least one coil on. It is also used for formatted register cells
        /// and for the edit box.
        /// </summary>
        private static readonly Color CoilOnColor = Color.FromArgb(232, 245, 233);
        private static readonly Color CoilOffColor = Color.White;

        /// <summary>
        /// Used when QuickWrite splits a 32-bit value across two registers, and copied into each
        /// new RegisterTypeEntry. The grid itself always combines bytes high first.
        /// </summary>
        private MbWordOrder _wordOrder = MbWordOrder.BigEndian;

        /// <summary>
        /// 当前「数据格式」解析用的字节序（大端/小端）。
        /// 由父窗体注入以保证解析与新建通道一致；控件自身提供合理默认值。
        /// </summary>
        public MbWordOrder WordOrder {
            get { return _wordOrder; }
            set { _wordOrder = value; }
        }

        // 当前选中的寄存器（相对当前偏移）；由单元格点击维护
        private int _selectedRegister = 0;

        /// <summary>
        /// 寄存器「数据格式」列表：每条指定一个寄存器起的解析方式。
        /// 右键菜单作用于当前选中的寄存器（_selectedRegister）。
        /// </summary>
        private List<RegisterTypeEntry> _registerTypes;
        /// <summary>
        /// Counter that gives each new entry an increasing Seq. ClearAllRegisterTypes resets it to
        /// zero.
        /// </summary>
        private int _nextOrder;
        private int _menuTargetRegister;   // 右键菜单弹出时的目标寄存器
        private ContextMenuStrip _gridMenu;
        /// <summary>
        /// Disabled first menu item. UpdateGridMenuState rewrites its text each time the menu
        /// opens.
        /// </summary>
        private ToolStripMenuItem _menuBitHint;

        /// <summary>
        /// 由父窗口注入的「寄存器类型」列表（与 CommPage 同一份列表，被两处共用）。
        /// 直接引用传入的列表，因此此处增删 entry 会经由 GetRegisterTypes() 双向同步。
        /// 若不调用本方法，控件仍会使用一份可修改的列表。
        /// </summary>
        public void InitRegisterTypes(List<RegisterTypeEntry> types) {
            // Null is replaced by a fresh list, so _registerTypes never becomes null here. A
            // non-null list is kept by reference, so both owners see each other's changes.
            _registerTypes = types ?? new List<RegisterTypeEntry>();
        }

        /// <summary>
        /// Returns the same list object, so callers see later edits made from the menu.
        /// </summary>
        public List<RegisterTypeEntry> GetRegisterTypes() {
            return _registerTypes;
        }

        /// <summary>
        /// Receives status and error text. It is raised only through RaiseStatus.
        /// </summary>
        public event Action<string> Status;

        public HexEditorControl() {
            // Designer setup runs before BindEvents, so the combo and spinner values it assigns do
            // not fire ApplyArea or RefreshData before Init supplies memory.
            InitializeComponent();
            BindEvents();
        }

        public void Init(PlcMemory memory) {
            // Call InitRegisterTypes before this when the list must be shared. This method creates
            // a private list only when none was injected.
            _memory = memory;
            // 若父窗口尚未注入列表，使用一份可修改的列表（绝不为 null）
            if (_registerTypes == null) _registerTypes = new List<RegisterTypeEntry>();
            ApplyArea();
        }

        public byte Area => _area;

        /// <summary>
        /// Changing the number does not redraw the grid; it takes effect on the next read or write.
        /// </summary>
        public int DbNumber {
            get { return _dbNumber; } set { _dbNumber = value; }
        }

        public int Offset {
            get { return _offset; }
            set {
                // Negative values are clamped to zero. Values above the spinner's Maximum of 65535
                // make NumericUpDown throw. Assigning the spinner raises its ValueChanged when the
                // value changes, and that handler refreshes too, so memory may be read twice.
                _offset = Math.Max(0, value);
                _numOffset.Value = _offset;
                RefreshData();
            }
        }

        public bool AutoRefresh {
            get { return _chkAuto.Checked; }
            set { _chkAuto.Checked = value; }
        }

        private bool IsBitView => true;   // 历史命名：实际表示「16 位数据格式」

        private void BindEvents() {
            _cboArea.SelectedIndexChanged += (s, e) => ApplyArea();
            // Spinner edits update the offset and reread the data without rebuilding rows.
            // RefreshData rewrites the address labels.
            _numOffset.ValueChanged += (s, e) => { _offset = Convert.ToInt32(_numOffset.Value); RefreshData(); };
            // ApplyAreaView writes the rounded count back into this spinner, which fires this
            // handler once more. The second pass computes the same count, so it stops there:
            // typing 16 gives 20, and 20 stays 20.
            _numRows.ValueChanged += (s, e) => { _rowCount = Convert.ToInt32(_numRows.Value); ApplyAreaView(); };
            _grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; } };
            _btnRefresh.Click += (s, e) => RefreshData();
            _btnFill.Click += (s, e) => FillBlock();
            _btnImport.Click += (s, e) => ImportBinary();
            _btnExport.Click += (s, e) => ExportBinary();
            _btnQuickWrite.Click += (s, e) => QuickWrite();
            _cboWordOrder.SelectedIndexChanged += (s, e) => ApplyWordOrder();
            _grid.CellEndEdit += Grid_CellEndEdit;
            _grid.CellClick += Grid_CellClick;
            _grid.CellMouseDown += Grid_CellMouseDown;   // 行头点击定位
            _grid.EditingControlShowing += Grid_EditingControlShowing; // 可编辑单元格也接收右键菜单
            _grid.CellPainting += Grid_CellPainting;     // 将「数据格式」文字绘到寄存器单元格中

            // The context menu is built once here. It is never attached to the grid and is shown
            // only from EditControl_MouseDown.
            BuildGridMenu();
        }

        /// <summary>
        /// Rows start with an address label and empty value cells, and RefreshData fills in the
        /// values. Labels step by UnitsPerRow, so in the coil area with offset 0 they read 0x(0),
        /// 0x(20), 0x(40).
        /// </summary>
        private void BuildRows() {
            // 列：地址, 0..9（每格 2 个线圈或 1 个寄存器）
            _grid.Rows.Clear();
            for (int r = 0; r < _rowCount; r++) {
                int rowOff = _offset + r * UnitsPerRow();
                var cells = new object[11];
                cells[0] = AreaLabel() + "(" + rowOff + ")";
                for (int c = 0; c < 10; c++) {
                    cells[1 + c] = string.Empty;
                }
                _grid.Rows.Add(cells);
            }
        }

        /// <summary>
        /// A coil cell holds two coils and a register cell holds one register, so ten cells cover
        /// 20 coils or 10 registers per row.
        /// </summary>
        private int UnitsPerRow() {
            return _area == MbArea.CO ? 20 : 10;
        }

        /// <summary>
        /// 右键菜单作用于当前选中的目标寄存器：
        /// 为该寄存器设置数据解析方式（整字 / STRING）；
        /// 另有「复位」与「重置列表」。
        /// </summary>
        private void BuildGridMenu() {
            _gridMenu = new ContextMenuStrip();
            // The target is fixed when the menu opens, so a type chosen from the menu applies to
            // that register even if the selection moves before the click.
            _gridMenu.Opening += (s, e) => { _menuTargetRegister = _selectedRegister; UpdateGridMenuState(); };

            _menuBitHint = new ToolStripMenuItem("提示：当前选中寄存器") {
                Enabled = false,
            };
            _gridMenu.Items.Add(_menuBitHint);
            _gridMenu.Items.Add(new ToolStripSeparator());

            // 单槽位类型（固定字节宽度）
            AddTypeMenu("整字 (INT ±32768) (2 字节)", MbDataType.Int, 2);
            AddTypeMenu("整字 (UINT 0–65535) (2 字节)", MbDataType.UnsignedInt, 2);
            AddTypeMenu("整字 (DINT ±2147483648) (4 字节)", MbDataType.DInt, 4);
            AddTypeMenu("整字 (UDINT 0–4294967295) (4 字节)", MbDataType.UnsignedDInt, 4);

            // STRING（字节数由 entry.Length 决定，默认 2）
            AddTypeMenu("STRING（自动前缀长度字节）", MbDataType.String, 2);
            AddTypeMenu("STRING 2", MbDataType.String2B, 2);
            AddTypeMenu("STRING 4", MbDataType.String4B, 4);
            AddTypeMenu("STRING 6", MbDataType.String6B, 6);
            AddTypeMenu("STRING 8", MbDataType.String8B, 8);
            AddTypeMenu("STRING 10", MbDataType.String10B, 10);
            AddTypeMenu("STRING 12", MbDataType.String12B, 12);

            _gridMenu.Items.Add(new ToolStripSeparator());

            // 运维项
            var reset = new ToolStripMenuItem("复位该寄存器（不解析）");
            reset.Click += (s, e) => ResetRegisterType();
            _gridMenu.Items.Add(reset);

            var resetAll = new ToolStripMenuItem("重置全部寄存器解析方式（不解析）");
            resetAll.Click += (s, e) => ClearAllRegisterTypes();
            _gridMenu.Items.Add(resetAll);
        }

        /// <summary>添加一个「设置该寄存器数据格式」子菜单项（固定类型/长度）。</summary>
        private void AddTypeMenu(string text, MbDataType type, int length) {
            // Each item captures its own type and length, but reads _menuTargetRegister only when
            // it is clicked.
            var m = new ToolStripMenuItem(text);
            m.Click += (s, e) => SetRegisterType(_menuTargetRegister, type, length);
            _gridMenu.Items.Add(m);
        }

        private void Grid_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e) {
            // ---- 左键点/框选寄存器行头：高亮选中 ----
            if (e.Button == MouseButtons.Left && e.ColumnIndex == _colAddr.Index && e.RowIndex >= 0) {
                // A click on the row header selects the row's first register, counted from the
                // view offset: row 3 gives 30.
                _selectedRegister = e.RowIndex * 10;
                // 保持框选多行，不重置 CurrentCell；仅在单行选中时同步焦点（避免破坏拖拽框选）
                if (_grid.SelectedRows.Count <= 1) {
                    // Any exception from moving the current cell is swallowed, so the selection
                    // still updates.
                    try { _grid.CurrentCell = _grid[0, e.RowIndex]; } catch { }
                }
                // First unit of the row in area units. Its value is copied into the fill box as a
                // starting pattern.
                int first = _offset + e.RowIndex * UnitsPerRow();
                _txtFill.Text = _memory.ReadWord(_area, _dbNumber, first).ToString();
                _grid.Invalidate(); // 重绘以突出高亮
            }
        }

        /// <summary>
        /// 单元格进入编辑模式后 Grid_CellMouseDown 不会收到 MouseDown（事件
        /// 发生在编辑控件上），因此给编辑控件单独挂接鼠标处理，保证在编辑状态下
        /// 右键也能弹出格式菜单。
        /// </summary>
        private void Grid_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e) {
            // The edit box is drawn in the shaded color with normal text color, and keeps those
            // colors when selected.
            e.CellStyle.BackColor = CoilOnColor;
            e.CellStyle.SelectionBackColor = CoilOnColor;
            e.CellStyle.SelectionForeColor = SystemColors.ControlText;
            e.CellStyle.ForeColor = SystemColors.ControlText;
            // DataGridView reuses its editing control from cell to cell, so the handler is removed
            // before it is added, which keeps exactly one subscription.
            e.Control.MouseDown -= EditControl_MouseDown;
            e.Control.MouseDown += EditControl_MouseDown;
        }

        private void EditControl_MouseDown(object sender, MouseEventArgs e) {
            if (e.Button != MouseButtons.Right) return;
            if (_grid.CurrentCell == null) return;
            int colIdx = _grid.CurrentCell.ColumnIndex;
            int row = _grid.CurrentCell.RowIndex;
            if (_area == MbArea.CO || colIdx < _col0.Index || colIdx > _col9.Index) return; // 仅寄存器数据列弹菜单
            // Cell index counted from the view offset: row 2, column 4 gives register 24.
            _selectedRegister = row * 10 + (colIdx - _col0.Index);
            try { _grid.CurrentCell = _grid[0, row]; } catch { }
            _txtFill.Text = _memory.ReadWord(_area, _dbNumber, _offset + _selectedRegister).ToString();
            // ContextMenuStrip.Show(Control, Point) 不接受 Control.MousePosition(屏幕
            // 坐标)，会把它当客户端坐标；这里必须把屏幕坐标转成停靠整个窗
            // 口的 _grid 的客户端坐标，菜单才能出现在鼠标指针处。
            Point screenPt = Control.MousePosition;      // 屏幕坐标
            Point clientPt = _grid.PointToClient(screenPt); // 转为 _grid 客户端坐标
            var bounds = _grid.DisplayRectangle;         // _grid 客户端区域
            // 仅在选中「一个」单元格时才弹出格式菜单
            if (_grid.SelectedCells.Count == 1 && bounds.Contains(clientPt)) _gridMenu.Show(_grid, clientPt);
            _grid.Focus();
        }

        /// <summary>弹出菜单前，根据当前选中单元格刷新 提示 标签。</summary>
        private void UpdateGridMenuState() {
            // Returns if the menu has not been built yet.
            if (_menuBitHint == null) return;
            int reg = _selectedRegister;
            // The absolute register is the view offset plus the relative selection. EffectiveAt
            // also finds entries that only pass through this register.
            RegisterTypeEntry eff = EffectiveAt(_offset + reg);
            string desc;
            if (eff == null) {
                desc = "寄存器" + reg + "（" + AreaLabel() + "(" + (_offset + reg) + ")）— 未设数据格式";
            } else {
                // Maps each known type to a label. Any other type falls back to its enum name.
                string t = eff.Type == MbDataType.String ? "STRING"
                         : eff.Type == MbDataType.String2B ? "STRING 2字节"
                         : eff.Type == MbDataType.String4B ? "STRING 4字节"
                         : eff.Type == MbDataType.String6B ? "STRING 6字节"
                         : eff.Type == MbDataType.String8B ? "STRING 8字节"
                         : eff.Type == MbDataType.String10B ? "STRING 10字节"
                         : eff.Type == MbDataType.String12B ? "STRING 12字节"
                         : eff.Type == MbDataType.Int ? "INT (±32768，2字节)"
                         : eff.Type == MbDataType.UnsignedInt ? "UINT (0–65535，2字节)"
                         : eff.Type == MbDataType.DInt ? "DINT (±2147483648，4字节)"
                         : eff.Type == MbDataType.UnsignedDInt ? "UDINT (0–4294967295，4字节)" : eff.Type.ToString();
                // For a register inside another entry, the entry's start is shown relative to the
                // view, so offset 100 with start 104 reads as register 4.
                desc = "寄存器" + reg + "（" + AreaLabel() + "(" + (_offset + reg) + ")）— 当前格式："
                     + (eff.IsContained ? "包含在寄存器 " + (eff.StartAddress - _offset) + " 起的 " + t + " 内" : t);
            }
            _menuBitHint.Text = "提示：" + desc;
        }

        /// <summary>
        /// Replaces the format at one register, given relative to the view. A register lying inside
        /// another entry's span is refused with a message, but a register that starts an entry can
        /// be retyped.
        /// </summary>
        private void SetRegisterType(int reg, MbDataType type, int length) {
            if (_registerTypes == null) _registerTypes = new List<RegisterTypeEntry>();
            int off = _offset + reg;
            // 此寄存器已被其它格式跨入（属于上一个格式的尾部）→ 该位置已被占用，拦截
            var cover = EffectiveAt(off);
            if (cover != null && cover.StartAddress != off) {
                MessageBox.Show(null, $"{AreaLabel()}({off}) 已设为{AreaLabel()}({cover.StartAddress})起解析的一部分（该位置已被占用），无法在此重设。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Width used to clear old entries: 2 for plain STRING, and the fixed slot width for
            // every other type.
            int bytes = type == MbDataType.String ? 2 : RegisterTypeEntry.FixedSlotBytes(type);
            // The cleared range stops at the area's unit count. With off 5 and a slot width of 4
            // bytes, end is 7, so entries keyed at 5 and 6, and contained entries starting there,
            // are removed.
            int end = Math.Min(off + (bytes + 1) / 2, AreaLength());
            _registerTypes.RemoveAll(e =>
                (e.OrderKey >= off && e.OrderKey < end) || (e.IsContained && e.StartAddress >= off && e.StartAddress < end));
            // The new entry records the current WordOrder and the next Seq. It is appended, so
            // where spans overlap, EffectiveAt finds older entries first.
            _registerTypes.Add(new RegisterTypeEntry {
                OrderKey = off, Type = type, Length = length,
                ByteOrder = WordOrder,
                Seq = ++_nextOrder,
            });
            RaiseStatus("寄存器" + reg + "（" + AreaLabel() + "(" + off + "))设为: " + (type == MbDataType.String ? "STRING(2字节前缀)" : "固定" + bytes + "字节")
                        + "；列表由 CommPage 显示窗口双向同步使用");
            // Invalidate repaints the shading through Grid_CellPainting.
            _grid.Invalidate();
        }

        private void ResetRegisterType() {
            // Uses the register fixed when the menu opened, not the current selection.
            int off = _offset + _menuTargetRegister;
            if (_registerTypes != null) {
                // Removes the entry keyed at this register, and any contained entry whose span
                // of (Length+1)/2 registers from StartAddress covers it; start 10 with a length of
                // 4 bytes covers 10 and 11.
                _registerTypes.RemoveAll(e =>
                    e.OrderKey == off || (e.IsContained && e.StartAddress <= off && off <= e.StartAddress + (e.Length + 1) / 2 - 1));
            }
            RaiseStatus("已删除寄存器" + _menuTargetRegister + "（" + AreaLabel() + "(" + off + ")）的解析方式");
            _grid.Invalidate();
        }

        private void ClearAllRegisterTypes() {
            // Clearing the list in place also empties the parent's list when it was injected
            // through InitRegisterTypes.
            if (_registerTypes != null) _registerTypes.Clear();
            _nextOrder = 0;
            RaiseStatus("已重置全部寄存器的解析方式");
            _grid.Invalidate();
        }

        /// <summary>返回覆盖该寄存器的类型条目（含跨入寄存器的长格式）。</summary>
        private RegisterTypeEntry EffectiveAt(int reg) {
            // Linear scan in list order. The first entry whose inclusive span contains reg is
            // returned, and null means the register has no format. Start 20 with a length of 4
            // bytes covers 20 and 21.
            if (_registerTypes == null) return null;
            for (int i = 0; i < _registerTypes.Count; i++) {
                var e = _registerTypes[i];
                int start = e.StartAddress;
                int end = start + (e.Length + 1) / 2 - 1;
                if (reg >= start && reg <= end) return e;
            }
            return null;
        }

        // 设有数据格式的寄存器单元格以底色标出，首个寄存器处再绘出格式名称，不新增网格列。
        private void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e) {
            // 非数据列或无格式：按默认方式绘制
            if (e.RowIndex < 0 || e.ColumnIndex < _col0.Index || e.ColumnIndex > _col9.Index ||
                   _area == MbArea.CO || _registerTypes == null || _registerTypes.Count == 0) return;
            // 跳过正在编辑的单元格，防止绘制覆盖用户输入
            if (_grid.CurrentCell != null && _grid.IsCurrentCellInEditMode && e.RowIndex == _grid.CurrentCell.RowIndex &&
                   e.ColumnIndex == _grid.CurrentCell.ColumnIndex) return;

            // Absolute register behind this cell: offset 100, row 1, column 3 gives 113.
            int reg = _offset + e.RowIndex * 10 + (e.ColumnIndex - _col0.Index); // 该单元格对应的寄存器
            RegisterTypeEntry eff = EffectiveAt(reg);
            if (eff == null) return;

            var rect = e.CellBounds;
            // The cell is painted with the shaded background first, and the label is drawn on top.
            e.CellStyle.BackColor = CoilOnColor;
            e.Paint(e.ClipBounds, DataGridViewPaintParts.All);
            // Only the entry's first register gets the type name, drawn top-right in gray. The
            // rest of its span is only shaded.
            if (eff.StartAddress == reg) {
                using (var brush = new SolidBrush(SystemColors.GrayText))
                using (var format = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near }) {
                    e.Graphics.DrawString(eff.Type.ToString(), _grid.Font, brush, rect, format);
                }
            }
            // Handled stops the grid from painting the cell again over this drawing.
            e.Handled = true;
        }

        private void ApplyArea() {
            // Index 0 is coils, index 1 is discrete inputs, and any other index selects IR, the
            // area behind the third item.
            switch (_cboArea.SelectedIndex) {
                case 0: _area = MbArea.CO; break;
                case 1: _area = MbArea.DI; break;
                default: _area = MbArea.IR; break;
            }
            ApplyAreaView();
        }

        private void ApplyAreaView() {
            int len = AreaLength();
            int maxRows = Math.Max(1, (int)Math.Ceiling(len / (double)UnitsPerRow()));
            // The spinner's maximum is the number of rows needed for the whole area: 100 registers
            // at 10 per row need 10 rows, and 105 need 11.
            _numRows.Maximum = maxRows;
            // _rowCount 始终为 10 的倍数（每行固定 10 个单元格）。
            int rows = Math.Max(10, ((_rowCount + 9) / 10) * 10);
            rows = Math.Min(rows, Math.Max(1, maxRows - _offset / UnitsPerRow()));
            _rowCount = rows;
            _numRows.Value = rows;
            // Rows are rebuilt before RefreshData, because RefreshData only fills rows that
            // already exist.
            BuildRows();
            RefreshData();
        }

        /// <summary>当前区域的「单元」总数（0x 区域=线圈数，4x 区域=寄存器数）。</summary>
        private int AreaLength() {
            switch (_area) {
                // The coil area counts coils. Every other area, including discrete inputs, uses
                // the register count.
                case MbArea.CO: return _memory.CoilCount;
                default: return _memory.RegisterCount;
            }
        }

        public void RefreshData() {
            // There is nothing to show until Init has supplied memory.
            if (_memory == null) return;
            // Each row spans 20 bytes: ten cells of two bytes each.
            int totalBytes = _rowCount * 20;
            // Limits the read to the bytes left after the view start, at 1 byte per coil or 2 per
            // register. With 50 registers and the view at offset 45, 10 bytes remain.
            int avail = Math.Max(0, AreaLength() * (_area == MbArea.CO ? 1 : 2) - ByteOffsetOfView());
            totalBytes = Math.Min(totalBytes, avail);
            // One snapshot serves all cells and is kept afterwards for change highlighting.
            byte[] snap = _memory.ReadArea(_area, _dbNumber, ByteOffsetOfView(), totalBytes);
            if (_lastSnapshotArea != _area || _lastSnapshotByteOffset != ByteOffsetOfView()) _lastSnapshot = null;

            _grid.SuspendLayout();
            // Stops at the grid's row count, in case the rows have not been rebuilt yet.
            for (int r = 0; r < _rowCount && r < _grid.Rows.Count; r++) {
                int rowOff = _offset + r * UnitsPerRow();
                _grid.Rows[r].Cells[0].Value = AreaLabel() + "(" + rowOff + ")";
                for (int c = 0; c < 10; c++) {
                    // 每行固定 10 个单元格，每格 2 字节。
                    // 各列起始字节偏移：0,2,4,...
                    int colByteOff = c * 2;
                    int byteIdx = r * 20 + colByteOff; // 该格在快照中的首字节
                    DataGridViewCell cell = _grid.Rows[r].Cells[1 + c];
                    // Each of the cell's two bytes is compared separately with the last snapshot.
                    // The first refresh has nothing to compare against and shows no changes.
                    bool diff0 = _lastSnapshot == null ? false : BytesDiffer(_lastSnapshot, snap, byteIdx, 1);
                    bool diff1 = _lastSnapshot == null ? false : BytesDiffer(_lastSnapshot, snap, byteIdx + 1, 1);
                    if (_area == MbArea.CO) {
                        // 每格两个线圈，每个线圈占 1 字节，取其最低位
                        bool b0 = BitFromSnapshot(snap, byteIdx * 8);
                        bool b1 = BitFromSnapshot(snap, (byteIdx + 1) * 8);
                        cell.Value = (b0 ? "1" : "0") + (b1 ? "1" : "0");
                        cell.Style.BackColor = (b0 || b1) ? CoilOnColor : CoilOffColor;
                    } else {
                        // 每格一个寄存器(2 字节，高字节在前)
                        cell.Value = byteIdx + 1 < snap.Length ? ((snap[byteIdx] << 8) | snap[byteIdx + 1]).ToString() : string.Empty;
                        cell.Style.BackColor = CoilOffColor;
                    }
                    // Red text marks a cell whose bytes changed since the previous refresh.
                    cell.Style.ForeColor = (diff0 || diff1) ? Color.Red : SystemColors.ControlText;
                }
            }
            _grid.ResumeLayout();
            // Saved for the next refresh to compare against.
            _lastSnapshot = snap;
            _lastSnapshotArea = _area;
            _lastSnapshotByteOffset = ByteOffsetOfView();
            _grid.Invalidate();   // 数据刷新后重绘格式标注
        }

        private static bool BitFromSnapshot(byte[] snap, int bitIndex) {
            // Indices past the end of the snapshot read as off, so a short snapshot at the end of
            // the area is tolerated.
            int bIdx = bitIndex / 8;
            if (bIdx >= snap.Length) return false;
            return ((snap[bIdx] >> (bitIndex % 8)) & 0x1) == 1;
        }

        /// <summary>比较两个快照在 [start, start+length) 范围内是否有字节不同。</summary>
        private static bool BytesDiffer(byte[] oldSnap, byte[] newSnap, int start, int length) {
            // A byte missing from one snapshot counts as zero, so a shorter snapshot differs only
            // where the other one holds a nonzero byte.
            if (oldSnap == null || newSnap == null) return false;
            for (int i = start; i < start + length; i++) {
                byte ob = i < oldSnap.Length ? oldSnap[i] : (byte)0;
                byte nb = i < newSnap.Length ? newSnap[i] : (byte)0;
                if (ob != nb) return true;
            }
            return false;
        }

        private MbAddress MakeAddress(int register) {
            int byteOffset = register * 2;          // 一个寄存器 = 2 字节
            return new MbAddress(_area, _dbNumber, byteOffset);
        }

        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e) {
            if (e.RowIndex < 0) return;

            int row = e.RowIndex;

            int col = e.ColumnIndex - _col0.Index;
            if (col < 0 || col > 9) return;

            // Convert.ToString turns a null cell value into an empty string, so Trim never sees
            // null.
            string raw = Convert.ToString(_grid[e.ColumnIndex, e.RowIndex].Value).Trim();

            if (_area == MbArea.CO) {
                // ---- 0x 线圈区：每格两个线圈，每个线圈 1 字节 ----
                int coil = _offset + row * 20 + col * 2;
                string t = raw;
                // Short input is padded on the left: "1" becomes "01", which turns the first coil
                // off and the second on, and an empty cell clears both. Only the first two
                // characters count, and any character other than '1' means off.
                if (t.Length < 2) t = t.PadLeft(2, '0');
                int v0 = t[0] == '1' ? 1 : 0;
                int v1 = t[1] == '1' ? 1 : 0;
                // The old values are read before writing so the status message can show both.
                int curr0 = _memory.ReadWord(_area, _dbNumber, coil);
                int curr1 = _memory.ReadWord(_area, _dbNumber, coil + 1);
                _memory.WriteWord(_area, _dbNumber, coil, v0);
                _memory.WriteWord(_area, _dbNumber, coil + 1, v1);
                RaiseStatus(AreaLabel() + "(" + coil + ")：" + curr0 + "→" + v0 + "，" + AreaLabel() + "(" + (coil + 1) + ")：" + curr1 + "→" + v1 + "；");
            } else {
                // ---- 寄存器区：每格一个 16 位寄存器 ----
                int reg = _offset + row * 10 + col;
                int curr = _memory.ReadWord(_area, _dbNumber, reg);
                int n;
                // Non-numeric text writes nothing, and the refresh below puts the stored value
                // back in the cell.
                bool p = int.TryParse(raw, out n);
                if (!p) {
                    RaiseStatus("数据无效（需数字）");
                } else {
                    // Only the low 16 bits are kept: -1 becomes 65535, and 70000 becomes 4464.
                    int value = n & 0xFFFF;
                    _memory.WriteWord(_area, _dbNumber, reg, value);
                    RaiseStatus(AreaLabel() + "(" + reg + ")：" + curr + "→" + value + "；");
                }
            }
            // Rereads memory so the edited cell shows the stored value.
            RefreshData();
        }

        private void Grid_CellClick(object sender, DataGridViewCellEventArgs e) {
            if (e.RowIndex < 0 || e.ColumnIndex < _col0.Index || e.ColumnIndex > _col9.Index) return;
            int col = e.ColumnIndex - _col0.Index;
            if (_area == MbArea.CO) {
                // ---- 0x 线圈区：不支持 STRING，只回显当前状态 ----
                _selectedRegister = e.RowIndex * 10 + col;
                // The echoed value is the cell's first coil, while _selectedRegister still uses
                // the register formula row*10+col.
                _txtFill.Text = Convert.ToString(_memory.ReadWord(_area, _dbNumber, _offset + e.RowIndex * 20 + col * 2));
                _grid.Invalidate();
                return;
            }
            // 寄存器区：点击该位置 → 若属于 STRING，回显解析结果
            int reg = e.RowIndex * 10 + col;
            _selectedRegister = reg;
            _txtFill.Text = Convert.ToString(_memory.ReadWord(_area, _dbNumber, _offset + reg));
            _grid.Invalidate(); // 重绘以突出高亮

            // Register clicks decode only plain STRING entries; fixed-width STRING and integer
            // formats stop here.
            if (_registerTypes == null || _registerTypes.Count == 0) return;
            RegisterTypeEntry hit = EffectiveAt(_offset + reg);
            // A null hit compares unequal to String, so unformatted registers also return here.
            if (hit?.Type != MbDataType.String) return;
            // Decoding starts from the entry's first register, wherever in its span the click
            // landed.
            ShowParse(hit.StartAddress);   // 定位到 STRING 起点并回显解析结果
            RaiseStatus("寄存器" + reg + "：" + hit.StartAddress + " 起合成 STRING");
        }

        /// <summary>
        /// Looks the entry up again from the address, then reads Length registers from its start.
        /// </summary>
        private void ShowParse(int address) {
            if (_registerTypes == null || _registerTypes.Count == 0) return;
            RegisterTypeEntry entry = EffectiveAt(address);
            if (entry == null) return;
            var text = new StringBuilder();
            // Each register adds its high byte and then its low byte as characters, skipping zero
            // bytes: 0x4142 adds "AB", and 0x4100 adds "A".
            for (int i = 0; i < entry.Length; i++) {
                int word = _memory.ReadWord(_area, _dbNumber, entry.StartAddress + i);
                byte hi = (byte)(word >> 8);
                byte lo = (byte)word;
                if (hi != 0) text.Append((char)hi);
                if (lo != 0) text.Append((char)lo);
            }
            // The decoded text goes to the bottom label, not to the grid.
            _lblParse.Text = AreaLabel() + "(" + entry.StartAddress + ") STRING：\"" + text + "\"";
        }

        // 由绝对位地址生成快速访问名（10↔bbbb，33↔bbb.b），与快捷地址解析规则一致
        private string BuildQuickAddress(int bitAddress) {
            int bitInDb = bitAddress % 16;
            string prefix = _area == MbArea.DB ? ("DB" + _dbNumber + ".") : (_area == MbArea.MI ? "M" : (_area == MbArea.CO ? "" : (_area == MbArea.DI ? "" : (_area == MbArea.IR ? "" : _area + ""))));
            int addr = (bitAddress - bitInDb) / 8;
            return bitInDb == 0 ? prefix + addr : prefix + addr + "." + bitInDb;
        }

        // 区域特征码 → 人类可读标签（仅文案，不改业务）：
        // DB→DB+号，MI→M，CO→0x，DI→1x，IR→4x；未知则退回原始特征码
        // 用普通 if-else 链，不用 switch-on-byte-const。
        private string AreaLabel() {
            if (_area == MbArea.DB) return "DB" + _dbNumber;
            if (_area == MbArea.MI) return "M";
            if (_area == MbArea.CO) return "0x";
            if (_area == MbArea.DI) return "1x";
            if (_area == MbArea.IR) return "4x";
            return _area.ToString();
        }

        private void ApplyWordOrder() {
            // Index 1 selects little endian and anything else big endian. The choice feeds
            // QuickWrite and new format entries.
            switch (_cboWordOrder.SelectedIndex) {
                case 1: WordOrder = MbWordOrder.LittleEndian; break;
                default: WordOrder = MbWordOrder.BigEndian; break;
            }
            RefreshData();
        }

        /// <summary>快速写入：按地址与类型（16 位 / 32 位）写入当前区域。</summary>
        private void QuickWrite() {
            int address;
            // The address is absolute, in area units, and must lie inside the area. A bad or
            // out-of-range address writes nothing.
            if (!int.TryParse(_txtQuickAddress.Text.Trim(), out address) || address < 0 || address >= AreaLength()) {
                RaiseStatus("地址无效");
                return;
            }
            string raw = _txtQuickValue.Text.Trim();
            if (_area == MbArea.CO) {
                // A coil accepts 1, true or on, in any case. Any other text writes 0.
                bool on = raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(raw, "on", StringComparison.OrdinalIgnoreCase);
                _memory.WriteWord(_area, _dbNumber, address, on ? 1 : 0);
                RaiseStatus(AreaLabel() + "(" + address + ") 已写入 " + (on ? 1 : 0));
            } else if (_cboQuickType.SelectedIndex == 1) {
                long n;
                if (!long.TryParse(raw, out n)) { RaiseStatus("数据无效（需数字）"); return; }
                // The 64-bit value is cut to 32 bits and split into halves: 305419896 gives a high
                // word of 4660 and a low word of 22136.
                int hi = (int)((n >> 16) & 0xFFFF);
                int lo = (int)(n & 0xFFFF);
                // Big endian puts the high word at the given address and the low word at the next
                // one. Little endian swaps them.
                bool big = WordOrder == MbWordOrder.BigEndian;
                _memory.WriteWord(_area, _dbNumber, address, big ? hi : lo);
                _memory.WriteWord(_area, _dbNumber, address + 1, big ? lo : hi);
                RaiseStatus(AreaLabel() + "(" + address + ")…" + AreaLabel() + "(" + (address + 1) + ") 已写入 " + n);
            } else {
                int n;
                if (!int.TryParse(raw, out n)) { RaiseStatus("数据无效（需数字）"); return; }
                // A 16-bit write keeps the low 16 bits of the input, as grid edits do.
                _memory.WriteWord(_area, _dbNumber, address, n & 0xFFFF);
                RaiseStatus(AreaLabel() + "(" + address + ") 已写入 " + (n & 0xFFFF));
            }
            RefreshData();
        }

        /// <summary>块填充：将当前显示的地址范围按输入的字节序列循环填充。</summary>
        private void FillBlock() {
            // The fill text is parsed into a byte pattern. Text with no digits gives an empty
            // pattern, and nothing is written.
            byte[] pattern = ParseDecimalBytes(_txtFill.Text.Trim());
            if (pattern.Length == 0) return;
            int byteOffset = ByteOffsetOfView();
            // The fill covers the visible byte range, limited to what remains of the area after
            // the view start.
            int total = Math.Min(_rowCount * 20, Math.Max(0, _memory.AreaByteCount(_area, _dbNumber) - byteOffset));
            byte[] data = new byte[total];
            // The pattern repeats across the range: [1, 2] over 5 bytes gives 1, 2, 1, 2, 1.
            for (int i = 0; i < total; i++) {
                data[i] = pattern[i % pattern.Length];
            }
            // A single WriteArea call writes the whole block at the view's byte offset.
            _memory.WriteArea(_area, _dbNumber, byteOffset, data);
            RaiseStatus("已填充 " + AreaLabel() + "(" + _offset + ") 起 " + total + " 字节");
            RefreshData();
        }

        // 把十进制文本解析成字节数组：每 3 位一组 → 0..255（不足 3 位最高组补 0）
        private static byte[] ParseDecimalBytes(string text) {
            // 柔性解析：按「连续数字段」切分（忽略分隔符），每段按数值大小决定解析方式——
            // ≤255（且为 1~2 位）→ 单字节（0~255）；其余 → 每 3 位一组。
            // 这样 "55,77,88"→3 个单字节；"011,007"→2 组；"111222333"→3 组。
            var groups = System.Text.RegularExpressions.Regex.Matches(text, @"\d+");
            // Only runs of digits are used; every other character acts as a separator.
            var list = new List<byte>();
            foreach (System.Text.RegularExpressions.Match g in groups) {
                string d = g.Value;
                long val = Convert.ToInt64(d);
                // A run of one or two digits becomes a single byte.
                if (d.Length <= 2 && val <= 255) {
                    list.Add((byte)val);
                    continue;
                }
                // Longer runs split into groups of three digits counted from the right, so a run
                // of 4 digits needs 2 groups.
                int need = Convert.ToInt32(Math.Ceiling(d.Length / 3.0));
                int k = 0;
                while (k < need) {
                    // Groups are taken lowest digits first, so "1234" yields 234 and then 12, from
                    // "12" padded to "012".
                    int start = d.Length - 3 * (k + 1);
                    string part;
                    if (start >= 0) part = d.Substring(start, 3);
                    else part = d.Substring(0, d.Length + start); // 最高组不足 3 位
                    part = part.PadLeft(3, '0');                    // 高位补 0
                    int partVal = Convert.ToInt32(part);
                    if (partVal > 255) return new byte[0];
                    list.Add((byte)partVal);
                    k++;
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// 当前视图起点在区域中的字节偏移：线圈区 1 字节/线圈，寄存器区 2 字节/寄存器。
        /// </summary>
        private int ByteOffsetOfView() {
            // Offset 30 starts at byte 30 in the coil area and at byte 60 in a register area.
            return _area == MbArea.CO ? _offset : _offset * 2;
        }

        // 导入二进制文件
        private void ImportBinary() {
            using (var dlg = new OpenFileDialog()) {
                dlg.Filter = "Binary Files|*.bin;*.dat|All Files|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The whole file is read into memory at once.
                byte[] data = File.ReadAllBytes(dlg.FileName);
                int byteOffset = ByteOffsetOfView();
                if (_area == MbArea.CO) {
                    // ---- 0x 线圈区：一个来源字节直接映射到一个线圈(非 0 即 1) ----
                    int count = Math.Min(data.Length, Math.Max(0, _memory.CoilCount - _offset));
                    for (int i = 0; i < count; i++) {
                        _memory.WriteWord(_area, _dbNumber, _offset + i, data[i] != 0 ? 1 : 0);
                    }
                } else {
                    // ---- 寄存器区：来源按字节顺序整组写入，每个寄存器即连续两字节，
                    //      奇数长度时尾部补一个 0 ----
                    int fileBytes = data.Length;
                    // An odd-length file gets a zero byte appended so that every register receives
                    // two bytes: 5 bytes become 6, giving 3 values.
                    if (fileBytes % 2 != 0) {
                        byte[] padded = new byte[fileBytes + 1];
                        Array.Copy(data, padded, fileBytes);
                        padded[fileBytes] = 0;
                        data = padded;
                        fileBytes = padded.Length;
                    }
                    // The bytes are written in file order from the view's byte offset, so each
                    // pair fills one register, with the first byte shown as the high byte.
                    _memory.WriteArea(_area, _dbNumber, byteOffset, data);
                    RaiseStatus("已导入 " + Path.GetFileName(dlg.FileName) + "，由" + AreaLabel() + "(" + _offset + ") 起顺序覆盖 " + data.Length + " 字节(" + data.Length / 2 + " 个值)。");
                }
                // The refresh runs for both areas.
                RefreshData();
            }
        }

        // 导出二进制文件
        private void ExportBinary() {
            using (var dlg = new SaveFileDialog()) {
                dlg.Filter = "Binary Files|*.bin";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // 每行 20 字节，导出当前显示范围。
                int totalBytes = _rowCount * 20;
                // The export covers the same byte range the grid shows, limited to the end of the
                // area: two bytes per register, or one byte per coil.
                int byteOffset = ByteOffsetOfView();
                int avail = Math.Max(0, _memory.AreaByteCount(_area, _dbNumber) - byteOffset);
                int exportLen = Math.Min(totalBytes, avail);
                byte[] data = _memory.ReadArea(_area, _dbNumber, byteOffset, exportLen);
                // An existing file at the chosen path is overwritten.
                File.WriteAllBytes(dlg.FileName, data);
                RaiseStatus("已导出到 " + Path.GetFileName(dlg.FileName));
            }
        }

        private void RaiseStatus(string text) {
            // Copying the delegate first means a handler removed between the check and the call
            // cannot cause a call through null.
            var h = Status;
            if (h != null) h(text);
        }

        protected override void Dispose(bool disposing) {
            // Disposes the designer container when there is one. The base call disposes the child
            // controls.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the toolbar, grid, quick-write panel and parse label, and sets the default
        /// selections before BindEvents subscribes. The grid is added first, so its Fill docking
        /// takes the space left after the top and bottom panels, which are added later, have
        /// docked.
        /// </summary>
        private void InitializeComponent() {
            _bar = new Panel();
            _lblArea = new Label();
            _cboArea = new ComboBox();
            _lblDb = new Label();
            _lblOffset = new Label();
            _numOffset = new NumericUpDown();
            label1 = new Label();
            _numRows = new NumericUpDown();
            _btnRefresh = new Button();
            _chkAuto = new CheckBox();
            _sep1 = new Panel();
            _lblFill = new Label();
            _txtFill = new TextBox();
            _btnFill = new Button();
            _sep2 = new Panel();
            _btnImport = new Button();
            _btnExport = new Button();
            _lblWordOrder = new Label();
            _cboWordOrder = new ComboBox();
            _grid = new DataGridView();
            _colAddr = new DataGridViewTextBoxColumn();
            _col0 = new DataGridViewTextBoxColumn();
            _col1 = new DataGridViewTextBoxColumn();
            _col2 = new DataGridViewTextBoxColumn();
            _col3 = new DataGridViewTextBoxColumn();
            _col4 = new DataGridViewTextBoxColumn();
            _col5 = new DataGridViewTextBoxColumn();
            _col6 = new DataGridViewTextBoxColumn();
            _col7 = new DataGridViewTextBoxColumn();
            _col8 = new DataGridViewTextBoxColumn();
            _col9 = new DataGridViewTextBoxColumn();
            _bottom = new Panel();
            _lblParse = new Label();
            _quick = new Panel();
            _lblQuick = new Label();
            _txtQuickAddress = new TextBox();
            _cboQuickType = new ComboBox();
            _txtQuickValue = new TextBox();
            _btnQuickWrite = new Button();
            _bar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_numOffset).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_numRows).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            _bottom.SuspendLayout();
            _quick.SuspendLayout();
            SuspendLayout();

            // _bar
            _bar.Dock = DockStyle.Top;
            _bar.Height = 34;
            _bar.Padding = new Padding(4);
            _bar.Controls.Add(_lblArea);
            _bar.Controls.Add(_cboArea);
            _bar.Controls.Add(_lblDb);
            _bar.Controls.Add(_lblOffset);
            _bar.Controls.Add(_numOffset);
            _bar.Controls.Add(label1);
            _bar.Controls.Add(_numRows);
            _bar.Controls.Add(_btnRefresh);
            _bar.Controls.Add(_chkAuto);
            _bar.Controls.Add(_sep1);
            _bar.Controls.Add(_lblFill);
            _bar.Controls.Add(_txtFill);
            _bar.Controls.Add(_btnFill);
            _bar.Controls.Add(_sep2);
            _bar.Controls.Add(_btnImport);
            _bar.Controls.Add(_btnExport);
            _bar.Controls.Add(_lblWordOrder);
            _bar.Controls.Add(_cboWordOrder);

            // _lblArea
            _lblArea.AutoSize = true;
            _lblArea.Location = new Point(8, 9);
            _lblArea.Text = "区域";

            // _cboArea
            _cboArea.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboArea.Location = new Point(44, 5);
            _cboArea.Size = new Size(110, 23);
            _cboArea.Items.AddRange(new object[] { "0x 线圈", "1x 离散输入", "4x 保持寄存器" });
            _cboArea.SelectedIndex = 0;

            // _lblDb
            _lblDb.AutoSize = true;
            _lblDb.Location = new Point(160, 9);
            _lblDb.Text = "DB";

            // _lblOffset
            _lblOffset.AutoSize = true;
            _lblOffset.Location = new Point(196, 9);
            _lblOffset.Text = "起始";

            // _numOffset
            _numOffset.Location = new Point(232, 5);
            _numOffset.Size = new Size(80, 23);
            _numOffset.Maximum = 65535;

            // label1
            label1.AutoSize = true;
            label1.Location = new Point(320, 9);
            label1.Text = "行数";

            // _numRows
            _numRows.Location = new Point(356, 5);
            _numRows.Size = new Size(60, 23);
            _numRows.Minimum = 1;
            _numRows.Maximum = 1000;
            _numRows.Value = 16;

            // _btnRefresh
            _btnRefresh.Location = new Point(424, 4);
            _btnRefresh.Size = new Size(60, 26);
            _btnRefresh.FlatStyle = FlatStyle.System;
            _btnRefresh.Text = "刷新";

            // _chkAuto
            _chkAuto.AutoSize = true;
            _chkAuto.Location = new Point(492, 8);
            _chkAuto.Text = "自动刷新";

            // _sep1
            _sep1.BackColor = SystemColors.ControlDark;
            _sep1.Location = new Point(578, 6);
            _sep1.Size = new Size(1, 22);

            // _lblFill
            _lblFill.AutoSize = true;
            _lblFill.Location = new Point(588, 9);
            _lblFill.Text = "填充值";

            // _txtFill
            _txtFill.Location = new Point(636, 5);
            _txtFill.Size = new Size(90, 23);

            // _btnFill
            _btnFill.Location = new Point(732, 4);
            _btnFill.Size = new Size(60, 26);
            _btnFill.FlatStyle = FlatStyle.System;
            _btnFill.Text = "填充";

            // _sep2
            _sep2.BackColor = SystemColors.ControlDark;
            _sep2.Location = new Point(800, 6);
            _sep2.Size = new Size(1, 22);

            // _btnImport
            _btnImport.Location = new Point(810, 4);
            _btnImport.Size = new Size(60, 26);
            _btnImport.FlatStyle = FlatStyle.System;
            _btnImport.Text = "导入…";

            // _btnExport
            _btnExport.Location = new Point(876, 4);
            _btnExport.Size = new Size(60, 26);
            _btnExport.FlatStyle = FlatStyle.System;
            _btnExport.Text = "导出…";

            // _lblWordOrder
            _lblWordOrder.AutoSize = true;
            _lblWordOrder.Location = new Point(946, 9);
            _lblWordOrder.Text = "字节序";

            // _cboWordOrder
            _cboWordOrder.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboWordOrder.Location = new Point(994, 5);
            _cboWordOrder.Size = new Size(80, 23);
            _cboWordOrder.Items.AddRange(new object[] { "大端", "小端" });
            _cboWordOrder.SelectedIndex = 0;

            // _colAddr
            _colAddr.HeaderText = "地址";
            _colAddr.ReadOnly = true;
            _colAddr.Width = 110;
            _colAddr.SortMode = DataGridViewColumnSortMode.NotSortable;
            _colAddr.DefaultCellStyle.BackColor = SystemColors.Control;

            // _col0 .. _col9
            var dataCols = new[] { _col0, _col1, _col2, _col3, _col4, _col5, _col6, _col7, _col8, _col9 };
            for (int i = 0; i < dataCols.Length; i++) {
                dataCols[i].HeaderText = i.ToString();
                dataCols[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                dataCols[i].FillWeight = 100F;
                dataCols[i].SortMode = DataGridViewColumnSortMode.NotSortable;
                dataCols[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            // _grid
            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.RowHeadersVisible = false;
            _grid.BackgroundColor = SystemColors.Window;
            _grid.BorderStyle = BorderStyle.None;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            _grid.Columns.AddRange(new DataGridViewColumn[] { _colAddr, _col0, _col1, _col2, _col3, _col4, _col5, _col6, _col7, _col8, _col9 });

            // _bottom
            _bottom.Dock = DockStyle.Bottom;
            _bottom.Height = 24;
            _bottom.Controls.Add(_lblParse);

            // _lblParse
            _lblParse.Dock = DockStyle.Fill;
            _lblParse.TextAlign = ContentAlignment.MiddleLeft;
            _lblParse.Padding = new Padding(4, 0, 0, 0);

            // _quick
            _quick.Dock = DockStyle.Bottom;
            _quick.Height = 34;
            _quick.Controls.Add(_lblQuick);
            _quick.Controls.Add(_txtQuickAddress);
            _quick.Controls.Add(_cboQuickType);
            _quick.Controls.Add(_txtQuickValue);
            _quick.Controls.Add(_btnQuickWrite);

            // _lblQuick
            _lblQuick.AutoSize = true;
            _lblQuick.Location = new Point(8, 9);
            _lblQuick.Text = "快速写入";

            // _txtQuickAddress
            _txtQuickAddress.Location = new Point(72, 5);
            _txtQuickAddress.Size = new Size(80, 23);

            // _cboQuickType
            _cboQuickType.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboQuickType.Location = new Point(158, 5);
            _cboQuickType.Size = new Size(80, 23);
            _cboQuickType.Items.AddRange(new object[] { "16 位", "32 位" });
            _cboQuickType.SelectedIndex = 0;

            // _txtQuickValue
            _txtQuickValue.Location = new Point(244, 5);
            _txtQuickValue.Size = new Size(110, 23);

            // _btnQuickWrite
            _btnQuickWrite.Location = new Point(360, 4);
            _btnQuickWrite.Size = new Size(60, 26);
            _btnQuickWrite.FlatStyle = FlatStyle.System;
            _btnQuickWrite.Text = "写入";

            // HexEditorControl
            Controls.Add(_grid);
            Controls.Add(_quick);
            Controls.Add(_bottom);
            Controls.Add(_bar);
            Size = new Size(1100, 520);

            _bar.ResumeLayout(false);
            _bar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_numOffset).EndInit();
            ((System.ComponentModel.ISupportInitialize)_numRows).EndInit();
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            _bottom.ResumeLayout(false);
            _quick.ResumeLayout(false);
            _quick.PerformLayout();
            ResumeLayout(false);
        }

        // ---- 设计器控件 ----
        private System.ComponentModel.IContainer components;
        private Panel _bar;
        private Label _lblArea;
        private ComboBox _cboArea;
        private Label _lblDb;
        private Label _lblOffset;
        private NumericUpDown _numOffset;
        private NumericUpDown _numRows;
        private Button _btnRefresh;
        private CheckBox _chkAuto;
        private Panel _sep1;
        private Label _lblFill;
        /// <summary>
        /// Used for both selection and fill: clicks copy the selected value here, and FillBlock
        /// parses the text as its byte pattern.
        /// </summary>
        private TextBox _txtFill;
        private Button _btnFill;
        private Panel _sep2;
        private Button _btnImport;
        private Button _btnExport;
        private DataGridView _grid;
        private Panel _bottom;
        private Label _lblParse;
        private Panel _quick;
        private Label _lblQuick;
        private TextBox _txtQuickAddress;
        private ComboBox _cboQuickType;
        private TextBox _txtQuickValue;
        private Button _btnQuickWrite;
        private DataGridViewTextBoxColumn _colAddr;
        /// <summary>
        /// The column indices of _col0 and _col9 set the bounds of the value columns in every
        /// handler's range check.
        /// </summary>
        private DataGridViewTextBoxColumn _col0;
        private DataGridViewTextBoxColumn _col1;
        private DataGridViewTextBoxColumn _col2;
        private DataGridViewTextBoxColumn _col3;
        private DataGridViewTextBoxColumn _col4;
        private DataGridViewTextBoxColumn _col5;
        private DataGridViewTextBoxColumn _col6;
        private DataGridViewTextBoxColumn _col7;
        private DataGridViewTextBoxColumn _col8;
        private DataGridViewTextBoxColumn _col9;
        private Label _lblWordOrder;
        private ComboBox _cboWordOrder;
        private Label label1;
    }
}
