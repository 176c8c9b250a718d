/*
 * Buffers frames from background threads and shows them in a grid on the UI thread. Append only
 * enqueues into a bounded pending queue under a lock. A 150 ms UI timer drains that queue in
 * batches into the full record list and adds a row for each record that passes the current
 * direction, error and search filter. Changing the filter or search text rebuilds the grid from
 * the record list, and the row cap trims both from the oldest end. Shutdown stops the timer and
 * sets a flag that the grid-touching paths check before doing any work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>标准报文日志。后台线程仅入队，本控件用 Timer 批量写入 DataGridView，防 UI 阻塞。</summary>
    internal sealed class PacketLogControl : UserControl
    {
        /// <summary>
        /// Guards _pending, which Append fills from background threads while Timer_Tick drains it
        /// on the UI thread.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Queue<MbPacketRecord> _pending = new Queue<MbPacketRecord>();
        /// <summary>
        /// Every kept record in arrival order, whether or not it matches the filter, with the
        /// oldest at index 0; the grid shows only the matching subset.
        /// </summary>
        private readonly List<MbPacketRecord> _records = new List<MbPacketRecord>();
        private System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Caps both _records and the grid rows; the default 2000 equals the spin box's initial
        /// value.
        /// </summary>
        private int _maxLines = 2000;
        /// <summary>
        /// Volatile so Append, running on background threads, sees the flag set by Shutdown without
        /// taking the lock.
        /// </summary>
        private volatile bool _shuttingDown;

        private IContainer components = null;
        private Panel _bar;
        private Label _lblFilter;
        private ComboBox _cboFilter;
        private Label _lblSearch;
        private TextBox _txtSearch;
        private CheckBox _chkPause;
        private Button _btnClear;
        private Button _btnExport;
        private Label _lblKeep;
        private NumericUpDown _numMax;
        private Label _lblUnit;
        private DataGridView _grid;
        private DataGridViewTextBoxColumn _col0;
        private DataGridViewTextBoxColumn _col1;
        private DataGridViewTextBoxColumn _col2;
        private DataGridViewTextBoxColumn _col3;
        private DataGridViewTextBoxColumn _col4;
        private DataGridViewTextBoxColumn _col5;
        private DataGridViewTextBoxColumn _col6;
        private DataGridViewTextBoxColumn _col7;
        private DataGridViewTextBoxColumn _col8;

        public event Action<string> Status;

        public PacketLogControl()
        {
            InitializeComponent();
            Ui.EnableDoubleBuffer(this, true);
            Ui.EnableDoubleBuffer(_grid, true);
            BindEvents();
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 150;
            _timer.Tick += Timer_Tick;
            // The timer is not started at design time, so the designer never runs ticks.
            if (!DesignUtil.IsDesignTime) _timer.Start();
            // Ties Shutdown to disposal, so the timer stops even when no caller invokes Shutdown
            // first.
            Disposed += (_, __) => Shutdown();
        }

        /// <summary>释放前停止定时器并清空待显示队列与记录。</summary>
        public void Shutdown()
        {
            _shuttingDown = true;
            // Swapping the timer into a local and nulling the field makes a second call, such as
            // an explicit call followed by the Disposed handler, find null and skip the stop.
            System.Windows.Forms.Timer t = _timer;
            _timer = null;
            if (t != null)
            {
                try { t.Stop(); t.Tick -= Timer_Tick; t.Dispose(); } catch { }
            }
            lock (_sync) { _pending.Clear(); }
            _records.Clear();
        }

        public bool Paused { get { return _chkPause.Checked; } }
        public int MaxLines
        {
            get { return _maxLines; }
            set
            {
                // The raw value is stored first and then clamped to the spin box range of 100 to
                // 20000. Setting the box raises ValueChanged, which overwrites _maxLines with the
                // clamped value: MaxLines = 50 against a box at 2000 ends at 100. If the box
                // already shows 100, no event fires and _maxLines stays 50.
                _maxLines = value;
                if (_numMax != null)
                {
                    int clamped = Math.Max((int)_numMax.Minimum, Math.Min((int)_numMax.Maximum, value));
                    if ((int)_numMax.Value != clamped) _numMax.Value = clamped;
                }
            }
        }
        public int RecordCount { get { lock (_sync) return _records.Count; } }

        private void BindEvents()
        {
            // Any change to the filter or the search text re-runs Match over all kept records.
            _cboFilter.SelectedIndexChanged += (_, __) => Rebuild();
            _txtSearch.TextChanged += (_, __) => Rebuild();
            _numMax.ValueChanged += (_, __) => { _maxLines = (int)_numMax.Value; TrimRecords(); };
            _btnClear.Click += (_, __) => Clear();
            _btnExport.Click += (_, __) => ExportCsv();
            _grid.CellDoubleClick += new DataGridViewCellEventHandler(Grid_CellDoubleClick);
        }

        /// <summary>后台线程入队。</summary>
        public void Append(MbPacketRecord rec)
        {
            if (rec == null || _shuttingDown) return;
            lock (_sync)
            {
                // Once more than 5000 records are waiting, new arrivals are dropped while the
                // older queued ones are kept.
                if (_pending.Count > 5000) return;
                _pending.Enqueue(rec);
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (_shuttingDown || this.IsDisposed || _grid == null || _grid.IsDisposed || _grid.Columns.Count == 0) return;
            List<MbPacketRecord> batch = new List<MbPacketRecord>();
            lock (_sync)
            {
                // At most 400 records per tick, so about 2666 per second at 150 ms; anything
                // beyond that waits for later ticks.
                for (int i = 0; i < 400 && _pending.Count > 0; i++) batch.Add(_pending.Dequeue());
            }
            if (batch.Count == 0) return;
            // While paused, the batch has already been dequeued and is discarded, so those records
            // reach neither the list nor the grid.
            if (Paused) return;
            foreach (MbPacketRecord r in batch)
            {
                _records.Add(r);
                if (Match(r)) AppendRow(r);
            }
            // Trimming runs once after the whole batch, so the list can exceed the cap briefly
            // within a tick.
            TrimRecords();
            // Scrolls to the newest row unless a cell is being edited.
            if (_grid.Rows.Count > 0 && !_grid.IsCurrentCellInEditMode)
                _grid.FirstDisplayedScrollingRowIndex = Math.Max(0, _grid.Rows.Count - 1);
            RaiseStatus("报文：" + _records.Count.ToString() + " 条（本批 " + batch.Count.ToString() + " 条）。");
        }

        private void AppendRow(MbPacketRecord rec)
        {
            if (_shuttingDown || this.IsDisposed || _grid == null || _grid.IsDisposed) return; // 卸载前入队残留的防护
            // Cells 0 to 8 are written below, so all nine columns must exist.
            if (_grid.Columns.Count < 9) return; // 尚未创建列（防护）
            try
            {
                int i = _grid.Rows.Add();
                DataGridViewRow row = _grid.Rows[i];
                row.Cells[0].Value = rec.Index;
                row.Cells[1].Value = rec.Time.ToString("HH:mm:ss.fff");
                row.Cells[2].Value = rec.Direction;
                row.Cells[3].Value = rec.Remote;
                row.Cells[4].Value = rec.Function;
                row.Cells[5].Value = rec.Address;
                row.Cells[6].Value = rec.Length;
                row.Cells[7].Value = rec.Detail;
                row.Cells[8].Value = rec.Hex;
                row.Tag = rec;
                // Error rows tint the whole row; other rows color only the direction cell, one
                // color for the receive literal and another for everything else.
                if (rec.IsError)
                {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(255, 238, 236);
                    row.DefaultCellStyle.ForeColor = Ui.Danger;
                }
                else if (rec.Direction == "接收")
                {
                    row.Cells[2].Style.ForeColor = Ui.Primary;
                }
                else
                {
                    row.Cells[2].Style.ForeColor = Ui.Success;
                }
            }
            catch (InvalidOperationException) { /* 并发/卸载窗口下访问单元格，丢一条日志无妨 */ }
        }

        private bool Match(MbPacketRecord rec)
        {
            // Index 0 passes every record, and so does -1 when nothing is selected. Indexes 1 and
            // 2 keep only one direction, and 3 keeps only error records.
            int f = _cboFilter.SelectedIndex;
            if (f == 1 && rec.Direction != "接收") return false;
            if (f == 2 && rec.Direction != "发送") return false;
            if (f == 3 && !rec.IsError) return false;
            string s = _txtSearch.Text.Trim();
            if (s.Length > 0)
            {
                // The search is a trimmed, case-insensitive substring match over these five fields
                // joined by spaces; time and direction are not searched.
                string all = rec.Remote + " " + rec.Function + " " + rec.Address + " " + rec.Detail + " " + rec.Hex;
                if (all.IndexOf(s, StringComparison.OrdinalIgnoreCase) < 0) return false;
            }
            return true;
        }

        private void Rebuild()
        {
            if (_shuttingDown || this.IsDisposed || _grid == null || _grid.IsDisposed) return;
            // Re-adds matching records oldest first; since _records never exceeds the cap after a
            // trim, neither does the grid.
            _grid.Rows.Clear();
            foreach (MbPacketRecord r in _records)
                if (Match(r)) AppendRow(r);
            if (_grid.Rows.Count > 0)
                _grid.FirstDisplayedScrollingRowIndex = Math.Max(0, _grid.Rows.Count - 1);
            RaiseStatus("报文：已显示 " + _grid.Rows.Count.ToString() + " / 共 " + _records.Count.ToString() + " 条。");
        }

        private void TrimRecords()
        {
            while (_records.Count > _maxLines) _records.RemoveAt(0);
            // The grid is trimmed separately because it holds only matching rows, which can be
            // fewer than the records.
            if (_shuttingDown || this.IsDisposed || _grid == null || _grid.IsDisposed) return;
            while (_grid.Rows.Count > _maxLines) _grid.Rows.RemoveAt(0);
        }

        public void Clear()
        {
            _records.Clear();
            lock (_sync) _pending.Clear();
            if (!_shuttingDown && !this.IsDisposed && _grid != null && !_grid.IsDisposed)
                _grid.Rows.Clear();
            RaiseStatus("报文：已清除。");
        }

        private void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (_shuttingDown || this.IsDisposed || e.RowIndex < 0) return;
            // Tag was set to the record in AppendRow, so the dialog gets the full record rather
            // than the cell text.
            MbPacketRecord rec = _grid.Rows[e.RowIndex].Tag as MbPacketRecord;
            if (rec == null) return;
            using (PacketDetailDialog dlg = PacketDetailDialog.Create(rec))
            {
                dlg.ShowDialog(this);
            }
        }

        private void ExportCsv()
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "CSV 文件|*.csv";
                sfd.FileName = "报文日志.csv";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("序号,时间,方向,对端,功能码,寄存器地址,长度,说明,原始帧Hex");
                // Exports every kept record regardless of the current filter or search; Direction
                // is written without quoting.
                foreach (MbPacketRecord r in _records)
                {
                    sb.AppendLine(string.Join(",", new string[] {
                        r.Index.ToString(CultureInfo.InvariantCulture),
                        r.Time.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        r.Direction,
                        Csv(r.Remote),
                        Csv(r.Function),
                        Csv(r.Address),
                        r.Length.ToString(CultureInfo.InvariantCulture),
                        Csv(r.Detail),
                        Csv(r.Hex) }));
                }
                // The UTF-8 preamble lets readers detect the encoding of the Chinese header and
                // text.
                try { File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true)); }
                catch (IOException ex) { RaiseStatus("导出失败：" + ex.Message); return; }
                catch (UnauthorizedAccessException ex) { RaiseStatus("导出失败：" + ex.Message); return; }
                RaiseStatus("已导出 " + _records.Count.ToString() + " 条。");
            }
        }

        private static string Csv(string s)
        {
            // Null or empty gives an empty field; otherwise the value is quoted and inner quotes
            // are doubled, so a"b becomes "a""b".
            if (string.IsNullOrEmpty(s)) return "";
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        private void RaiseStatus(string text)
        {
            if (_shuttingDown) return;
            // Copying to a local first keeps an unsubscribe between the null check and the call
            // from invoking null.
            Action<string> h = Status;
            if (h != null) h(text);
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
        /// All columns are read-only and not sortable, so rows stay in arrival order and removing
        /// row 0 always drops the oldest.
        /// </summary>
        private void InitializeComponent()
        {
            DataGridViewCellStyle altStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle headerStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle cellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle timeStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle dirStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle hexStyle = new DataGridViewCellStyle();
            this._bar = new Panel();
            this._lblFilter = new Label();
            this._cboFilter = new ComboBox();
            this._lblSearch = new Label();
            this._txtSearch = new TextBox();
            this._chkPause = new CheckBox();
            this._btnClear = new Button();
            this._btnExport = new Button();
            this._lblKeep = new Label();
            this._numMax = new NumericUpDown();
            this._lblUnit = new Label();
            this._grid = new DataGridView();
            this._col0 = new DataGridViewTextBoxColumn();
            this._col1 = new DataGridViewTextBoxColumn();
            this._col2 = new DataGridViewTextBoxColumn();
            this._col3 = new DataGridViewTextBoxColumn();
            this._col4 = new DataGridViewTextBoxColumn();
            this._col5 = new DataGridViewTextBoxColumn();
            this._col6 = new DataGridViewTextBoxColumn();
            this._col7 = new DataGridViewTextBoxColumn();
            this._col8 = new DataGridViewTextBoxColumn();
            this._bar.SuspendLayout();
            ((ISupportInitialize)this._numMax).BeginInit();
            ((ISupportInitialize)this._grid).BeginInit();
            this.SuspendLayout();
            // 
            // _bar
            // 
            this._bar.AutoScroll = true;
            this._bar.BackColor = Color.FromArgb(247, 249, 252);
            this._bar.Controls.Add(this._lblFilter);
            this._bar.Controls.Add(this._cboFilter);
            this._bar.Controls.Add(this._lblSearch);
            this._bar.Controls.Add(this._txtSearch);
            this._bar.Controls.Add(this._chkPause);
            this._bar.Controls.Add(this._btnClear);
            this._bar.Controls.Add(this._btnExport);
            this._bar.Controls.Add(this._lblKeep);
            this._bar.Controls.Add(this._numMax);
            this._bar.Controls.Add(this._lblUnit);
            this._bar.Dock = DockStyle.Top;
            this._bar.Location = new Point(0, 0);
            this._bar.Name = "_bar";
            this._bar.Padding = new Padding(6, 2, 6, 2);
            this._bar.Size = new Size(3082, 38);
            this._bar.TabIndex = 1;
            // 
            // _lblFilter
            // 
            this._lblFilter.Font = new Font("Microsoft YaHei UI", 9f);
            this._lblFilter.ForeColor = Color.FromArgb(38, 46, 58);
            this._lblFilter.Location = new Point(10, 8);
            this._lblFilter.Margin = new Padding(4, 6, 2, 2);
            this._lblFilter.Name = "_lblFilter";
            this._lblFilter.Size = new Size(36, 24);
            this._lblFilter.TabIndex = 0;
            this._lblFilter.Text = "筛选";
            this._lblFilter.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // _cboFilter
            // 
            this._cboFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            this._cboFilter.Font = new Font("Microsoft YaHei UI", 9f);
            this._cboFilter.Items.AddRange(new object[] { "全部", "仅接收", "仅发送", "仅错误" });
            this._cboFilter.Location = new Point(50, 7);
            this._cboFilter.Margin = new Padding(2, 5, 4, 2);
            this._cboFilter.Name = "_cboFilter";
            this._cboFilter.Size = new Size(110, 25);
            this._cboFilter.TabIndex = 1;
            // 
            // _lblSearch
            // 
            this._lblSearch.Font = new Font("Microsoft YaHei UI", 9f);
            this._lblSearch.ForeColor = Color.FromArgb(38, 46, 58);
            this._lblSearch.Location = new Point(168, 8);
            this._lblSearch.Margin = new Padding(4, 6, 2, 2);
            this._lblSearch.Name = "_lblSearch";
            this._lblSearch.Size = new Size(36, 24);
            this._lblSearch.TabIndex = 2;
            this._lblSearch.Text = "搜索";
            this._lblSearch.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // _txtSearch
            // 
            this._txtSearch.BorderStyle = BorderStyle.FixedSingle;
            this._txtSearch.Font = new Font("Microsoft YaHei UI", 9f);
            this._txtSearch.Location = new Point(208, 7);
            this._txtSearch.Margin = new Padding(2, 5, 4, 2);
            this._txtSearch.Name = "_txtSearch";
            this._txtSearch.Size = new Size(140, 23);
            this._txtSearch.TabIndex = 3;
            // 
            // _chkPause
            // 
            this._chkPause.AutoSize = true;
            this._chkPause.Font = new Font("Microsoft YaHei UI", 9f);
            this._chkPause.ForeColor = Color.FromArgb(38, 46, 58);
            this._chkPause.Location = new Point(358, 10);
            this._chkPause.Margin = new Padding(6, 8, 6, 2);
            this._chkPause.Name = "_chkPause";
            this._chkPause.Size = new Size(51, 21);
            this._chkPause.TabIndex = 4;
            this._chkPause.Text = "暂停";
            // 
            // _btnClear
            // 
            this._btnClear.BackColor = Color.White;
            this._btnClear.Cursor = Cursors.Hand;
            this._btnClear.FlatAppearance.BorderColor = Color.FromArgb(220, 226, 234);
            this._btnClear.FlatStyle = FlatStyle.Flat;
            this._btnClear.Font = new Font("Microsoft YaHei UI", 9f);
            this._btnClear.ForeColor = Color.FromArgb(38, 46, 58);
            this._btnClear.Location = new Point(417, 6);
            this._btnClear.Margin = new Padding(2, 4, 4, 2);
            this._btnClear.Name = "_btnClear";
            this._btnClear.Size = new Size(56, 27);
            this._btnClear.TabIndex = 5;
            this._btnClear.Text = "清除";
            this._btnClear.UseVisualStyleBackColor = false;
            // 
            // _btnExport
            // 
            this._btnExport.BackColor = Color.White;
            this._btnExport.Cursor = Cursors.Hand;
            this._btnExport.FlatAppearance.BorderColor = Color.FromArgb(220, 226, 234);
            this._btnExport.FlatStyle = FlatStyle.Flat;
            this._btnExport.Font = new Font("Microsoft YaHei UI", 9f);
            this._btnExport.ForeColor = Color.FromArgb(38, 46, 58);
            this._btnExport.Location = new Point(479, 6);
            this._btnExport.Margin = new Padding(2, 4, 4, 2);
            this._btnExport.Name = "_btnExport";
            this._btnExport.Size = new Size(82, 27);
            this._btnExport.TabIndex = 6;
            this._btnExport.Text = "导出 CSV";
            this._btnExport.UseVisualStyleBackColor = false;
            // 
            // _lblKeep
            // 
            this._lblKeep.Font = new Font("Microsoft YaHei UI", 9f);
            this._lblKeep.ForeColor = Color.FromArgb(38, 46, 58);
            this._lblKeep.Location = new Point(569, 8);
            this._lblKeep.Margin = new Padding(4, 6, 2, 2);
            this._lblKeep.Name = "_lblKeep";
            this._lblKeep.Size = new Size(36, 24);
            this._lblKeep.TabIndex = 7;
            this._lblKeep.Text = "保留";
            this._lblKeep.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // _numMax
            // 
            this._numMax.Font = new Font("Microsoft YaHei UI", 9f);
            this._numMax.Location = new Point(609, 7);
            this._numMax.Margin = new Padding(2, 5, 4, 2);
            this._numMax.Maximum = new decimal(new int[] { 20000, 0, 0, 0 });
            this._numMax.Minimum = new decimal(new int[] { 100, 0, 0, 0 });
            this._numMax.Name = "_numMax";
            this._numMax.Size = new Size(75, 23);
            this._numMax.TabIndex = 8;
            this._numMax.Value = new decimal(new int[] { 2000, 0, 0, 0 });
            // 
            // _lblUnit
            // 
            this._lblUnit.Font = new Font("Microsoft YaHei UI", 9f);
            this._lblUnit.ForeColor = Color.FromArgb(38, 46, 58);
            this._lblUnit.Location = new Point(692, 8);
            this._lblUnit.Margin = new Padding(4, 6, 2, 2);
            this._lblUnit.Name = "_lblUnit";
            this._lblUnit.Size = new Size(20, 24);
            this._lblUnit.TabIndex = 9;
            this._lblUnit.Text = "条";
            this._lblUnit.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // _grid
            // 
            this._grid.AllowUserToAddRows = false;
            this._grid.AllowUserToDeleteRows = false;
            this._grid.AllowUserToResizeRows = false;
            altStyle.BackColor = Color.FromArgb(251, 252, 254);
            this._grid.AlternatingRowsDefaultCellStyle = altStyle;
            this._grid.BackgroundColor = Color.White;
            this._grid.BorderStyle = BorderStyle.None;
            headerStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            headerStyle.BackColor = Color.FromArgb(240, 244, 249);
            headerStyle.Font = new Font("Microsoft YaHei UI", 8.5f);
            headerStyle.ForeColor = Color.FromArgb(110, 120, 135);
            headerStyle.SelectionBackColor = Color.FromArgb(240, 244, 249);
            headerStyle.SelectionForeColor = Color.FromArgb(110, 120, 135);
            headerStyle.WrapMode = DataGridViewTriState.True;
            this._grid.ColumnHeadersDefaultCellStyle = headerStyle;
            this._grid.ColumnHeadersHeight = 26;
            this._grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this._grid.Columns.AddRange(new DataGridViewColumn[] { this._col0, this._col1, this._col2, this._col3, this._col4, this._col5, this._col6, this._col7, this._col8 });
            cellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            cellStyle.BackColor = SystemColors.Window;
            cellStyle.Font = new Font("Microsoft YaHei UI", 9f);
            cellStyle.ForeColor = Color.FromArgb(38, 46, 58);
            cellStyle.SelectionBackColor = Color.FromArgb(198, 224, 255);
            cellStyle.SelectionForeColor = Color.FromArgb(38, 46, 58);
            cellStyle.WrapMode = DataGridViewTriState.False;
            this._grid.DefaultCellStyle = cellStyle;
            this._grid.Dock = DockStyle.Fill;
            this._grid.EditMode = DataGridViewEditMode.EditOnEnter;
            this._grid.EnableHeadersVisualStyles = false;
            this._grid.GridColor = Color.FromArgb(232, 236, 242);
            this._grid.Location = new Point(0, 38);
            this._grid.MultiSelect = false;
            this._grid.Name = "_grid";
            this._grid.RowHeadersVisible = false;
            this._grid.RowTemplate.Height = 23;
            this._grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this._grid.Size = new Size(3082, 851);
            this._grid.TabIndex = 0;
            // 
            // _col0
            // 
            this._col0.HeaderText = "序号";
            this._col0.Name = "_col0";
            this._col0.ReadOnly = true;
            this._col0.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col0.Width = 60;
            // 
            // _col1
            // 
            timeStyle.Font = new Font("Consolas", 8.5f);
            this._col1.DefaultCellStyle = timeStyle;
            this._col1.HeaderText = "时间";
            this._col1.Name = "_col1";
            this._col1.ReadOnly = true;
            this._col1.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col1.Width = 95;
            // 
            // _col2
            // 
            dirStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this._col2.DefaultCellStyle = dirStyle;
            this._col2.HeaderText = "方向";
            this._col2.Name = "_col2";
            this._col2.ReadOnly = true;
            this._col2.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col2.Width = 48;
            // 
            // _col3
            // 
            this._col3.HeaderText = "对端";
            this._col3.Name = "_col3";
            this._col3.ReadOnly = true;
            this._col3.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col3.Width = 125;
            // 
            // _col4
            // 
            this._col4.HeaderText = "功能码";
            this._col4.Name = "_col4";
            this._col4.ReadOnly = true;
            this._col4.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col4.Width = 88;
            // 
            // _col5
            // 
            this._col5.HeaderText = "寄存器地址";
            this._col5.Name = "_col5";
            this._col5.ReadOnly = true;
            this._col5.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col5.Width = 150;
            // 
            // _col6
            // 
            this._col6.HeaderText = "长度";
            this._col6.Name = "_col6";
            this._col6.ReadOnly = true;
            this._col6.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col6.Width = 55;
            // 
            // _col7
            // 
            this._col7.HeaderText = "说明";
            this._col7.Name = "_col7";
            this._col7.ReadOnly = true;
            this._col7.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col7.Width = 170;
            // 
            // _col8
            // 
            this._col8.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            hexStyle.Font = new Font("Consolas", 8.5f);
            hexStyle.ForeColor = Color.FromArgb(110, 120, 135);
            this._col8.DefaultCellStyle = hexStyle;
            this._col8.FillWeight = 1f;
            this._col8.HeaderText = "原始帧Hex";
            this._col8.MinimumWidth = 200;
            this._col8.Name = "_col8";
            this._col8.ReadOnly = true;
            this._col8.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // PacketLogControl
            // 
            this.BackColor = Color.White;
            this.Controls.Add(this._grid);
            this.Controls.Add(this._bar);
            this.Name = "PacketLogControl";
            this.Size = new Size(3082, 889);
            this._bar.ResumeLayout(false);
            this._bar.PerformLayout();
            ((ISupportInitialize)this._numMax).EndInit();
            ((ISupportInitialize)this._grid).EndInit();
            this.ResumeLayout(false);
        }
    }
}
