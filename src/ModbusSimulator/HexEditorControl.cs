/*
 * Shows one memory area of a PlcMemory as a grid of ten cells per row, starting at a chosen
 * offset, and writes user edits straight back into that memory. RefreshData is the hub: it takes a
 * byte snapshot, pulls the offset back inside the area, and fills each cell as a bit or as a typed
 * register value. It also compares the snapshot with the previous one to tint changed cells.
 * Register typing lives in _registerTypes, and EffectiveAt picks the covering entry with the
 * highest Order; painting, refreshing and editing all follow that choice. Each path that writes
 * memory clears _lastSnapshot and then calls RefreshData, which does nothing while a cell is in
 * edit mode, so the type-menu handlers cancel an open edit first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// 寄存器 / 位存储区数据内容标签 —— 仿真器主数据界面。
    /// <para>
    /// 上方是工具栏：存储区选择、字顺序、起始偏移、显示行数、刷新、自动刷新、
    /// 字节模式填充及二进制导入 / 导出；中间是表头为「地址 · 0 … 9」的数据网格，
    /// 每行 10 个寄存器或位；下方是【地址】+【类型选择下拉框】+【数值输入框】
    /// +【写入】快速批量写入行。
    /// </para>
    /// <para>
    /// 寄存器可在右键菜单中指定数据类型，多寄存器类型会占用其后的寄存器；
    /// 刷新时变化的单元格会高亮。
    /// </para>
    /// 【写入】直接修改 PlcMemory：数据网格右键菜单或在单元格里改数值，
    /// 改变客户端下一次 Read 就能拿到。
    /// </summary>
    internal sealed class HexEditorControl : UserControl
    {
        /// <summary>
        /// Memory block being viewed; while it is null, RefreshData returns at once and the writers
        /// that check it do nothing.
        /// </summary>
        private PlcMemory _memory;
        /// <summary>
        /// Area code passed to every PlcMemory and MbValueCodec call; IsBitView derives the grid
        /// mode from it.
        /// </summary>
        private byte _area;
        /// <summary>
        /// Passed as-is to Snapshot and to the whole-area Write calls in fill and import.
        /// </summary>
        private int _dbNumber;
        /// <summary>
        /// Register or bit index shown in column 0 of the first grid row; each further row adds 10.
        /// </summary>
        private int _offset;
        /// <summary>
        /// Number of grid rows; RefreshData indexes _grid.Rows up to this count, so BuildRows must
        /// run whenever it changes.
        /// </summary>
        private int _rowCount;
        /// <summary>
        /// Snapshot from the previous RefreshData, used only for change tinting. Writers set it to
        /// null so the refresh that follows their own write tints nothing.
        /// </summary>
        private byte[] _lastSnapshot;
        /// <summary>
        /// Background of coil cells that read 1 and did not change; cells that read 0 use
        /// CoilOffColor.
        /// </summary>
        private static readonly Color CoilOnColor = Color.FromArgb(232, 245, 233);
        private static readonly Color CoilOffColor = Color.White;

        /// <summary>配置持久化的寄存器类型表（含顺序）。</summary>
        private List<RegisterTypeEntry> _registerTypes = new List<RegisterTypeEntry>();
        /// <summary>顺序递增计数器，从配置恢复时续接。</summary>
        private int _nextOrder;
        /// <summary>右键菜单目标寄存器（-1 = 无）。</summary>
        private int _menuTargetRegister = -1;

        /// <summary>
        /// Built in code rather than in InitializeComponent and shared with the cell edit box, so
        /// right-clicking during an edit opens the same menu.
        /// </summary>
        private ContextMenuStrip _gridMenu;
        /// <summary>
        /// Bit-only items kept as fields so UpdateGridMenuState can show them in bit view and hide
        /// them in register view.
        /// </summary>
        private ToolStripMenuItem _menuBitHint;
        private ToolStripMenuItem _mnuBitOn;
        private ToolStripMenuItem _mnuBitOff;
        private ToolStripMenuItem _mnuBitToggle;

        /// <summary>
        /// Chosen once per call from _area, this flag decides between the bit branch and the
        /// register branch throughout the control.
        /// </summary>
        private bool IsBitView => MbDevices.IsBitArea(_area);

        /// <summary>当前寄存器类型视图使用的低位在前 / 高位在前 / 字交换（ByteOrder）。</summary>
        private MbWordOrder _wordOrder;

        /// <summary>顶部偏移数值输入框 <c>_numOffset</c> 是否正在程序化同步（防止触发 ValueChanged）。</summary>
        private bool _syncingOffset;

        private IContainer components;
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
        private TextBox _txtFill;
        private Button _btnFill;
        private Panel _sep2;
        private Button _btnImport;
        private Button _btnExport;
        private DataGridView _grid;
        private Panel _bottom;
        private Label _lblQuickAddr;
        private Panel _quick;
        private Label _lblQuick;
        private TextBox _txtQuickAddress;
        private ComboBox _cboQuickType;
        private TextBox _txtQuickValue;
        private Button _btnQuickWrite;
        private DataGridViewTextBoxColumn _colAddr;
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

        /// <summary>
        /// Setting this updates the field, moves the combo box when its index differs, pushes the
        /// order into MbValueCodec.WordOrder and redraws. Moving the combo box also fires
        /// ApplyWordOrder, so the grid may refresh twice.
        /// </summary>
        public MbWordOrder WordOrder
        {
            get => _wordOrder;
            set
            {
                _wordOrder = value;
                int idx = MbWordOrders.IndexOf(value);
                if (_cboWordOrder.SelectedIndex != idx)
                {
                    _cboWordOrder.SelectedIndex = idx;
                }
                MbValueCodec.WordOrder = value;
                RefreshData();
            }
        }

        /// <summary>
        /// Receives each user-facing message through RaiseStatus; with no subscriber, messages are
        /// dropped.
        /// </summary>
        public event Action<string> Status;

        /// <summary>
        /// The combo box indices are set before BindEvents, so they do not fire ApplyArea or
        /// ApplyWordOrder. _area is assigned directly to match the preselected item. _rowCount is
        /// then replaced by the designer value of _numRows before the rows are built.
        /// </summary>
        public HexEditorControl()
        {
            InitializeComponent();
            _area = 3;
            _dbNumber = 1;
            _rowCount = 24;
            if (_cboArea.SelectedIndex < 0)
            {
                _cboArea.SelectedIndex = 3;
            }
            _cboQuickType.Items.Clear();
            _cboQuickType.Items.AddRange(MbDataTypes.Names);
            if (_cboQuickType.SelectedIndex < 0)
            {
                _cboQuickType.SelectedIndex = 3;
            }
            _cboWordOrder.Items.Clear();
            _cboWordOrder.Items.AddRange(MbWordOrders.Names);
            if (_cboWordOrder.SelectedIndex < 0)
            {
                _cboWordOrder.SelectedIndex = MbWordOrders.IndexOf(MbWordOrder.ABCD);
            }
            Ui.EnableDoubleBuffer(this, true);
            Ui.EnableDoubleBuffer(_grid, true);
            _rowCount = (int)_numRows.Value;
            BuildRows();
            BuildGridMenu();
            BindEvents();
            ApplyAreaView();
        }

        /// <summary>把当前内存块绑定后刷新一次。</summary>
        public void Init(PlcMemory memory)
        {
            // Passing null puts the control back into its do-nothing state, because RefreshData
            // and the bit and type writers check _memory first.
            _memory = memory;
            RefreshData();
        }

        /// <summary>从配置恢复寄存器类型表并刷新（清除时传空表）。</summary>
        public void InitRegisterTypes(List<RegisterTypeEntry> types)
        {
            // _nextOrder becomes the largest Order in the restored list, so a later
            // SetRegisterType outranks every restored entry. For orders 3 and 7 the next entry
            // gets 8; an empty or null list starts again at 1.
            _registerTypes = types ?? new List<RegisterTypeEntry>();
            _nextOrder = 0;
            foreach (RegisterTypeEntry entry in _registerTypes)
            {
                if (entry.Order > _nextOrder)
                {
                    _nextOrder = entry.Order;
                }
            }
            RefreshData();
        }

        /// <summary>取出当前的寄存器类型表用于持久化。</summary>
        public List<RegisterTypeEntry> GetRegisterTypes()
        {
            // Returns the live list, not a copy, so changes by the caller reach the grid on its
            // next refresh.
            return _registerTypes;
        }

        public byte Area => _area;
        /// <summary>
        /// Assigning DbNumber or Offset only stores the value; nothing is redrawn and _numOffset is
        /// not updated until another path calls RefreshData or SyncOffsetBox.
        /// </summary>
        public int DbNumber
        {
            get => _dbNumber;
            set => _dbNumber = value;
        }
        public int Offset
        {
            get => _offset;
            set => _offset = value;
        }

        public bool AutoRefresh
        {
            get => _chkAuto.Checked;
            set => _chkAuto.Checked = value;
        }

        private void BindEvents()
        {
            // Handlers are attached after the constructor has preset the combo boxes, so those
            // presets run no refresh logic.
            _cboArea.SelectedIndexChanged += (_, _2) => ApplyArea();

            _numOffset.ValueChanged += (_, _2) =>
            {
                // Without this guard, SyncOffsetBox would start a nested refresh from inside
                // RefreshData.
                if (_syncingOffset)
                {
                    // 由 SyncOffsetBox 程序化写入时跳过。
                    return;
                }
                _offset = (int)_numOffset.Value;
                RefreshData();
                if (_grid.Rows.Count > 0)
                {
                    // Scrolls back to the first row so the new offset is shown at the top.
                    _grid.FirstDisplayedScrollingRowIndex = 0;
                }
            };
            _numRows.ValueChanged += (_, _2) =>
            {
                // Rows are rebuilt before RefreshData because RefreshData writes by row index up
                // to _rowCount and would run past a shorter grid.
                _rowCount = Math.Max(1, (int)_numRows.Value);
                BuildRows();
                RefreshData();
                if (_grid.Rows.Count > 0)
                {
                    _grid.FirstDisplayedScrollingRowIndex = 0;
                }
            };

            // Enter in the value box runs the same quick write as the button.
            _txtQuickValue.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    QuickWrite();
                }
            };
            _btnRefresh.Click += (_, _2) => RefreshData();
            _btnFill.Click += (_, _2) => FillBlock();
            _btnImport.Click += (_, _2) => ImportBinary();
            _btnExport.Click += (_, _2) => ExportBinary();
            _btnQuickWrite.Click += (_, _2) => QuickWrite();
            _grid.CellEndEdit += Grid_CellEndEdit;
            _grid.CellClick += Grid_CellClick;
            _grid.CellMouseDown += Grid_CellMouseDown;
            _grid.CellPainting += Grid_CellPainting;
            _grid.EditingControlShowing += Grid_EditingControlShowing;
            _cboWordOrder.SelectedIndexChanged += (_, _2) => ApplyWordOrder();
        }

        /// <summary>
        /// Creates _rowCount rows holding address labels and "0" placeholders; real values appear
        /// only after RefreshData.
        /// </summary>
        private void BuildRows()
        {
            _grid.Rows.Clear();
            _grid.Rows.Add(_rowCount);
            for (int r = 0; r < _rowCount; r++)
            {
                _grid.Rows[r].Cells[0].Value = FormatAddress(_offset + r * 10);
                for (int c = 0; c < 10; c++)
                {
                    _grid.Rows[r].Cells[c + 1].Value = "0";
                }
            }
        }

        /// <summary>
        /// Menu clicks act on _menuTargetRegister, which the right-click handlers set before the
        /// menu opens.
        /// </summary>
        private void BuildGridMenu()
        {
            _gridMenu = new ContextMenuStrip();
            _grid.ContextMenuStrip = _gridMenu;
            // Visibility and enabled state are recomputed on each opening, so the menu follows the
            // current area.
            _gridMenu.Opening += (_, e) => UpdateGridMenuState();

            _menuBitHint = new ToolStripMenuItem("\u8868\u683C\u5f53\u524d\u4E3A\u4F4D/\u7EDF\u4E00\u533A\uFF0C\u7528\u4E0A\u65B9\u5DE5\u5177\u680F\u5199\u5165");
            // A disabled hint item that UpdateGridMenuState shows only in bit view.
            _menuBitHint.Enabled = false;
            _menuBitHint.Visible = false;
            _gridMenu.Items.Add(_menuBitHint);

            _mnuBitOn = new ToolStripMenuItem("\u7F6E\u4F4D\uFF08\u5199\u5165 1\uFF09");
            // The mode argument of WriteSingleBit: 0 writes 1, 1 writes 0, 2 inverts the current
            // bit.
            _mnuBitOn.Click += (_, _2) => WriteSingleBit(0);
            _gridMenu.Items.Add(_mnuBitOn);
            _mnuBitOff = new ToolStripMenuItem("\u590d\u4f4d\uFF08\u5199\u5165 0\uFF09");
            _mnuBitOff.Click += (_, _2) => WriteSingleBit(1);
            _gridMenu.Items.Add(_mnuBitOff);
            _mnuBitToggle = new ToolStripMenuItem("\u53D6\u53CD");
            _mnuBitToggle.Click += (_, _2) => WriteSingleBit(2);
            _gridMenu.Items.Add(_mnuBitToggle);

            _gridMenu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem clearOne = new ToolStripMenuItem("\u9000\u51FA\u6570\u636E\u7C7B\u578B\uFF08\u91CA\u653E\u5BF9\u5E94\u7684\u5BC4\u5B58\u5668\u540D\uFF09");
            clearOne.Click += (_, _2) => ResetRegisterType();
            _gridMenu.Items.Add(clearOne);
            _gridMenu.Items.Add(new ToolStripSeparator());

            // Each fixed type is registered with length 1; the register span comes later from
            // MbDataTypes.RegisterCount for the type.
            AddTypeMenu("Word\uFF08\u65E0\u7B26\u53F7 16 \u4F4D\uFF09", MbDataType.Word, 1);
            AddTypeMenu("Int\uFF08\u7B26\u53F7 16 \u4F4D\uFF09", MbDataType.Int, 1);

            AddTypeMenu("DWORD\uFF08\u65E0\u7B26\u53F7 32 \u4F4D\uFF3B2 \u4E2A\u5BC4\u5B58\u5668\uFF3D\uFF09", MbDataType.DWord, 1);
            AddTypeMenu("DInt\uFF08\u7B26\u53F7 32 \u4F4D\uFF3B2 \u4E2A\u5BC4\u5B58\u5668\uFF3D\uFF09", MbDataType.DInt, 1);
            AddTypeMenu("Real\uFF08\u6D6E\u70B9 32 \u4F4D IEEE 754\uFF3B2 \u4E2A\u5BC4\u5B58\u5668\uFF3D\uFF09", MbDataType.Real, 1);
            AddTypeMenu("UInt64\uFF08\u65E0\u7B26\u53F7 64 \u4F4D\uFF3B4 \u4E2A\u5BC4\u5B58\u5668\uFF3D\uFF09", MbDataType.UInt64, 1);
            AddTypeMenu("Int64\uFF08\u7B26\u53F7 64 \u4F4D\uFF3B4 \u4E2A\u5BC4\u5B58\u5668\uFF3D\uFF09", MbDataType.Int64, 1);
            AddTypeMenu("LReal\uFF08\u53CC\u7CBE\u5EA6\u6D6E\u70B9 64 \u4F4D\uFF3B4 \u4E2A\u5BC4\u5B58\u5668\uFF3D\uFF09", MbDataType.LReal, 1);

            ToolStripMenuItem mnuCustomLen = new ToolStripMenuItem("\u81EA\u5B9A\u4E49\u957F\u5EA6\uFF08\u5B57\u7B26\u6217\uFF0C\u6309\u5B57\u8282/\u5B57\uFF09");
            // Each entry becomes the String length stored in the type entry, which decides how
            // many registers the entry covers.
            int[] customLens = { 4, 8, 16, 32 };
            foreach (int len in customLens)
            {
                int capturedLen = len;
                ToolStripMenuItem sub = new ToolStripMenuItem("String(" + capturedLen.ToString(CultureInfo.InvariantCulture) + " \u5B57\u620B)");
                sub.Click += (_, _2) => SetRegisterType(_menuTargetRegister, MbDataType.String, capturedLen);
                mnuCustomLen.DropDownItems.Add(sub);
            }
            _gridMenu.Items.Add(mnuCustomLen);

            ToolStripMenuItem mnuCustomBits = new ToolStripMenuItem("\u81EA\u5B9A\u4E49\u4F4D\u5BBD\uFF08\u4F4D\u5B57\u6BB5\uFF09");
            int[] customBits = { 2, 4, 8 };
            string[] customBitLabels =
            {
                "Bit2  \u4F4D2\uFF08\u9AD82\u4F4D\uFF0C\u6E05\u9664/\u8BFB\u53D63\u4F4D\u8BED\u610F\uFF09",
                "Bit4  \u4F4D4\uFF08\u9AD84\u4F4D\uFF0C\u6E05\u9664/\u83B7\u5F974\u4F4D\uFF09",
                "Bit8  \u4F4D8\uFF08\u9AD88\u4F4D\uFF0C\u6E05\u9664/\u83B7\u5F978\u4F4D\uFF09"
            };
            for (int i = 0; i < customBits.Length; i++)
            {
                // Copying customBits[i] into a local gives each click handler its own value; a
                // lambda capturing the for-loop variable i would read it only after the loop has
                // ended.
                int bytes = customBits[i];
                ToolStripMenuItem sub = new ToolStripMenuItem(customBitLabels[i]);
                sub.Click += (_, _2) => SetRegisterType(_menuTargetRegister, MbDataType.Binary, bytes);
                mnuCustomBits.DropDownItems.Add(sub);
            }
            _gridMenu.Items.Add(mnuCustomBits);

            _gridMenu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem clearAll = new ToolStripMenuItem("\u6E05\u9664\u5168\u90E8\u5BC4\u5B58\u5668\u6570\u636E\u7C7B\u578B");
            clearAll.Click += (_, _2) => ClearAllRegisterTypes();
            _gridMenu.Items.Add(clearAll);
        }

        /// <summary>
        /// The lambda reads _menuTargetRegister when it is clicked, not when the item is built, so
        /// one item serves any right-clicked cell.
        /// </summary>
        private void AddTypeMenu(string text, MbDataType type, int length)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Click += (_, _2) => SetRegisterType(_menuTargetRegister, type, length);
            _gridMenu.Items.Add(item);
        }

        private void Grid_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }
            // 如果单元格仍处于编辑态，先退出编辑，
            // 再让 DataGridView 用正确的坐标点弹出菜单。
            if (_grid.IsCurrentCellInEditMode)
            {
                // Errors from CancelEdit are swallowed so that a failed cancel cannot stop the
                // menu target from being recorded.
                try { _grid.CancelEdit(); } catch { }
            }

            // A header row or the address column gives -1, which SetRegisterType, WriteSingleBit
            // and ResetRegisterType treat as no target.
            if (e.RowIndex < 0 || e.ColumnIndex < 1 || e.ColumnIndex > 10)
            {
                _menuTargetRegister = -1;
                return;
            }
            // Worked example: _offset 20, row 2, grid column 4 gives 20 + 20 + 3 = register 43.
            _menuTargetRegister = _offset + e.RowIndex * 10 + (e.ColumnIndex - 1);
        }

        /// <summary>
        /// The grid reuses one editing TextBox, so removing the handler before adding it keeps
        /// exactly one subscription however often editing starts.
        /// </summary>
        private void Grid_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            // 编辑框显示时接管右键菜单，使编辑状态下右键同样能定位目标寄存器。
            if (e.Control is TextBox txt)
            {
                txt.ContextMenuStrip = _gridMenu;
                txt.MouseDown -= EditControl_MouseDown;
                txt.MouseDown += EditControl_MouseDown;
            }
        }

        /// <summary>
        /// During an edit the mouse event belongs to the TextBox, so the target is taken from the
        /// grid's current cell, using the same formula as Grid_CellMouseDown.
        /// </summary>
        private void EditControl_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }
            DataGridViewCell cell = _grid.CurrentCell;
            if (cell == null || cell.RowIndex < 0 || cell.ColumnIndex < 1 || cell.ColumnIndex > 10)
            {
                _menuTargetRegister = -1;
                return;
            }
            _menuTargetRegister = _offset + cell.RowIndex * 10 + (cell.ColumnIndex - 1);
        }

        /// <summary>
        /// Works only in bit view with memory attached; a target outside BitLimitOf reports a
        /// status and writes nothing.
        /// </summary>
        private void WriteSingleBit(int mode)
        {
            if (!IsBitView || _memory == null)
            {
                return;
            }
            if (_menuTargetRegister < 0 || _menuTargetRegister >= _memory.BitLimitOf(_area))
            {
                RaiseStatus("\u65e0\u6548\u4f4d\u504f\u79fb");
                return;
            }
            // Mode 2 reads the bit and stores its inverse; otherwise the value is true only for
            // mode 0, so mode 1 and any other number write 0.
            bool v = mode == 2 ? !_memory.GetBit(_area, _menuTargetRegister) : mode == 0;
            _memory.SetBit(_area, _menuTargetRegister, v);
            _lastSnapshot = null;
            RefreshData();
            RaiseStatus("\u5df2\u5199\u5165 " + FormatAddress(_menuTargetRegister) + " = " + (v ? "1" : "0"));
        }

        /// <summary>
        /// In bit view only the bit items are enabled; every other item apart from separators,
        /// including the type and clear-all items, is disabled. Register view does the opposite.
        /// </summary>
        private void UpdateGridMenuState()
        {
            if (_gridMenu == null)
            {
                return;
            }
            bool bit = IsBitView;
            if (_menuBitHint != null)
            {
                _menuBitHint.Visible = bit;
            }
            if (_mnuBitOn != null)
            {
                _mnuBitOn.Visible = bit;
                _mnuBitOn.Enabled = bit;
            }
            if (_mnuBitOff != null)
            {
                _mnuBitOff.Visible = bit;
                _mnuBitOff.Enabled = bit;
            }
            if (_mnuBitToggle != null)
            {
                _mnuBitToggle.Visible = bit;
                _mnuBitToggle.Enabled = bit;
            }
            foreach (ToolStripItem it in _gridMenu.Items)
            {
                if (it == _menuBitHint || it == _mnuBitOn || it == _mnuBitOff || it == _mnuBitToggle)
                {
                    continue;
                }
                if (it is ToolStripSeparator)
                {
                    continue;
                }
                it.Enabled = !bit;
            }
        }

        /// <summary>
        /// Adds or updates the one entry whose Address equals reg. Memory is untouched; only how
        /// the registers are read and shown changes.
        /// </summary>
        private void SetRegisterType(int reg, MbDataType type, int length)
        {
            if (_memory == null || IsBitView)
            {
                RaiseStatus("\u8868\u683C\u5f53\u524d\u4E3A\u4F4D/\u7EDF\u4E00\u533A\uFF0C\u7528\u4E0A\u65B9\u5DE5\u5177\u680F\u5199\u5165");
                return;
            }
            // A target of -1 or one beyond LimitOf returns without a status message.
            if (reg < 0 || reg >= _memory.LimitOf(_area))
            {
                return;
            }
            RegisterTypeEntry existing = null;
            foreach (RegisterTypeEntry entry in _registerTypes)
            {
                if (entry.Address == reg)
                {
                    existing = entry;
                    break;
                }
            }
            // The order is raised on every call, including re-typing an existing entry, so the
            // latest setting wins wherever ranges overlap in EffectiveAt.
            _nextOrder++;
            if (existing == null)
            {
                existing = new RegisterTypeEntry(reg, type, length, _nextOrder);
                _registerTypes.Add(existing);
            }
            else
            {
                existing.DataType = type;
                existing.Length = length;
                existing.Order = _nextOrder;
            }
            // RefreshData returns early while a cell is in edit mode, so the edit is closed first
            // or the new type would not show.
            if (_grid.IsCurrentCellInEditMode)
            {
                try { _grid.CancelEdit(); } catch { }
            }
            _lastSnapshot = null;
            RefreshData();
            RaiseStatus("\u5BC4\u5B58\u5668 " + FormatAddress(reg) + " = " + MbDataTypes.Name(type) +
                "\uFF08\u5360 " + existing.RegisterCount.ToString() + " \u4E2A\u5BC4\u5B58\u5668\uFF09");
        }

        /// <summary>
        /// Removes only an entry that starts at the target register; right-clicking inside another
        /// entry's range removes nothing, yet the status message still reports success.
        /// </summary>
        private void ResetRegisterType()
        {
            if (_menuTargetRegister < 0 || IsBitView)
            {
                return;
            }
            // At most one entry is removed, because SetRegisterType keeps a single entry per start
            // address.
            for (int i = 0; i < _registerTypes.Count; i++)
            {
                if (_registerTypes[i].Address == _menuTargetRegister)
                {
                    _registerTypes.RemoveAt(i);
                    break;
                }
            }
            if (_grid.IsCurrentCellInEditMode)
            {
                try { _grid.CancelEdit(); } catch { }
            }
            _lastSnapshot = null;
            RefreshData();
            RaiseStatus("\u5bC4\u5B58\u5668 " + FormatAddress(_menuTargetRegister) + " \u7C7B\u578B\u91CA\u653E\uFF08\u6E05\u9664\uFF09\u5B8C\u6210");
        }

        /// <summary>
        /// Unlike the single reset, this runs in bit view as well when called directly, although
        /// the menu disables it there.
        /// </summary>
        private void ClearAllRegisterTypes()
        {
            _registerTypes.Clear();
            if (_grid.IsCurrentCellInEditMode)
            {
                try { _grid.CancelEdit(); } catch { }
            }
            _lastSnapshot = null;
            RefreshData();
            RaiseStatus("\u5DF2\u5B8C\u5168\u6E05\u9664\u6240\u6709\u5BC4\u5B58\u5668\u6570\u636E\u7C7B\u578B");
        }

        /// <summary>查找生效条目（支持范围匹配，重叠时取最后设置的一条）；主地址 / 范围内的寄存器均返回该条。</summary>
        private RegisterTypeEntry EffectiveAt(int reg)
        {
            // Worked example: an entry at 10 spanning 4 registers covers 10 to 13; if an entry at
            // 12 has a higher Order, registers 12 and up within its span resolve to it. A null
            // result means plain Word.
            RegisterTypeEntry best = null;
            foreach (RegisterTypeEntry entry in _registerTypes)
            {
                if (entry.Address <= reg && reg < entry.Address + entry.RegisterCount)
                {
                    if (best == null || entry.Order > best.Order)
                    {
                        best = entry;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Draws the type's short name in the top-right corner of the cell where an entry starts;
        /// continuation cells already show their text from RefreshData.
        /// </summary>
        private void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (IsBitView || e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count
                || e.ColumnIndex < 1 || e.ColumnIndex > 10)
            {
                return;
            }
            int reg = _offset + e.RowIndex * 10 + (e.ColumnIndex - 1);
            RegisterTypeEntry effective = EffectiveAt(reg);

            // The whole cell is painted first and Handled is set afterwards; without Handled the
            // grid would paint the cell again over the hint.
            e.Paint(e.CellBounds, DataGridViewPaintParts.All);
            if (effective != null && effective.Address == reg)
            {
                string hint = MbDataTypes.ShortName(effective.DataType, effective.Length);
                // Font and brush are created and disposed on each cell paint, so the hint holds no
                // GDI objects between paints.
                using (Font hintFont = new Font("Segoe UI", 7f))
                using (Brush brush = new SolidBrush(Color.FromArgb(42, 108, 178)))
                {
                    SizeF sz = e.Graphics.MeasureString(hint, hintFont);
                    e.Graphics.DrawString(hint, hintFont, brush,
                        e.CellBounds.Right - sz.Width - 3, e.CellBounds.Top + 1);
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Reads the area code from the combo index, relabels the grid, and drops the old snapshot
        /// so bytes from the previous area are never compared.
        /// </summary>
        private void ApplyArea()
        {
            _area = MbDevices.CodeOfIndex(_cboArea.SelectedIndex);
            ApplyAreaView();
            _lastSnapshot = null;
            // If the current view would run past the new area's end it restarts at 0; with no
            // memory AreaLength is 0, so the offset always resets.
            if (_offset + _rowCount * 10 > AreaLength())
            {
                _offset = 0;
            }
            RefreshData();
            // RefreshData syncs the box only when it clamps, so this call also covers the reset to
            // 0 made just above.
            SyncOffsetBox();
            if (_grid.Rows.Count > 0)
            {
                _grid.FirstDisplayedScrollingRowIndex = 0;
            }
            RaiseStatus(IsBitView ? "\u5df2\u5207\u6362\u5230\u4f4d\u89c6\u56fe" : "\u5DF2\u5207\u6362\u5230\u5B57\u89C6\u56FE");
        }

        /// <summary>
        /// Bit view limits cell input to 5 characters and disables the type box; the quick-write
        /// fields are reset to the area's first shown address and a sample value.
        /// </summary>
        private void ApplyAreaView()
        {
            bool bit = IsBitView;
            _colAddr.HeaderText = "\u5730\u5740";
            DataGridViewTextBoxColumn[] cells = { _col0, _col1, _col2, _col3, _col4, _col5, _col6, _col7, _col8, _col9 };
            for (int i = 0; i < cells.Length; i++)
            {
                cells[i].HeaderText = i.ToString(CultureInfo.InvariantCulture);
                cells[i].MaxInputLength = bit ? 5 : 128;
            }
            if (_grid != null && _grid.Rows.Count > 0)
            {
                for (int r = 0; r < _grid.Rows.Count; r++)
                {
                    _grid.Rows[r].Cells[0].Value = FormatAddress(_offset + r * 10);
                }
            }
            _lblQuick.Text = bit ? "\u4F4D\u5730\u5740\uFF1A" : "\u5730\u5740\uFF1A";
            _btnQuickWrite.Text = bit ? "\u5199\u5165\u4F4D" : "\u5199\u5165";
            _cboQuickType.Enabled = !bit;
            _txtQuickAddress.Text = FormatAddress(_offset);
            _txtQuickValue.Text = bit ? "1, 0, 1" : "0";
            _numOffset.Increment = 10;
        }

        /// <summary>
        /// Negative input is shown as address 0. Worked example: 43 becomes the area's first name
        /// character followed by 00044, so numbering on screen starts at 1. Addresses of 99999 and
        /// above produce more than five digits.
        /// </summary>
        private string FormatAddress(int address)
        {
            if (address < 0)
            {
                address = 0;
            }
            return AreaDigit() + (address + 1).ToString("D5", CultureInfo.InvariantCulture);
        }

        /// <summary>把 <c>_offset</c> 同步到顶部偏移数值输入框 <c>_numOffset</c>（限制在其范围内，不触发偏移变更处理）。</summary>
        private void SyncOffsetBox()
        {
            if (_numOffset == null)
            {
                return;
            }
            // The value is clamped to the box range because assigning a NumericUpDown value
            // outside Minimum or Maximum throws.
            int clamped = _offset;
            if (clamped < (int)_numOffset.Minimum)
            {
                clamped = (int)_numOffset.Minimum;
            }
            if (clamped > (int)_numOffset.Maximum)
            {
                clamped = (int)_numOffset.Maximum;
            }
            // Equal values return early, so the guard flag and the ValueChanged handler are not
            // touched.
            if (_numOffset.Value == clamped)
            {
                return;
            }
            // The finally block resets the flag even if the assignment throws, so later user
            // changes to the offset are not ignored.
            _syncingOffset = true;
            try
            {
                _numOffset.Value = clamped;
            }
            finally
            {
                _syncingOffset = false;
            }
        }

        /// <summary>
        /// Returns 0 with no memory, which callers treat as an empty area.
        /// </summary>
        private int AreaLength()
        {
            if (_memory == null)
            {
                return 0;
            }
            int limit = _memory.LimitOf(_area);
            if (!IsBitView)
            {
                return limit;
            }
            return limit;
        }

        /// <summary>重读当前存储区内容并填充网格。</summary>
        public void RefreshData()
        {
            if (_memory == null)
            {
                return;
            }
            // Skipping the refresh while editing keeps the user's typing from being overwritten;
            // callers that need a redraw cancel the edit first.
            if (_grid == null || _grid.IsCurrentCellInEditMode)
            {
                return;
            }
            byte[] snap = _memory.Snapshot(_area, _dbNumber);
            if (snap == null)
            {
                RaiseStatus("\u8BFB\u53D6\u5931\u8D25\uFF08\u6570\u636E\u5757\u4E0D\u5B58\u5728\u6216\u5927\u5C0F\u4E0D\u8DB3\uFF09");
                return;
            }
            int len = AreaLength();
            // Keeps the whole view inside the area and aligned to 10. Worked example: length 1005,
            // 24 rows, offset 900 gives 1005 - 240 = 765, rounded down to 760. An area shorter
            // than the view gives 0.
            if (_offset + _rowCount * 10 > len)
            {
                _offset = Math.Max(0, len - _rowCount * 10);
                _offset = (_offset / 10) * 10;
                SyncOffsetBox();
            }
            try { _grid.SuspendLayout(); } catch { }
            for (int r = 0; r < _rowCount; r++)
            {
                int rowBase = _offset + r * 10;
                _grid.Rows[r].Cells[0].Value = FormatAddress(rowBase);
                for (int c = 0; c < 10; c++)
                {
                    int reg = rowBase + c;
                    DataGridViewCell gc = _grid.Rows[r].Cells[c + 1];
                    if (IsBitView)
                    {
                        // Cells past the area's limit read as 0 instead of calling GetBit out of
                        // range.
                        bool on = reg < len && _memory.GetBit(_area, reg);
                        gc.Value = on ? "1" : "0";
                        gc.ReadOnly = false;
                        gc.Style.ForeColor = on ? Color.FromArgb(21, 101, 192) : Color.FromArgb(110, 120, 135);
                        // A bit is tinted only when a previous snapshot exists and the live bit
                        // differs from that snapshot's bit.
                        bool bitChanged = _lastSnapshot != null
                            && reg < _memory.BitLimitOf(_area)
                            && _memory.GetBit(_area, reg) != BitFromSnapshot(_lastSnapshot, reg);
                        gc.Style.BackColor = bitChanged ? Ui.Changed : (on ? CoilOnColor : CoilOffColor);
                        continue;
                    }

                    // 寄存器单元：寄存器类型视图
                    int regByte = reg;
                    RegisterTypeEntry effective = EffectiveAt(regByte);
                    MbDataType effectiveType = effective == null ? MbDataType.Word : effective.DataType;
                    int effectiveLength = effective == null ? 1 : effective.Length;
                    int regCount = MbDataTypes.RegisterCount(effectiveType, effectiveLength);
                    int regByteIdx = regByte * 2;
                    int regByteLen = regCount * 2;

                    // A value that would run past the snapshot end leaves the cell blank, greyed
                    // and read-only instead of being decoded partially.
                    if (regByteIdx + regByteLen > snap.Length)
                    {
                        gc.Value = "";
                        gc.ReadOnly = true;
                        gc.Style.BackColor = Color.FromArgb(244, 246, 249);
                        gc.Style.ForeColor = Color.FromArgb(160, 168, 180);
                        continue;
                    }

                    // 含在多寄存器类型范围内但不是主地址的寄存器
                    if (effective != null && effective.Address != regByte)
                    {
                        gc.Value = "\u2190" + MbDataTypes.ShortName(effective.DataType, effective.Length)
                            + " @ " + effective.Address.ToString();
                        gc.ReadOnly = true;
                        gc.Style.BackColor = Color.FromArgb(244, 246, 249);
                        gc.Style.ForeColor = Color.FromArgb(150, 158, 170);
                        continue;
                    }

                    gc.ReadOnly = false;
                    // The value text comes from MbValueCodec using the type, length and current
                    // word order, so changing any of these changes what is shown.
                    gc.Value = MbValueCodec.Read(_memory, MakeAddress(regByte), effectiveType, effectiveLength, false, null, _wordOrder);
                    gc.Style.ForeColor = Color.FromArgb(38, 46, 58);
                    // The whole byte span of the value is compared, so a change in any covered
                    // register tints the start cell.
                    bool regChanged = BytesDiffer(_lastSnapshot, snap, regByteIdx, regByteLen);
                    gc.Style.BackColor = regChanged ? Ui.Changed : Color.White;
                }
            }
            try { _grid.ResumeLayout(); } catch { }
            // Stored last, so the next refresh compares against what this one showed.
            _lastSnapshot = snap;
        }

        /// <summary>
        /// Bits are packed least-significant first. Worked example: bit 11 is in byte 1 under mask
        /// 1 &lt;&lt; 3 = 8. A missing snapshot or an index past its end reads as false.
        /// </summary>
        private static bool BitFromSnapshot(byte[] snap, int bitIndex)
        {
            int byteIndex = bitIndex >> 3;
            if (snap == null || byteIndex < 0 || byteIndex >= snap.Length)
            {
                return false;
            }
            return (snap[byteIndex] & (1 << (bitIndex & 7))) != 0;
        }

        /// <summary>
        /// Any missing snapshot, empty span or span past either array's end counts as unchanged, so
        /// no tint is shown after a reset.
        /// </summary>
        private static bool BytesDiffer(byte[] oldSnap, byte[] newSnap, int start, int length)
        {
            if (oldSnap == null || newSnap == null || start < 0 || length <= 0)
            {
                return false;
            }
            if (start + length > oldSnap.Length || start + length > newSnap.Length)
            {
                return false;
            }
            for (int i = 0; i < length; i++)
            {
                if (oldSnap[start + i] != newSnap[start + i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// ByteOffset carries the register index, not a byte count, and BitIndex -1 marks a
        /// whole-value address; Raw is the area label followed by that index.
        /// </summary>
        private MbAddress MakeAddress(int register)
        {
            return new MbAddress
            {
                Area = _area,
                DbNumber = 0,
                ByteOffset = register,
                BitIndex = -1,
                Raw = AreaLabel() + register.ToString(CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// After any rejected edit RefreshData runs again, so the cell goes back to the value held
        /// in memory.
        /// </summary>
        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex < 1 || e.ColumnIndex > 10)
            {
                return;
            }
            int reg = _offset + e.RowIndex * 10 + (e.ColumnIndex - 1);
            string raw = Convert.ToString(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value).Trim();
            if (!IsBitView)
            {
                RegisterTypeEntry effective = EffectiveAt(reg);
                // Editing a continuation cell is refused and points to the entry's start address
                // instead.
                if (effective != null && effective.Address != reg)
                {
                    RaiseStatus("\u5BFC\u51FA\u7684\u6570\u636E\u7C7B\u578B\u4ECE " + FormatAddress(effective.Address)
                        + " 起，请在该地址上编辑");
                    RefreshData();
                    return;
                }
                MbDataType dataType = effective == null ? MbDataType.Word : effective.DataType;
                int length = effective == null ? 1 : effective.Length;
                // Untyped registers are written as a one-register Word; a false return from the
                // codec leaves the cell to be redrawn from memory.
                if (!MbValueCodec.Write(_memory, MakeAddress(reg), dataType, length, false, raw, null, _wordOrder))
                {
                    RaiseStatus("\u8BFB\u5199\u5931\u8D25\uFF1A\u8BF7\u68C0\u67E5\u8F93\u5165\u683C\u5F0F");
                    RefreshData();
                    return;
                }
                RaiseStatus("\u5df2\u5199\u5165 " + FormatAddress(reg) + " = " + raw);
                _lastSnapshot = null;
                RefreshData();
                return;
            }
            bool v;
            // Accepts 1, true, text starting with "1:" or with the filled marker character; the
            // matching set for 0 follows. Anything else is rejected without writing.
            if (raw == "1" || raw.StartsWith("1:", StringComparison.OrdinalIgnoreCase)
                || raw.StartsWith("\x25CF", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase))
            {
                v = true;
            }
            else if (raw == "0" || raw.StartsWith("0:", StringComparison.OrdinalIgnoreCase)
                     || raw.StartsWith("\x25CB", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase))
            {
                v = false;
            }
            else
            {
                RaiseStatus("\u4F4D\u8F93\u5165\u65E0\u6548\uFF08\u63A5\u53D7 1/0, true/false, \u25CF/\u25CB\uFF09");
                RefreshData();
                return;
            }
            // Checked after parsing, so input that is both invalid and out of range reports only
            // the parse error.
            if (reg >= _memory.BitLimitOf(_area))
            {
                RaiseStatus("\u4F4D\u5730\u5740\u8D85\u51FA\u5F53\u524D\u533A\u5927\u5C0F");
                RefreshData();
                return;
            }
            _memory.SetBit(_area, reg, v);
            RaiseStatus("\u5df2\u5199\u5165 " + FormatAddress(reg) + " = " + (v ? "1" : "0"));
            _lastSnapshot = null;
            RefreshData();
        }

        /// <summary>
        /// Clicking the address column selects the row's first register; the quick address box is
        /// read-only and is filled only from code like this.
        /// </summary>
        private void Grid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }
            int col = (e.ColumnIndex >= 1 && e.ColumnIndex <= 10) ? e.ColumnIndex - 1 : 0;
            int reg = _offset + e.RowIndex * 10 + col;
            _txtQuickAddress.Text = FormatAddress(reg);
        }

        private string AreaLabel()
        {
            return MbDevices.NameOf(_area);
        }

        /// <summary>
        /// The first character of the area box text ("4x 保持寄存器") becomes the address prefix; an
        /// empty name gives "0".
        /// </summary>
        private string AreaDigit()
        {
            string name = _cboArea.Text;
            return name.Length > 0 ? name.Substring(0, 1) : "0";
        }

        /// <summary>应用字顺序下拉框的选择。</summary>
        private void ApplyWordOrder()
        {
            // A cleared selection keeps the previous order.
            if (_cboWordOrder.SelectedIndex < 0)
            {
                return;
            }
            _wordOrder = MbWordOrders.At(_cboWordOrder.SelectedIndex);
            MbValueCodec.WordOrder = _wordOrder;
            RefreshData();
            RaiseStatus("Word \u987A\u5E8F\u5DF2\u5207\u6362\u4E3A " + MbWordOrders.NameOf(_wordOrder));
        }

        /// <summary>
        /// Parses the start address, splits the value text on spaces, commas, semicolons, tabs and
        /// line breaks, then hands the items to the bit or register writer.
        /// </summary>
        private void QuickWrite()
        {
            if (_memory == null)
            {
                RaiseStatus("\u672A\u4F20\u5165\u5B58\u50A8\u533A");
                return;
            }
            int start;
            string err;
            // An address error shows a message box and writes nothing.
            if (!TryParseQuickStart(_txtQuickAddress.Text, out start, out err))
            {
                MessageBox.Show(this, err, "\u5730\u5740\uFF1A\u683C\u5F0F\u9519\u8BEF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string[] parts = (_txtQuickValue.Text ?? "").Split(new[] { ' ', ',', ';', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                MessageBox.Show(this, "\u586b\u64cd\u72b6\u6001\uff1a\u8f93\u5165\u683C\u5F0F\u9519\u8BEF\uFF08\u6BCF\u9879\u7528\u7A7A\u683C / \u9017\u53F7 / \u5206\u884C\u5206\u9694\uFF0C\u9879\u6CBF\u4F4D/\u5B8C\u6210\u540E\u9012\u8FDB\uFF09", "\u5730\u5740\uFF1A\u683C\u5F0F\u9519\u8BEF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (IsBitView)
            {
                WriteCoils(start, parts);
            }
            else
            {
                WriteRegisters(start, parts);
            }
        }

        /// <summary>解析快速写入「起始号」：纯数字 = 偏移（6 位且前缀属于当前存储区时按五位地址解析）；非数字 → 按地址语法解析。</summary>
        private bool TryParseQuickStart(string text, out int start, out string error)
        {
            start = -1;
            error = "";
            string trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0)
            {
                error = "地址为空，请输入 " + FormatAddress(_offset)
                    + " 类格式的五位地址，或改用偏移号（例如：10 或 0x100）。";
                return false;
            }

            bool isDecimal = true;
            foreach (char c in trimmed)
            {
                if (!char.IsDigit(c))
                {
                    isDecimal = false;
                    break;
                }
            }
            if (isDecimal)
            {
                int dec;
                if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out dec) || dec < 0)
                {
                    error = "偏移号必须为非负整数：当前输入为「" + trimmed + "」。请输入 "
                        + FormatAddress(_offset) + " 类格式的五位地址，或改用偏移号（例如：10 或 0x100）。";
                    return false;
                }
                // Worked example: "400044" in an area whose prefix is 4 gives 44 - 1 = 43. "10"
                // gives 10. A six-digit text whose prefix digit is 2 is read as a plain index.
                if (trimmed.Length == 6)
                {
                    char cc = trimmed[0];
                    if (cc == '0' || cc == '1' || cc == '3' || cc == '4')
                    {
                        if (trimmed.Substring(0, 1) != AreaDigit())
                        {
                            error = "地址 " + trimmed + "（「" + cc.ToString()
                                + "」前缀）与当前存储标识符「" + AreaLabel()
                                + "」不同。请切换上方存储区，或输入「" + AreaDigit()
                                + "」开头的地址。地址前缀：1 输入 / 0 输出 / 3 中间 / 4 数据块。";
                            return false;
                        }
                        int addr = int.Parse(trimmed.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture);
                        // The five-digit part is 1-based, so 00000 is rejected instead of becoming
                        // -1.
                        if (addr < 1)
                        {
                            error = "地址从 " + AreaDigit() + "00001 起；输入 " + trimmed + " 无效。";
                            return false;
                        }
                        start = addr - 1;
                        return true;
                    }
                }
                start = dec;
                return true;
            }

            MbAddress parsed;
            string pErr;
            // Text that is not all digits goes to MbAddress.TryParse; it must name the current
            // area and carry no bit number.
            if (!MbAddress.TryParse(trimmed, out parsed, out pErr))
            {
                error = "地址解析失败：" + pErr + "。请输入 " + FormatAddress(_offset)
                    + " 类格式的五位地址，或改用偏移号（例如：10 或 0x100）。";
                return false;
            }
            if (parsed.Area != _area)
            {
                error = "地址 " + parsed.ToDisplay() + "（「" + MbDevices.NameOf(parsed.Area)
                    + "」区）与当前存储标识符「" + AreaLabel() + "」不同。请切换上方存储区，或输入「"
                    + AreaLabel() + "」区的地址。";
                return false;
            }
            if (parsed.BitIndex >= 0)
            {
                error = "快速写入的起始号是字节偏移，请填字节地址（如：10），无需带位号。";
                return false;
            }
            start = parsed.ByteOffset;
            return true;
        }

        /// <summary>
        /// All items are parsed before anything is written, so one bad item leaves memory
        /// untouched. The range check is also done before the first write.
        /// </summary>
        private void WriteCoils(int start, string[] parts)
        {
            bool[] bits = new bool[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string raw = parts[i].Trim();
                if (raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("1:", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("\u25CF", StringComparison.OrdinalIgnoreCase))
                {
                    bits[i] = true;
                }
                else if (raw == "0" || string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("0:", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("\u25CB", StringComparison.OrdinalIgnoreCase))
                {
                    bits[i] = false;
                }
                else
                {
                    MessageBox.Show(this, "\u7b2c " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 项「" + raw + "」不是有效的位值（接受 1/0, true/false, \u25CF/\u25CB）",
                        "\u4F4D\u5730\u5740\uFF1A", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            int total = _memory.BitLimitOf(_area);
            // Worked example: a limit of 100 bits, start 98 and 3 values gives 101 > 100, so the
            // write is refused.
            if (start + bits.Length > total)
            {
                MessageBox.Show(this, "超出范围：起始地址 " + FormatAddress(start) + " + " + bits.Length.ToString(CultureInfo.InvariantCulture) + " 个位 > 最大地址 " + FormatAddress(total - 1) + "。",
                    "\u4F4D\u5730\u5740\uFF1A", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            for (int i = 0; i < bits.Length; i++)
            {
                _memory.SetBit(_area, start + i, bits[i]);
            }
            _lastSnapshot = null;
            RefreshData();
            RaiseStatus("\u5DF2\u5199\u5165 " + bits.Length.ToString(CultureInfo.InvariantCulture) + " 个位，从 " + FormatAddress(start) + " 到 " + FormatAddress(start + bits.Length - 1));
        }

        /// <summary>寄存器单元快速批量写入。</summary>
        private void WriteRegisters(int start, string[] parts)
        {
            // The combo index is cast directly to MbDataType, so the item order in the combo box
            // must follow the enum. With no selection, Word is used.
            int typeIdx = _cboQuickType.SelectedIndex;
            MbDataType type = typeIdx >= 0 ? (MbDataType)typeIdx : MbDataType.Word;
            // This length matters only for Binary and String, yet it is passed for every type, and
            // RegisterCount decides the register step between items.
            int strLength = type == MbDataType.Binary ? 2 : 16;
            int regCount = MbDataTypes.RegisterCount(type, strLength);
            int limit = _memory.LimitOf(_area);
            // Worked example: 2 registers per item, 3 items from 98 with a limit of 100 need 98 +
            // 6 = 104 > 100, so the write is refused.
            if (start + parts.Length * regCount > limit)
            {
                MessageBox.Show(this, "超出范围：起始地址 " + FormatAddress(start) + " + " + parts.Length.ToString(CultureInfo.InvariantCulture) + " 个 " + MbDataTypes.Name(type) + "（每个占 " + regCount.ToString(CultureInfo.InvariantCulture) + " 个寄存器）超出存储区大小",
                    "\u5730\u5740\uFF1A", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            MbAddress addr = MakeAddress(start);
            int written = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                // One MbAddress is reused and moved by regCount for each item, with Raw rebuilt to
                // match.
                addr.ByteOffset = start + i * regCount;
                addr.Raw = AreaLabel() + addr.ByteOffset.ToString(CultureInfo.InvariantCulture);
                // Writing stops at the first item that fails to convert; items before it stay
                // written and are counted.
                if (!MbValueCodec.Write(_memory, addr, type, strLength, false, parts[i], null, _wordOrder))
                {
                    MessageBox.Show(this, "\u7b2c " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 项「" + parts[i] + "」无法转换为 " + MbDataTypes.Name(type) + "；从第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 项起未写入。",
                        "\u5730\u5740\uFF1A", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                }
                written++;
            }
            // When even the first item fails, the grid is not refreshed and no status is raised.
            if (written == 0)
            {
                return;
            }
            _lastSnapshot = null;
            RefreshData();
            RaiseStatus("\u5DF2\u5199\u5165 " + written.ToString(CultureInfo.InvariantCulture) + " \u4E2A " + MbDataTypes.Name(type) + " \u8D77\u59CB\u5730\u5740" + FormatAddress(start));
        }

        /// <summary>
        /// Repeats the byte pattern across the whole area from byte 0, whatever part is on screen.
        /// </summary>
        private void FillBlock()
        {
            byte[] bytes = ParseDecimalBytes(_txtFill.Text);
            if (bytes == null || bytes.Length == 0)
            {
                MessageBox.Show(this, "\u586b\u5145\u7684\u5341\u8FDB\u5236\u6570\u683C\u5F0F\u9519\u8BE0\uFF080-255 \u7684\u5341\u8FDB\u5236\u503C\uFF0C\u7528\u7A7A\u683C/\u9017\u53F7\u5206\u9694\uFF09",
                    "\u586b\u5145", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            byte[] total = _memory.Snapshot(_area, _dbNumber);
            if (total == null)
            {
                return;
            }
            byte[] buf = new byte[total.Length];
            for (int i = 0; i < buf.Length; i++)
            {
                // Worked example: pattern 1 2 over a 5-byte area gives 1 2 1 2 1.
                buf[i] = bytes[i % bytes.Length];
            }
            // PlcMemory.Write takes a bit offset and a bit length, so byte values are multiplied
            // by 8.
            _memory.Write(_area, _dbNumber, 0, buf.Length * 8, buf);
            _lastSnapshot = null;
            RefreshData();
            RaiseStatus("\u5DF2将字节模式 [" + string.Join(" ", bytes) + "] 填充至 " + AreaLabel());
        }

        /// <summary>
        /// Returns null when the text is empty or any token is not an integer from 0 to 255, so
        /// partial patterns are never used. Worked example: "0, 255" gives [0, 255]; "256" gives
        /// null.
        /// </summary>
        private static byte[] ParseDecimalBytes(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            string[] tokens = text.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                return null;
            }
            byte[] result = new byte[tokens.Length];
            for (int i = 0; i < tokens.Length; i++)
            {
                int v;
                if (!int.TryParse(tokens[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) || v < 0 || v > 255)
                {
                    return null;
                }
                result[i] = (byte)v;
            }
            return result;
        }

        /// <summary>
        /// Bit view turns the bit offset into a whole byte. Worked example: offset 24 gives byte 3.
        /// </summary>
        private int ByteOffsetOfView()
        {
            if (!IsBitView)
            {
                return _offset * 2;
            }
            return _offset / 8;
        }

        /// <summary>
        /// Writes the file's bytes at the view's byte offset; PlcMemory.Write takes bit units,
        /// hence off * 8 and bytes.Length * 8.
        /// </summary>
        private void ImportBinary()
        {
            int off = ByteOffsetOfView();
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "\u4E8C\u8FDB\u5236\u6587\u4EF6 (*.bin;*.dat)|*.bin;*.dat|\u6240\u6709\u6587\u4EF6 (*.*)|*.*";
                dlg.Title = "\u5C06\u5165 " + AreaLabel() + "\u8D77\u59CB\u504F\u79FB " + off.ToString(CultureInfo.InvariantCulture);
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                byte[] bytes;
                try { bytes = File.ReadAllBytes(dlg.FileName); }
                catch (IOException ex) { RaiseStatus("导入失败：" + ex.Message); return; }
                catch (UnauthorizedAccessException ex) { RaiseStatus("导入失败：" + ex.Message); return; }
                // A false return from Write means the data did not fit, and the grid is left as it
                // was.
                if (!_memory.Write(_area, _dbNumber, off * 8, bytes.Length * 8, bytes))
                {
                    MessageBox.Show(this, "\u5165\u5B58\u5931\u8D25\uFF08\u957F\u5EA6\u8D85\u8D8A\u5B58\u50A8\u533A\uFF09",
                        "导入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                _lastSnapshot = null;
                RefreshData();
                RaiseStatus("已导入 " + bytes.Length.ToString(CultureInfo.InvariantCulture) + " 字节 → " + AreaLabel() + "，起始偏移 " + off.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Saves the whole area snapshot, not just the rows on screen; the default file name is the
        /// area label with NUL characters removed.
        /// </summary>
        private void ExportBinary()
        {
            byte[] snap = _memory.Snapshot(_area, _dbNumber);
            if (snap == null)
            {
                return;
            }
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "\u4E8C\u8FDB\u5236\u6587\u4EF6 (*.bin;*.dat)|*.bin;*.dat|\u6240\u6709\u6587\u4EF6 (*.*)|*.*";
                dlg.FileName = AreaLabel().Replace("\u0000", "") + ".bin";
                dlg.Title = "\u7C37\u51FC\u5168\u90E8\u7C69\u821E\u9161\u03C0 " + snap.Length.ToString(CultureInfo.InvariantCulture) + " A";
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try { File.WriteAllBytes(dlg.FileName, snap); }
                catch (IOException ex) { RaiseStatus("导出失败：" + ex.Message); return; }
                catch (UnauthorizedAccessException ex) { RaiseStatus("导出失败：" + ex.Message); return; }
                RaiseStatus("已导出 " + snap.Length.ToString(CultureInfo.InvariantCulture) + " 字节 → " + dlg.FileName);
            }
        }

        private void RaiseStatus(string text)
        {
            // The delegate is copied to a local first, so a handler removed between the check and
            // the call cannot cause a null call.
            Action<string> handler = Status;
            if (handler != null)
            {
                handler(text);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Docking order matters here: the grid is added before the top bar and bottom panel, so it
        /// fills only the space they leave. The quick address box is read-only and is filled from
        /// code.
        /// </summary>
        private void InitializeComponent()
        {
            DataGridViewCellStyle alternatingStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle headerStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle defaultStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle addrStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle col0Style = new DataGridViewCellStyle();
            DataGridViewCellStyle col1Style = new DataGridViewCellStyle();
            DataGridViewCellStyle col2Style = new DataGridViewCellStyle();
            DataGridViewCellStyle col3Style = new DataGridViewCellStyle();
            DataGridViewCellStyle col4Style = new DataGridViewCellStyle();
            DataGridViewCellStyle col5Style = new DataGridViewCellStyle();
            DataGridViewCellStyle col6Style = new DataGridViewCellStyle();
            DataGridViewCellStyle col7Style = new DataGridViewCellStyle();
            DataGridViewCellStyle col8Style = new DataGridViewCellStyle();
            DataGridViewCellStyle col9Style = new DataGridViewCellStyle();
            _bar = new Panel();
            _lblArea = new Label();
            _cboArea = new ComboBox();
            _lblDb = new Label();
            label1 = new Label();
            _lblOffset = new Label();
            _numOffset = new NumericUpDown();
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
            _lblQuickAddr = new Label();
            _quick = new Panel();
            _lblQuick = new Label();
            _txtQuickAddress = new TextBox();
            _cboQuickType = new ComboBox();
            _txtQuickValue = new TextBox();
            _btnQuickWrite = new Button();
            _bar.SuspendLayout();
            ((ISupportInitialize)_numOffset).BeginInit();
            ((ISupportInitialize)_numRows).BeginInit();
            ((ISupportInitialize)_grid).BeginInit();
            _bottom.SuspendLayout();
            _quick.SuspendLayout();
            SuspendLayout();
            //
            // _bar
            //
            _bar.AutoScroll = true;
            _bar.BackColor = Color.FromArgb(247, 249, 252);
            _bar.Controls.Add(_lblArea);
            _bar.Controls.Add(_cboArea);
            _bar.Controls.Add(_lblDb);
            _bar.Controls.Add(label1);
            _bar.Controls.Add(_lblOffset);
            _bar.Controls.Add(_numOffset);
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
            _bar.Dock = DockStyle.Top;
            _bar.Location = new Point(0, 0);
            _bar.Name = "_bar";
            _bar.Padding = new Padding(6, 2, 6, 2);
            _bar.Size = new Size(1043, 47);
            _bar.TabIndex = 1;
            //
            // _lblArea
            //
            _lblArea.AutoSize = true;
            _lblArea.Font = new Font("微软雅黑", 9f);
            _lblArea.ForeColor = Color.FromArgb(38, 46, 58);
            _lblArea.Location = new Point(10, 13);
            _lblArea.Margin = new Padding(4, 6, 2, 2);
            _lblArea.Name = "_lblArea";
            _lblArea.Size = new Size(32, 17);
            _lblArea.TabIndex = 0;
            _lblArea.Text = "区域";
            _lblArea.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _cboArea
            //
            _cboArea.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboArea.Font = new Font("微软雅黑", 9f);
            _cboArea.Items.AddRange(new object[] { "0x 线圈", "1x 离散输入", "3x 输入寄存器", "4x 保持寄存器" });
            _cboArea.Location = new Point(48, 9);
            _cboArea.Margin = new Padding(2, 5, 4, 2);
            _cboArea.Name = "_cboArea";
            _cboArea.Size = new Size(116, 25);
            _cboArea.TabIndex = 1;
            //
            // _lblDb
            //
            _lblDb.AutoSize = true;
            _lblDb.Font = new Font("微软雅黑", 9f);
            _lblDb.ForeColor = Color.FromArgb(38, 46, 58);
            _lblDb.Location = new Point(144, 13);
            _lblDb.Margin = new Padding(4, 6, 2, 2);
            _lblDb.Name = "_lblDb";
            _lblDb.Size = new Size(0, 17);
            _lblDb.TabIndex = 2;
            _lblDb.TextAlign = ContentAlignment.MiddleLeft;
            _lblDb.Visible = false;
            //
            // label1
            //
            label1.AutoSize = true;
            label1.Font = new Font("微软雅黑", 9f);
            label1.ForeColor = Color.FromArgb(38, 46, 58);
            label1.Location = new Point(455, 11);
            label1.Margin = new Padding(4, 6, 2, 2);
            label1.Name = "label1";
            label1.Size = new Size(32, 17);
            label1.TabIndex = 4;
            label1.Text = "行数";
            label1.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _lblOffset
            //
            _lblOffset.AutoSize = true;
            _lblOffset.Font = new Font("微软雅黑", 9f);
            _lblOffset.ForeColor = Color.FromArgb(38, 46, 58);
            _lblOffset.Location = new Point(324, 11);
            _lblOffset.Margin = new Padding(4, 6, 2, 2);
            _lblOffset.Name = "_lblOffset";
            _lblOffset.Size = new Size(56, 17);
            _lblOffset.TabIndex = 4;
            _lblOffset.Text = "起始偏移";
            _lblOffset.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _numOffset
            //
            _numOffset.Font = new Font("微软雅黑", 9f);
            _numOffset.Increment = new decimal(new int[] { 10, 0, 0, 0 });
            _numOffset.Location = new Point(385, 8);
            _numOffset.Margin = new Padding(2, 5, 4, 2);
            _numOffset.Maximum = new decimal(new int[] { 1048576, 0, 0, 0 });
            _numOffset.Name = "_numOffset";
            _numOffset.Size = new Size(62, 23);
            _numOffset.TabIndex = 5;
            //
            // _numRows
            //
            _numRows.Font = new Font("微软雅黑", 9f);
            _numRows.Increment = new decimal(new int[] { 10, 0, 0, 0 });
            _numRows.Location = new Point(498, 8);
            _numRows.Margin = new Padding(2, 5, 4, 2);
            _numRows.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            _numRows.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            _numRows.Name = "_numRows";
            _numRows.Size = new Size(60, 23);
            _numRows.TabIndex = 6;
            _numRows.Value = new decimal(new int[] { 24, 0, 0, 0 });
            //
            // _btnRefresh
            //
            _btnRefresh.BackColor = Color.White;
            _btnRefresh.Cursor = Cursors.Hand;
            _btnRefresh.FlatAppearance.BorderColor = Color.FromArgb(220, 226, 234);
            _btnRefresh.FlatStyle = FlatStyle.Flat;
            _btnRefresh.Font = new Font("微软雅黑", 9f);
            _btnRefresh.ForeColor = Color.FromArgb(38, 46, 58);
            _btnRefresh.Location = new Point(566, 7);
            _btnRefresh.Margin = new Padding(2, 4, 4, 2);
            _btnRefresh.Name = "_btnRefresh";
            _btnRefresh.Size = new Size(58, 27);
            _btnRefresh.TabIndex = 7;
            _btnRefresh.Text = "刷新";
            _btnRefresh.UseVisualStyleBackColor = false;
            //
            // _chkAuto
            //
            _chkAuto.AutoSize = true;
            _chkAuto.Checked = true;
            _chkAuto.CheckState = CheckState.Checked;
            _chkAuto.Font = new Font("微软雅黑", 9f);
            _chkAuto.ForeColor = Color.FromArgb(38, 46, 58);
            _chkAuto.Location = new Point(634, 11);
            _chkAuto.Margin = new Padding(6, 8, 6, 2);
            _chkAuto.Name = "_chkAuto";
            _chkAuto.Size = new Size(75, 21);
            _chkAuto.TabIndex = 8;
            _chkAuto.Text = "自动刷新";
            //
            // _sep1
            //
            _sep1.BackColor = Color.FromArgb(220, 226, 234);
            _sep1.Location = new Point(712, 10);
            _sep1.Margin = new Padding(6, 7, 6, 2);
            _sep1.Name = "_sep1";
            _sep1.Size = new Size(1, 22);
            _sep1.TabIndex = 9;
            //
            // _lblFill
            //
            _lblFill.Font = new Font("微软雅黑", 9f);
            _lblFill.ForeColor = Color.FromArgb(38, 46, 58);
            _lblFill.Location = new Point(723, 9);
            _lblFill.Margin = new Padding(4, 6, 2, 2);
            _lblFill.Name = "_lblFill";
            _lblFill.Size = new Size(34, 24);
            _lblFill.TabIndex = 11;
            _lblFill.Text = "填充";
            _lblFill.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _txtFill
            //
            _txtFill.BorderStyle = BorderStyle.FixedSingle;
            _txtFill.Font = new Font("微软雅黑", 9f);
            _txtFill.Location = new Point(761, 10);
            _txtFill.Margin = new Padding(2, 5, 4, 2);
            _txtFill.Name = "_txtFill";
            _txtFill.Size = new Size(60, 23);
            _txtFill.TabIndex = 12;
            _txtFill.Text = "0";
            //
            // _btnFill
            //
            _btnFill.BackColor = Color.White;
            _btnFill.Cursor = Cursors.Hand;
            _btnFill.FlatAppearance.BorderColor = Color.FromArgb(220, 226, 234);
            _btnFill.FlatStyle = FlatStyle.Flat;
            _btnFill.Font = new Font("微软雅黑", 9f);
            _btnFill.ForeColor = Color.FromArgb(38, 46, 58);
            _btnFill.Location = new Point(827, 7);
            _btnFill.Margin = new Padding(2, 4, 4, 2);
            _btnFill.Name = "_btnFill";
            _btnFill.Size = new Size(59, 27);
            _btnFill.TabIndex = 13;
            _btnFill.Text = "执行填充";
            _btnFill.UseVisualStyleBackColor = false;
            //
            // _sep2
            //
            _sep2.BackColor = Color.FromArgb(220, 226, 234);
            _sep2.Location = new Point(891, 10);
            _sep2.Margin = new Padding(6, 7, 6, 2);
            _sep2.Name = "_sep2";
            _sep2.Size = new Size(1, 22);
            _sep2.TabIndex = 14;
            //
            // _btnImport
            //
            _btnImport.BackColor = Color.White;
            _btnImport.Cursor = Cursors.Hand;
            _btnImport.FlatAppearance.BorderColor = Color.FromArgb(220, 226, 234);
            _btnImport.FlatStyle = FlatStyle.Flat;
            _btnImport.Font = new Font("微软雅黑", 9f);
            _btnImport.ForeColor = Color.FromArgb(38, 46, 58);
            _btnImport.Location = new Point(901, 8);
            _btnImport.Margin = new Padding(2, 4, 4, 2);
            _btnImport.Name = "_btnImport";
            _btnImport.Size = new Size(63, 27);
            _btnImport.TabIndex = 17;
            _btnImport.Text = "导入";
            _btnImport.UseVisualStyleBackColor = false;
            //
            // _btnExport
            //
            _btnExport.BackColor = Color.White;
            _btnExport.Cursor = Cursors.Hand;
            _btnExport.FlatAppearance.BorderColor = Color.FromArgb(220, 226, 234);
            _btnExport.FlatStyle = FlatStyle.Flat;
            _btnExport.Font = new Font("微软雅黑", 9f);
            _btnExport.ForeColor = Color.FromArgb(38, 46, 58);
            _btnExport.Location = new Point(971, 8);
            _btnExport.Margin = new Padding(2, 4, 4, 2);
            _btnExport.Name = "_btnExport";
            _btnExport.Size = new Size(63, 27);
            _btnExport.TabIndex = 18;
            _btnExport.Text = "导出";
            _btnExport.UseVisualStyleBackColor = false;
            //
            // _lblWordOrder
            //
            _lblWordOrder.Font = new Font("微软雅黑", 9f);
            _lblWordOrder.ForeColor = Color.FromArgb(38, 46, 58);
            _lblWordOrder.Location = new Point(164, 10);
            _lblWordOrder.Name = "_lblWordOrder";
            _lblWordOrder.Size = new Size(34, 23);
            _lblWordOrder.TabIndex = 22;
            _lblWordOrder.Text = "字序";
            _lblWordOrder.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _cboWordOrder
            //
            _cboWordOrder.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboWordOrder.Font = new Font("微软雅黑", 9f);
            _cboWordOrder.Items.AddRange(new object[] { "ABCD", "CDAB", "BADC", "DCBA" });
            _cboWordOrder.Location = new Point(200, 7);
            _cboWordOrder.Name = "_cboWordOrder";
            _cboWordOrder.Size = new Size(116, 25);
            _cboWordOrder.TabIndex = 23;
            //
            // _grid
            //
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeColumns = false;
            _grid.AllowUserToResizeRows = false;
            alternatingStyle.BackColor = Color.FromArgb(251, 252, 254);
            _grid.AlternatingRowsDefaultCellStyle = alternatingStyle;
            _grid.BackgroundColor = Color.White;
            _grid.BorderStyle = BorderStyle.None;
            headerStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            headerStyle.BackColor = Color.FromArgb(240, 244, 249);
            headerStyle.Font = new Font("Segoe UI", 9f);
            headerStyle.ForeColor = Color.FromArgb(110, 120, 135);
            headerStyle.SelectionBackColor = Color.FromArgb(240, 244, 249);
            headerStyle.SelectionForeColor = Color.FromArgb(110, 120, 135);
            headerStyle.WrapMode = DataGridViewTriState.True;
            _grid.ColumnHeadersDefaultCellStyle = headerStyle;
            _grid.ColumnHeadersHeight = 26;
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _grid.Columns.AddRange(new DataGridViewColumn[] { _colAddr, _col0, _col1, _col2, _col3, _col4, _col5, _col6, _col7, _col8, _col9 });
            defaultStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            defaultStyle.BackColor = SystemColors.Window;
            defaultStyle.Font = new Font("Segoe UI", 9f);
            defaultStyle.ForeColor = Color.FromArgb(38, 46, 58);
            defaultStyle.SelectionBackColor = Color.FromArgb(198, 224, 255);
            defaultStyle.SelectionForeColor = Color.FromArgb(38, 46, 58);
            defaultStyle.WrapMode = DataGridViewTriState.False;
            _grid.DefaultCellStyle = defaultStyle;
            _grid.Dock = DockStyle.Fill;
            _grid.EditMode = DataGridViewEditMode.EditOnEnter;
            _grid.EnableHeadersVisualStyles = false;
            _grid.Font = new Font("Segoe UI", 9f);
            _grid.GridColor = Color.FromArgb(232, 236, 242);
            _grid.Location = new Point(0, 47);
            _grid.MultiSelect = false;
            _grid.Name = "_grid";
            _grid.RowHeadersVisible = false;
            _grid.RowTemplate.Height = 23;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.Size = new Size(1043, 566);
            _grid.TabIndex = 0;
            //
            // _colAddr
            //
            addrStyle.BackColor = Color.FromArgb(247, 249, 252);
            addrStyle.ForeColor = Color.FromArgb(110, 120, 135);
            addrStyle.SelectionBackColor = Color.FromArgb(247, 249, 252);
            _colAddr.DefaultCellStyle = addrStyle;
            _colAddr.HeaderText = "\u5730\u5740";
            _colAddr.Name = "_colAddr";
            _colAddr.ReadOnly = true;
            _colAddr.SortMode = DataGridViewColumnSortMode.NotSortable;
            _colAddr.Width = 80;
            //
            // _col0 … _col9
            //
            SetupValueColumn(_col0, col0Style, "0", "_col0");
            SetupValueColumn(_col1, col1Style, "1", "_col1");
            SetupValueColumn(_col2, col2Style, "2", "_col2");
            SetupValueColumn(_col3, col3Style, "3", "_col3");
            SetupValueColumn(_col4, col4Style, "4", "_col4");
            SetupValueColumn(_col5, col5Style, "5", "_col5");
            SetupValueColumn(_col6, col6Style, "6", "_col6");
            SetupValueColumn(_col7, col7Style, "7", "_col7");
            SetupValueColumn(_col8, col8Style, "8", "_col8");
            SetupValueColumn(_col9, col9Style, "9", "_col9");
            //
            // _bottom
            //
            _bottom.BackColor = Color.FromArgb(247, 249, 252);
            _bottom.Controls.Add(_quick);
            _bottom.Dock = DockStyle.Bottom;
            _bottom.Location = new Point(0, 613);
            _bottom.Name = "_bottom";
            _bottom.Padding = new Padding(8, 4, 8, 4);
            _bottom.Size = new Size(1043, 46);
            _bottom.TabIndex = 2;
            //
            // _lblQuickAddr
            //
            _lblQuickAddr.Font = new Font("微软雅黑", 9f);
            _lblQuickAddr.ForeColor = Color.FromArgb(38, 46, 58);
            _lblQuickAddr.Location = new Point(96, 6);
            _lblQuickAddr.Margin = new Padding(2, 6, 2, 2);
            _lblQuickAddr.Name = "_lblQuickAddr";
            _lblQuickAddr.Size = new Size(60, 24);
            _lblQuickAddr.TabIndex = 1;
            _lblQuickAddr.Text = "起始地址";
            _lblQuickAddr.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _quick
            //
            _quick.Controls.Add(_lblQuick);
            _quick.Controls.Add(_lblQuickAddr);
            _quick.Controls.Add(_txtQuickAddress);
            _quick.Controls.Add(_cboQuickType);
            _quick.Controls.Add(_txtQuickValue);
            _quick.Controls.Add(_btnQuickWrite);
            _quick.Dock = DockStyle.Bottom;
            _quick.Location = new Point(8, 28);
            _quick.Name = "_quick";
            _quick.Size = new Size(1027, 38);
            _quick.TabIndex = 1;
            //
            // _lblQuick
            //
            _lblQuick.Font = new Font("微软雅黑", 9f);
            _lblQuick.ForeColor = Color.FromArgb(38, 46, 58);
            _lblQuick.Location = new Point(4, 6);
            _lblQuick.Margin = new Padding(4, 6, 2, 2);
            _lblQuick.Name = "_lblQuick";
            _lblQuick.Size = new Size(90, 24);
            _lblQuick.TabIndex = 0;
            _lblQuick.Text = "\u5730\u5740\uFF1A";
            _lblQuick.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _txtQuickAddress
            //
            _txtQuickAddress.BackColor = Color.FromArgb(247, 249, 252);
            _txtQuickAddress.BorderStyle = BorderStyle.FixedSingle;
            _txtQuickAddress.Font = new Font("微软雅黑", 9f);
            _txtQuickAddress.Location = new Point(158, 7);
            _txtQuickAddress.Margin = new Padding(2, 5, 4, 2);
            _txtQuickAddress.Name = "_txtQuickAddress";
            _txtQuickAddress.ReadOnly = true;
            _txtQuickAddress.Size = new Size(100, 23);
            _txtQuickAddress.TabIndex = 2;
            _txtQuickAddress.TabStop = false;
            _txtQuickAddress.Text = "400001";
            //
            // _cboQuickType
            //
            _cboQuickType.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboQuickType.Font = new Font("微软雅黑", 9f);
            _cboQuickType.Items.AddRange(new object[] { "Bool", "Byte", "Hex", "Word", "Int", "DWord", "DInt", "Real", "Int64", "LReal", "String", "Binary" });
            _cboQuickType.Location = new Point(262, 7);
            _cboQuickType.Margin = new Padding(2, 5, 4, 2);
            _cboQuickType.Name = "_cboQuickType";
            _cboQuickType.Size = new Size(150, 25);
            _cboQuickType.TabIndex = 3;
            //
            // _txtQuickValue
            //
            _txtQuickValue.BorderStyle = BorderStyle.FixedSingle;
            _txtQuickValue.Font = new Font("微软雅黑", 9f);
            _txtQuickValue.Location = new Point(420, 7);
            _txtQuickValue.Margin = new Padding(2, 5, 4, 2);
            _txtQuickValue.Name = "_txtQuickValue";
            _txtQuickValue.Size = new Size(336, 23);
            _txtQuickValue.TabIndex = 4;
            _txtQuickValue.Text = "0";
            //
            // _btnQuickWrite
            //
            _btnQuickWrite.BackColor = Color.FromArgb(42, 108, 178);
            _btnQuickWrite.Cursor = Cursors.Hand;
            _btnQuickWrite.FlatAppearance.BorderColor = Color.FromArgb(42, 108, 178);
            _btnQuickWrite.FlatStyle = FlatStyle.Flat;
            _btnQuickWrite.Font = new Font("微软雅黑", 9f, FontStyle.Bold);
            _btnQuickWrite.ForeColor = Color.White;
            _btnQuickWrite.Location = new Point(760, 6);
            _btnQuickWrite.Margin = new Padding(2, 4, 4, 2);
            _btnQuickWrite.Name = "_btnQuickWrite";
            _btnQuickWrite.Size = new Size(80, 27);
            _btnQuickWrite.TabIndex = 5;
            _btnQuickWrite.Text = "确定写入";
            _btnQuickWrite.UseVisualStyleBackColor = false;
            //
            // HexEditorControl
            //
            BackColor = Color.White;
            Controls.Add(_grid);
            Controls.Add(_bar);
            Controls.Add(_bottom);
            Name = "HexEditorControl";
            Size = new Size(1043, 683);
            _bar.ResumeLayout(false);
            _bar.PerformLayout();
            ((ISupportInitialize)_numOffset).EndInit();
            ((ISupportInitialize)_numRows).EndInit();
            ((ISupportInitialize)_grid).EndInit();
            _bottom.ResumeLayout(false);
            _bottom.PerformLayout();
            _quick.ResumeLayout(false);
            _quick.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// All ten value columns get equal fill weight, so they share the width left after the
        /// 80-pixel address column, never narrower than 34 pixels each, with centred, unsortable
        /// cells.
        /// </summary>
        private static void SetupValueColumn(DataGridViewTextBoxColumn column, DataGridViewCellStyle style, string header, string name)
        {
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            column.DefaultCellStyle = style;
            column.FillWeight = 1f;
            column.HeaderText = header;
            column.MaxInputLength = 128;
            column.MinimumWidth = 34;
            column.Name = name;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
        }
    }
}
