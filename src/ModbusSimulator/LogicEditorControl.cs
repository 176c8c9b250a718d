/*
 * Hosts a logic editor that keeps one PlcRuntime engine supplied with compiled programs from
 * either a structured-text RichTextBox or a ladder editor. It reflects the engine's state back in
 * toggle buttons, a state line, a diagnostics list and a variable grid. Edits to the text restart
 * a 500 ms one-shot timer that recolours the whole text, while a popup filters StCompletion
 * candidates around the caret. Compile, CompileAll, StartRun and StopRun load programs into the
 * engine or clear them, and the public RefreshRuntime reads status, probes and variable values
 * back while monitoring is on. Init must be called with a PlcMemory first, because compiling,
 * running and refreshing all return early while the engine is null. The _loading, _highlighting
 * and _inserting flags each mute parts of the TextChanged handler during programmatic edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// 逻辑编辑面板：模式切换 + 编译/运行/停止/监控 工具栏，右侧可折叠的诊断抽屉（编译诊断 / 变量监视 / 运行信息），
    /// 主区域里 ST 与 LD 两套编辑器互斥显示。
    /// 语法高亮用 SendMessage 的 WM_SETREDRAW 屏蔽刷新 + 500ms 去抖 + 全量重算；
    /// ST 智能提示的浮动面板 StCompletionPopup 挂在 _stPanel（ST 编辑器所在的容器）之上。
    ///
    /// 【关闭收尾】窗体关闭必须先 Shutdown()：高亮的去抖定时器与逻辑引擎都要停掉。Shutdown 幂等，
    /// Disposed 时也会再调用一次。
    /// </summary>
    internal sealed class LogicEditorControl : UserControl
    {
        /// <summary>
        /// Raw window-message call used by Highlight, which sends message 11 (WM_SETREDRAW) with
        /// wParam 0 before recolouring and 1 afterwards, so the RichTextBox does not repaint on
        /// every selection change.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        // ------------------------------------------------------------------
        // 运行/停止/监控几颗开关按钮的配色：敲按态取状态语义色实底白字 ——
        // 运行=绿、停止=灰、监控=蓝；未敲按时白底灰边深灰字，不可用时退到更浅的底色与边框。
        // ------------------------------------------------------------------
        private static readonly Color ToggleRun = Color.FromArgb(38, 145, 100);
        private static readonly Color ToggleStop = Color.FromArgb(108, 117, 132);
        private static readonly Color ToggleMonitor = Color.FromArgb(42, 108, 178);
        private static readonly Color ToggleOffFore = Color.FromArgb(70, 80, 95);
        private static readonly Color ToggleOffBackOff = Color.FromArgb(243, 246, 249);
        private static readonly Color ToggleOffBorder = Color.FromArgb(220, 226, 234);
        private static readonly Color ToggleOffBorderOff = Color.FromArgb(232, 237, 243);
        /// <summary>
        /// The two toggle fonts are shared static instances; SetToggle compares a button's Font to
        /// them by reference, so a font is reassigned only when the pressed state flips.
        /// </summary>
        private static readonly Font ToggleFontOff = new Font("微软雅黑", 9f, FontStyle.Regular);
        private static readonly Font ToggleFontOn = new Font("微软雅黑", 9f, FontStyle.Bold);

        /// <summary>状态消息交给外层去显示（本控件不自己弹消息框）。</summary>
        public event Action<string> Status;

        /// <summary>当前编程（ST 源码 / LD 梯形图工程）发生了变化 —— 外层据此打上"有未保存改动"的标记。
        /// 程序加载工程时静默（见 _loading）。</summary>
        public event Action SourceChanged;

        /// <summary>运行/停止请求（true=运行，false=停止）；未挂接时直接启停引擎。</summary>
        public Action<bool> RequestRun;

        /// <summary>扫描间隔变化时通知外层。</summary>
        public Action<int> RequestScanInterval;

        /// <summary>
        /// Engine created by Init and null until then; compiling, running, monitoring and
        /// refreshing all return early while it is null, so the panel does nothing with logic
        /// before Init.
        /// </summary>
        private PlcRuntime _runtime;
        /// <summary>
        /// One-shot debounce timer for Highlight; it is not created at design time, so every use
        /// checks it for null.
        /// </summary>
        private System.Windows.Forms.Timer _highlightTimer;
        /// <summary>
        /// Last display text for each variable-grid row, index-aligned with _gridVars.Rows;
        /// RebuildVarGrid resizes it to the row count, and RefreshRuntime writes a cell only when
        /// its new text differs from the cached text.
        /// </summary>
        private string[] _lastValues;
        /// <summary>
        /// Set first in Shutdown and checked by the timer tick, TextChanged, HideTip and
        /// RefreshRuntime; marked volatile so reads see the latest write.
        /// </summary>
        private volatile bool _shuttingDown;

        /// <summary>最近一次编译的错误行号（与 _lstErrors 里的项按下标对齐）。</summary>
        private readonly List<int> _errorLines;

        /// <summary>
        /// 已占用的 Modbus 地址键（经 SetOccupiedKeys 下发）。
        /// 运行状态条据此算出"逻辑与仿真地址重叠"的数量。
        /// </summary>
        private readonly HashSet<string> _occupiedKeys;

        /// <summary>外部变量的来源清单（经 SetExternalVars 下发）。</summary>
        private List<WatchItem> _watchItems;

        /// <summary>编译用的外部变量表。</summary>
        private List<LogicVar> _external;

        /// <summary>上一轮编译是否成功 —— 启动运行之前没编译成功先编译一次。</summary>
        private bool _compiled;

        /// <summary>程序化改源码时挂起 TextChanged 的高亮/失效逻辑。</summary>
        private bool _loading;

        /// <summary>高亮重排期间挂起 TextChanged 的自身回流。</summary>
        private bool _highlighting;

        // 上次高亮时的文本；内容没动就整次跳过。
        private string _lastHighlightText;

        /// <summary>监控开关：关掉只是不刷新变量表、引擎照跑。</summary>
        private bool _monitoring;

        // ------------------------------------------------------------------
        // ST 智能提示：浮动面板挂在 _stPanel（RichTextBox 的父容器）上、z-order 在编辑器之上。
        // ------------------------------------------------------------------
        private StCompletionPopup _tip;
        /// <summary>
        /// Cached completion candidates built by StCompletion.Build from the external variables and
        /// the current text; ShowCompletion rebuilds the cache when _tipPoolDirty is set or the
        /// list is empty, and the flag is raised by typed edits, external-variable updates, program
        /// loads and accepted completions.
        /// </summary>
        private List<StCompletionItem> _tipPool;
        private bool _tipPoolDirty;
        /// <summary>
        /// Auto-popup switch; when it is false, typing hides the popup, but Ctrl+Space still forces
        /// the popup open through ShowCompletion(true).
        /// </summary>
        private bool _autoTip;

        /// <summary>程序化插入候选词时挂起 TextChanged 回流 —— 否则刚插入就会被重新弹出。</summary>
        private bool _inserting;

        private System.Windows.Forms.Panel _bar;
        private System.Windows.Forms.ComboBox _cboMode;
        private System.Windows.Forms.Button _btnCompile;
        private System.Windows.Forms.Button _btnRun;
        private System.Windows.Forms.Button _btnStop;
        private System.Windows.Forms.Button _btnMonitor;
        private System.Windows.Forms.Button _btnUnmonitor;
        private System.Windows.Forms.Panel _sep;
        private System.Windows.Forms.Label _lblScan;
        private System.Windows.Forms.NumericUpDown _numScan;
        private System.Windows.Forms.Label _lblState;

        private System.Windows.Forms.Panel _stPanel;
        private System.Windows.Forms.RichTextBox _txtSource;

        private System.Windows.Forms.Panel _side;
        private System.Windows.Forms.Label _lblErr;
        private System.Windows.Forms.ListBox _lstErrors;
        private System.Windows.Forms.Label _lblVars;
        private System.Windows.Forms.DataGridView _gridVars;
        private System.Windows.Forms.DataGridViewTextBoxColumn _colName;
        private System.Windows.Forms.DataGridViewTextBoxColumn _colAddr;
        private System.Windows.Forms.DataGridViewTextBoxColumn _colType;
        private System.Windows.Forms.DataGridViewTextBoxColumn _colValue;
        private System.Windows.Forms.Label _lblRuntime;
        private System.Windows.Forms.Button _btnFold;
        private System.Windows.Forms.Label _lblFoldTip;
        private System.Windows.Forms.Panel _ladderPanel;
        private LadderEditorControl _ladder;

        public LogicEditorControl()
        {
            _lastValues = new string[0];
            _errorLines = new List<int>();
            _occupiedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _watchItems = new List<WatchItem>();
            _external = new List<LogicVar>();
            _tipPool = new List<StCompletionItem>();
            _tipPoolDirty = true;
            _autoTip = true;

            InitializeComponent();

            Ui.EnableDoubleBuffer(this, true);
            Ui.StyleGrid(_gridVars, false);
            // Header cell styles only take effect with EnableHeadersVisualStyles off, which is why
            // it is cleared before the header selection colours are assigned.
            _gridVars.EnableHeadersVisualStyles = false;
            _gridVars.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(240, 244, 249);
            _gridVars.ColumnHeadersDefaultCellStyle.SelectionForeColor = Ui.TextMuted;

            // InitializeComponent already selects index 1 (LD) before BindEvents runs, so that
            // assignment raises no SourceChanged; this guard only applies if no item is selected.
            if (_cboMode.SelectedIndex < 0) _cboMode.SelectedIndex = 1;

            // With no engine yet, SyncToggleButtons shows the stopped state: Stop pressed and
            // disabled, Run enabled, and both monitor buttons disabled.
            SyncToggleButtons();

            BindEvents();
            _btnFold.Click += (s, e) => ToggleSideFold();
            // Makes editor visibility match the selected mode; with index 1 that is the ladder
            // panel.
            ApplyMode();

            // 设计器里不建提示面板与高亮定时器。
            if (DesignUtil.IsDesignTime) return;

            // ------- 智能提示面板（挂在 ST 编辑器那一栏之上）--------
            _tip = new StCompletionPopup();
            // The popup is a child of _stPanel, not of the RichTextBox, which is why
            // ShowCompletion converts caret positions into _stPanel client coordinates.
            _stPanel.Controls.Add(_tip);
            // Acceptance from inside the popup goes through the same AcceptCompletion path as Tab
            // and Enter.
            _tip.Accepted += item => AcceptCompletion(item);
            _tip.Visible = false;

            // ----------------- 高亮定时器（去抖）-----------------
            _highlightTimer = new System.Windows.Forms.Timer();
            // The 500 ms delay counts from the last edit: TextChanged calls Stop and then Start,
            // which restarts the countdown, so a burst of typing produces one highlight pass.
            _highlightTimer.Interval = 500;
            _highlightTimer.Tick += (s, e) =>
            {
                if (_shuttingDown) return;
                // Stopping inside the tick makes the timer one-shot; it runs again only when
                // TextChanged or HideTip restarts it.
                _highlightTimer.Stop();
                // 提示面板开着时暂不重排；面板关闭时 HideTip 会重新启动定时器补做一次高亮。
                if (_tip != null && _tip.IsShowing) return;
                Highlight();
            };
            // Disposing the control also runs Shutdown, so the timer and engine are stopped even
            // when the host does not call it.
            Disposed += (_, __) => Shutdown();
        }

        /// <summary>
        /// 关闭收尾：高亮定时器 Stop + Dispose、逻辑引擎停掉并释放。
        /// 幂等；Disposed 时再兜底一次。
        /// </summary>
        public void Shutdown()
        {
            // The flag is raised before anything is disposed, so a timer tick or RefreshRuntime
            // arriving in between returns early instead of using the timer or engine being torn
            // down.
            _shuttingDown = true;
            if (_highlightTimer != null)
            {
                // Exceptions from stopping or disposing are swallowed, so a repeated call or a
                // failing engine stop cannot abort the close.
                try { _highlightTimer.Stop(); _highlightTimer.Dispose(); } catch { }
            }
            if (_runtime != null)
            {
                try { _runtime.Stop(); _runtime.Dispose(); } catch { }
            }
        }

        /// <summary>用 <paramref name="memory"/> 建逻辑引擎，并交给梯形图编辑器。</summary>
        public void Init(PlcMemory memory)
        {
            // A null memory throws before any state changes; otherwise the same engine instance is
            // shared with the ladder editor, and RefreshRuntime updates the buttons for it.
            if (memory == null) throw new ArgumentNullException("memory");
            _runtime = new PlcRuntime(memory);
            _ladder.SetRuntime(_runtime);
            RefreshRuntime();
        }

        /// <summary>返回引擎实例（没初始化过就是 null）。</summary>
        public PlcRuntime GetRuntime()
        {
            return _runtime;
        }

        // ------------------------------------------------------------------
        // 对外 API
        // ------------------------------------------------------------------

        /// <summary>当前 ST 源码文本。</summary>
        public string GetSource()
        {
            return _txtSource.Text;
        }

        /// <summary>当前梯形图工程的 JSON —— 给工程文件存。</summary>
        public string GetLadderJson()
        {
            return _ladder.GetProject().ToJson();
        }

        /// <summary>工具栏上的扫描间隔当前值。</summary>
        public int GetScanIntervalMs()
        {
            return (int)_numScan.Value;
        }

        /// <summary>工具栏上当前选的编程模式索引（0=ST，1=LD）。</summary>
        public int GetMode()
        {
            return _cboMode.SelectedIndex;
        }

        /// <summary>监控开关当前是否打开。</summary>
        public bool IsMonitoring()
        {
            return _monitoring;
        }

        public bool IsLogicRunning()
        {
            return _runtime != null && _runtime.IsRunning;
        }

        /// <summary>
        /// 用工程里的数据装载源码、梯形图、模式与扫描间隔，编译后按 autoRun 直接启动。
        /// </summary>
        public void LoadProgram(string source, int scanMs, bool autoRun, string ladderJson, int mode, bool monitoring)
        {
            // _loading is held for the whole programmatic edit: the text handler returns at once,
            // and the mode and scan handlers still act but raise no SourceChanged.
            _loading = true;
            HideTip();
            // The muted text handler will not mark the candidate pool stale, so it is marked stale
            // here.
            _tipPoolDirty = true;

            _txtSource.Text = source == null ? "" : source;
            _ladder.SetProject(LsProject.FromJson(ladderJson));
            // Any mode value other than 1 falls back to 0 (ST).
            _cboMode.SelectedIndex = mode == 1 ? 1 : 0;

            // 旧工程里的 50ms 一律按 10ms 读回，其它值限制在 0~1000。
            if (scanMs == 50) scanMs = 10;
            // Example: 50 becomes 10, -5 becomes 0, 1500 becomes 1000, and 200 stays 200. The
            // 0–1000 range equals the NumericUpDown's default Minimum and its Maximum, so the
            // Value assignment below cannot throw ArgumentOutOfRangeException.
            int clamped = scanMs < 0 ? 0 : (scanMs > 1000 ? 1000 : scanMs);
            // If the value actually changes, ValueChanged fires here and already forwards the
            // interval to the engine and RequestScanInterval; only its SourceChanged is suppressed
            // by _loading.
            _numScan.Value = clamped;
            ApplyMode();
            // Highlight is called directly because the muted TextChanged handler starts no timer,
            // and HideTip skips its restart while _loading is set.
            Highlight();
            _loading = false;

            // 引擎不跑时监控没有意义。
            _monitoring = monitoring && autoRun;
            // SyncToggleButtons clears _monitoring again if the engine is not running at this
            // point.
            SyncToggleButtons();
            _ladder.SetMonitoring(_monitoring);

            // Without an engine the rest is skipped (no interval, no compile and no run), even
            // when autoRun is set.
            if (_runtime == null) return;

            _runtime.SetInterval(clamped);

            Action<int> reqInterval = RequestScanInterval;
            if (reqInterval != null) reqInterval(clamped);

            // Both ST and ladder are compiled, so the engine holds every valid program, not just
            // the one for the visible mode.
            CompileAll(false);

            // StartRun skips its own compile when the CompileAll above has set _compiled.
            if (autoRun)
            {
                StartRun();
                // 引擎启动之后再恢复工程里保存的监控开关。
                if (monitoring)
                {
                    _monitoring = true;
                    SyncToggleButtons();
                    _ladder.SetMonitoring(_monitoring);
                    RefreshRuntime();
                }
            }
            else UpdateStateLabel(false, "");
        }

        /// <summary>
        /// 下发外部变量：据此重建编译用的外部变量表，交给梯形图编辑器，重新编译并刷新变量表。
        /// </summary>
        public void SetExternalVars(List<WatchItem> items)
        {
            // A null list is replaced by an empty one; the ladder editor receives the raw items,
            // while compilation uses the LogicVar list derived from them.
            _watchItems = items ?? new List<WatchItem>();
            _external = ExternalVars.FromWatchItems(_watchItems);
            _ladder.SetExternalVars(_watchItems);
            _tipPoolDirty = true;
            // Both sides are recompiled because each program was last checked against the previous
            // external-variable table.
            CompileAll(false);
            RebuildVarGrid();
        }

        /// <summary>
        /// 下发已占用的 Modbus 地址键。运行状态条的"重叠"数就是它和引擎占用键的交集大小。
        /// </summary>
        public void SetOccupiedKeys(List<string> keys)
        {
            // Null or empty keys are dropped, and the set compares case-insensitively, so keys
            // that differ only in case count once.
            _occupiedKeys.Clear();
            if (keys != null)
                foreach (string k in keys)
                    if (!string.IsNullOrEmpty(k)) _occupiedKeys.Add(k);
            // Only the grid is rebuilt here; the new overlap count appears in the state label the
            // next time UpdateStateLabel runs.
            RebuildVarGrid();
        }

        /// <summary>停掉逻辑引擎；不复位监控状态。</summary>
        public void Stop()
        {
            // Bypasses RequestRun, status messages and button styling; the buttons catch up on the
            // next RefreshRuntime, whose SyncToggleButtons then also ends monitoring.
            if (_runtime != null) _runtime.Stop();
        }

        /// <summary>
        /// 刷新运行状态：同步开关按钮；监控打开时更新状态行、梯形图实时值与变量表里的值。
        /// </summary>
        public void RefreshRuntime()
        {
            // SyncToggleButtons runs on every call, so the buttons follow the engine even with
            // monitoring off; everything after the monitoring check is skipped in that case.
            if (_shuttingDown || _runtime == null || this.IsDisposed) return;
            SyncToggleButtons();
            if (!_monitoring) return;

            _ladder.UpdateLive();

            bool running; long loopCount; double loopAvgMs; string runError;
            _runtime.GetStatus(out running, out loopCount, out loopAvgMs, out runError);
            // Numbers use the invariant culture; for example, 1200 loops averaging 0.4567 ms
            // appear as 1200 and 0.457.
            string runLine = "[运行] 循环 " + loopCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " 次, 平均 " + loopAvgMs.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " ms/次"
                + (string.IsNullOrEmpty(runError) ? "" : "  运行错误: " + runError);
            // Text and colour are written only when they change, as with the grid cells refreshed
            // below.
            if (!string.Equals(_lblRuntime.Text, runLine, StringComparison.Ordinal)) _lblRuntime.Text = runLine;
            Color runColor = string.IsNullOrEmpty(runError) ? Ui.TextMain : Ui.Danger;
            if (_lblRuntime.ForeColor != runColor) _lblRuntime.ForeColor = runColor;
            UpdateStateLabel(running, runError);
            _ladder.SetProbes(_runtime.GetProbes());

            List<LogicVar> monitor = GetMonitorVars();
            // If the variable list changed size since the last rebuild, the rows no longer line up
            // with monitor, so the grid is rebuilt from this same list and the per-cell loop is
            // skipped.
            if (_gridVars.Rows.Count != monitor.Count || _lastValues.Length != monitor.Count)
            {
                RebuildVarGrid(monitor);
                return;
            }
            for (int i = 0; i < monitor.Count; i++)
            {
                double v = 0;
                bool ok = false;
                // A failing read puts the failure text in that row and leaves the other rows
                // unaffected.
                try { v = _runtime.ReadVar(monitor[i]); ok = true; }
                catch { ok = false; }
                string disp = ok ? LogicTypes.Display(monitor[i].Type, v) : "读取失败";
                // Only cells whose text changed are written; for example, with three rows where
                // only row 1 moved from 4 to 5, one cell is assigned.
                if (!string.Equals(_lastValues[i], disp, StringComparison.Ordinal))
                {
                    _gridVars.Rows[i].Cells[3].Value = disp;
                    _lastValues[i] = disp;
                }
            }
        }

        // ------------------------------------------------------------------
        // 事件绑定
        // ------------------------------------------------------------------
        private void BindEvents()
        {
            // A mode change always swaps the editors, but marks the project changed only when it
            // does not come from LoadProgram.
            _cboMode.SelectedIndexChanged += (s, e) => { ApplyMode(); if (!_loading) RaiseSourceChanged(); };
            // Compile(true, true) reports the result as a status message and also refreshes the
            // ladder grid.
            _btnCompile.Click += (s, e) => Compile(true, true);
            _btnRun.Click += (s, e) => StartRun();
            _btnStop.Click += (s, e) => StopRun();
            _btnMonitor.Click += (s, e) => SetMonitoring(true);
            _btnUnmonitor.Click += (s, e) => SetMonitoring(false);
            // The new interval reaches the engine immediately, even while it is running, and
            // RequestScanInterval is told in every case, including during LoadProgram.
            _numScan.ValueChanged += (s, e) =>
            {
                int v = (int)_numScan.Value;
                if (_runtime != null) _runtime.SetInterval(v);

                Action<int> req = RequestScanInterval;
                if (req != null) req(v);

                if (!_loading) RaiseSourceChanged();
            };

            _txtSource.TextChanged += (s, e) =>
            {
                // Programmatic loads and highlight recolouring both return here, so neither
                // invalidates the compile state nor reopens the popup.
                if (_loading || _highlighting) return;
                // Snapshot of _inserting: an accepted completion still marks the text uncompiled
                // and changed; only the popup reopening at the end is skipped.
                bool tipEdit = _inserting;
                // Any edit makes the engine's ST program stale; StartRun then recompiles both
                // sides before starting.
                _compiled = false;
                _tipPoolDirty = true;
                // Stop followed by Start resets the 500 ms countdown; while the popup is open the
                // timer is left alone, and HideTip restarts it later.
                if (!_shuttingDown && _highlightTimer != null)
                {
                    // 浮面板开着时暂缓高亮重排（见 _highlightTimer.Tick 处注释）。
                    if (_tip == null || !_tip.IsShowing) { _highlightTimer.Stop(); _highlightTimer.Start(); }
                }
                RaiseSourceChanged();
                // Each typed character re-evaluates the popup; ShowCompletion hides it again when
                // auto mode is off or no word is under the caret.
                if (!tipEdit) ShowCompletion(false);
            };
            _txtSource.KeyDown += TxtSource_KeyDown;
            _txtSource.MouseDown += (s, e) => HideTip();
            _txtSource.Leave += TxtSource_Leave;

            // Both selection and double-click jump; the success entry at the end of the list has
            // no line entry, so selecting it does nothing.
            _lstErrors.SelectedIndexChanged += (s, e) => JumpToSelectedError();
            _lstErrors.DoubleClick += (s, e) => JumpToSelectedError();
            // The list is owner-drawn with variable heights, so these two handlers must size and
            // paint each entry consistently.
            _lstErrors.MeasureItem += ErrList_MeasureItem;
            _lstErrors.DrawItem += ErrList_DrawItem;

            // Any ladder edit recompiles only the side of the current mode, without a status
            // message, and marks the project changed.
            _ladder.Changed += () => { _compiled = false; Compile(false); RaiseSourceChanged(); };
        }

        private void TxtSource_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Ctrl+Shift+Space is tested first and toggles auto popup; SourceChanged is raised so
            // the host treats the switch as an unsaved change.
            if (e.Control && e.Shift && e.KeyCode == Keys.Space)
            {
                SetIntelliSense(!_autoTip);
                RaiseStatus(_autoTip ? "ST 智能提示：自动" : "ST 智能提示：Ctrl+Space 手动");
                RaiseSourceChanged();
                e.SuppressKeyPress = true;
                return;
            }
            // Plain Ctrl+Space forces the popup even with no word typed or with auto mode off.
            if (e.Control && !e.Shift && e.KeyCode == Keys.Space)
            {
                ShowCompletion(true);
                e.SuppressKeyPress = true;
                return;
            }
            // Navigation keys are consumed only while the popup is visible; otherwise Up, Down,
            // Tab and Enter reach the text box normally, and Tab inserts a tab because AcceptsTab
            // is set.
            if (_tip != null && _tip.IsShowing)
            {
                switch (e.KeyCode)
                {
                    case Keys.Up:
                        _tip.MoveSelection(-1);
                        e.SuppressKeyPress = true;
                        return;
                    case Keys.Down:
                        _tip.MoveSelection(1);
                        e.SuppressKeyPress = true;
                        return;
                    case Keys.PageUp:
                        _tip.MoveSelection(-5);
                        e.SuppressKeyPress = true;
                        return;
                    case Keys.PageDown:
                        _tip.MoveSelection(5);
                        e.SuppressKeyPress = true;
                        return;
                    case Keys.Tab:
                    // Tab and Enter are swallowed even when nothing is selected, so they never
                    // insert a tab or newline while the popup is open.
                    case Keys.Return:
                        StCompletionItem pick = _tip.SelectedItem;
                        if (pick != null) AcceptCompletion(pick);
                        e.SuppressKeyPress = true;
                        return;
                    case Keys.Escape:
                        HideTip();
                        e.SuppressKeyPress = true;
                        return;
                }
            }
            // F5 compiles whether or not the popup is open, because the popup branch does not
            // handle that key.
            if (e.KeyCode == Keys.F5) { Compile(true, true); e.SuppressKeyPress = true; }
        }

        private void TxtSource_Leave(object sender, System.EventArgs e)
        {
            // 离开 ST 编辑器就关浮层 —— BeginInvoke 延到焦点真正落地之后再判一次（焦点回到编辑器就不关）。
            if (_tip == null || !_tip.IsShowing || !IsHandleCreated) return;
            // BeginInvoke runs after the pending focus change has finished; the popup closes only
            // if focus did not come back to the editor.
            BeginInvoke((Action)(() =>
            {
                if (_tip != null && _tip.IsShowing && !_txtSource.Focused) HideTip();
            }));
        }

        // ------------------------------------------------------------------
        // ST 智能提示（候选 / 定位 / 插入）
        // ------------------------------------------------------------------

        /// <summary>当前是否处于"按字输入时自动弹出"状态（关掉后 Ctrl+Space 仍然可用）。</summary>
        public bool IsIntelliSenseEnabled() { return _autoTip; }

        public void SetIntelliSense(bool on)
        {
            _autoTip = on;
            if (!on) HideTip();
        }

        /// <summary>
        /// 收集候选，按光标边上的词前缀过滤后在词下方弹出；force=true 时即使没有前缀也弹出。
        /// </summary>
        private void ShowCompletion(bool force)
        {
            // Nothing is shown without a popup (design time) or in LD mode, and in auto-off mode
            // only forced calls get past this point.
            if (_tip == null || this.IsDisposed) return;
            if (_cboMode.SelectedIndex == 1) { HideTip(); return; }
            if (!force && !_autoTip) { HideTip(); return; }

            string text = _txtSource.Text;
            int caret = _txtSource.SelectionStart;
            int wordStart;
            string word = StCompletion.CurrentWord(text, caret, out wordStart);
            // Unforced popups need a non-empty word outside comments and strings; forced ones skip
            // both checks.
            if (!force && (word.Length == 0 || StCompletion.IsInCommentOrString(text, caret)))
            { HideTip(); return; }

            // The pool is rebuilt only when it is stale or empty, so unchanged text reuses it
            // between keystrokes.
            if (_tipPoolDirty || _tipPool.Count == 0)
            {
                _tipPool = StCompletion.Build(_external, text);
                _tipPoolDirty = false;
            }
            // At most 10 matches are shown, and zero matches closes the popup.
            List<StCompletionItem> items = StCompletion.Query(_tipPool, word, 10);
            if (items.Count == 0) { HideTip(); return; }

            Point posInRtb = _txtSource.GetPositionFromCharIndex(wordStart);
            // A negative coordinate, such as for a word scrolled above or left of the view, hides
            // the popup instead of placing it off-screen.
            if (posInRtb.X < 0 || posInRtb.Y < 0) { HideTip(); return; }
            // The popup goes one text line plus 4 px below the word's top-left corner, then the
            // point is mapped from editor to screen to _stPanel client coordinates, because the
            // popup is a child of _stPanel.
            posInRtb.Y += _txtSource.Font.Height + 4;
            Point scr = _txtSource.PointToScreen(posInRtb);
            Point posInPanel = _stPanel.PointToClient(scr);

            // The editor width and the panel height are passed as the area that ShowItems may use.
            Size clientInPanel = new Size(_txtSource.Width, _stPanel.ClientSize.Height);
            _tip.ShowItems(items, posInPanel, clientInPanel, _txtSource.Font.Height);
        }

        /// <summary>把当前候选替换光标前正在敲的词，并关闭面板；函数后面已有括号时不再补括号。</summary>
        private void AcceptCompletion(StCompletionItem item)
        {
            // HideTip runs before the edit, so the TextChanged raised by the replacement sees the
            // popup closed and restarts the highlight timer.
            if (item == null || _tip == null) return;
            HideTip();

            string text = _txtSource.Text;
            int caret = _txtSource.SelectionStart;
            int wordStart;
            // The word is recomputed from the current caret, so whatever prefix sits there now is
            // what gets replaced.
            string word = StCompletion.CurrentWord(text, caret, out wordStart);
            string insert = item.Insert;
            int relCaret = item.CaretOffset;
            // For a function whose name is directly followed by '(' in the text, the last two
            // characters of the insert text are dropped and the caret goes to the end of what
            // remains; for example, an 11-character insert becomes 9 characters with relCaret 9.
            if (item.Kind == StCompletionKind.Function && wordStart + word.Length < text.Length
                && text[wordStart + word.Length] == '(')
            {
                insert = insert.Substring(0, insert.Length - 2);
                relCaret = insert.Length;
            }
            // _inserting is set only for the replacement, and the finally block resets it even if
            // a selection call throws, so later typing still opens the popup.
            _inserting = true;
            try
            {
                // Selecting the typed prefix and assigning SelectedText replaces it in one edit;
                // relCaret is measured from wordStart, so wordStart 20 and relCaret 4 leave the
                // caret at 24.
                _txtSource.Select(wordStart, word.Length);
                _txtSource.SelectedText = insert;
                _txtSource.Select(wordStart + relCaret, 0);
                _txtSource.ScrollToCaret();
                _txtSource.Focus();
            }
            finally { _inserting = false; }
            _tipPoolDirty = true;
            RaiseStatus("ST 智能提示 —— 已插入 " + item.Display);
        }

        /// <summary>关掉智能提示浮层。</summary>
        private void HideTip()
        {
            // Returns unless the popup is actually showing, so the highlight timer is restarted
            // only on a real close; during _loading the restart is skipped because LoadProgram
            // highlights directly.
            if (_shuttingDown || _tip == null || !_tip.IsShowing) return;
            _tip.CloseTip();
            // 面板开着时高亮被暂停了，关掉后补一次。
            if (_highlightTimer != null && !_loading) { _highlightTimer.Stop(); _highlightTimer.Start(); }
        }

        // ------------------------------------------------------------------
        // 内部辅助
        // ------------------------------------------------------------------
        private void RaiseSourceChanged()
        {
            // The handler is copied to a local before the null check, so a subscriber detaching
            // between the check and the call cannot cause a null invocation.
            Action h = SourceChanged;
            if (h != null) h();
        }

        private void RaiseStatus(string text)
        {
            Action<string> h = Status;
            if (h != null) h(text);
        }

        /// <summary>右侧诊断抽屉是否折叠。</summary>
        private bool _sideFolded;

        private void ToggleSideFold()
        {
            _sideFolded = !_sideFolded;
            ApplySideFold();
        }

        private void ApplySideFold()
        {
            if (_side == null || _btnFold == null) return;
            bool f = _sideFolded;
            // 先藏里头的控件、再收宽度；展开时先放宽度、再显示控件。
            if (f)
            {
                _lblErr.Visible = false;
                _lstErrors.Visible = false;
                _lblVars.Visible = false;
                _gridVars.Visible = false;
                _lblRuntime.Visible = false;
            }
            // The folded width is 28 px and the open width 360 px; the fold button moves between
            // (2,6) in the strip and (322,7) at the top right of the open drawer.
            _side.Width = f ? 28 : 360;
            if (!f)
            {
                _lblErr.Visible = true;
                _lstErrors.Visible = true;
                _lblVars.Visible = true;
                _gridVars.Visible = true;
                _lblRuntime.Visible = true;
            }
            _lblFoldTip.Visible = f;
            _side.BackColor = f ? Color.FromArgb(247, 249, 252) : Color.White;
            _btnFold.Text = f ? "«" : "»";
            _btnFold.Location = f ? new Point(2, 6) : new Point(322, 7);
        }

        /// <summary>侧栏是否处于折叠态。</summary>
        public bool SideFolded { get { return _sideFolded; } }

        /// <summary>恢复折叠态；与当前相同时不做任何事。</summary>
        public void SetSideFolded(bool folded)
        {
            if (_sideFolded == folded) return;
            _sideFolded = folded;
            ApplySideFold();
        }

        /// <summary>按模式（0=ST, 1=LD）切换显示的编辑器。</summary>
        private void ApplyMode()
        {
            // Only visibility changes; both editors keep their content.
            bool isLd = _cboMode.SelectedIndex == 1;
            _txtSource.Visible = !isLd;
            _ladderPanel.Visible = isLd;
            if (isLd) HideTip();
        }

        /// <summary>
        /// Turning monitoring on requires a running engine; turning it off is always allowed and
        /// leaves the engine running.
        /// </summary>
        public void SetMonitoring(bool on)
        {
            // 引擎没在跑时不允许打开监控。
            if (on && (_runtime == null || !_runtime.IsRunning))
            {
                RaiseStatus("引擎未运行，无法开启监控（先运行再监控）");
                return;
            }
            _monitoring = on;
            SyncToggleButtons();
            _ladder.SetMonitoring(on);
            // 打开监控时立刻刷一次，免得看到过期值。
            if (on) RefreshRuntime();
            else UpdateStateLabel(_runtime != null && _runtime.IsRunning, "");

            // SourceChanged is raised so the host treats the monitoring choice as an unsaved
            // change.
            RaiseStatus(on ? "已开启监控 —— 运行请实时显示" : "已关闭监控 —— 引擎继续运行（变量表停止刷新）");
            RaiseSourceChanged();
        }

        /// <summary>编译 ST 与梯形图两边：成功的一边下发程序，失败的一边清空；诊断显示当前模式那一边。</summary>
        private void CompileAll(bool notify, bool compact = false)
        {
            // Both sides are compiled against the same external table; each side's engine slot
            // gets the new program on success or null on failure, so a failed side leaves no stale
            // program in the engine.
            if (_runtime == null) return;

            LogicCompileResult stR = StParser.Compile(_txtSource.Text, _external);
            LogicCompileResult ldR = LsCompiler.Compile(_ladder.GetProject(), _external);

            if (stR.Success) _runtime.SetProgram(stR.Program);
            else _runtime.SetProgram(null);

            if (ldR.Success) _runtime.SetLadderProgram(ldR.Program);
            else _runtime.SetLadderProgram(null);

            // _compiled is true only if both sides compile; for example, valid ST with a broken
            // ladder leaves it false, and StartRun will compile again.
            _compiled = stR.Success && ldR.Success;
            // Only the visible mode's diagnostics are listed, so errors on the hidden side do not
            // appear in the list.
            ShowDiagnostics(_cboMode.SelectedIndex == 1 ? ldR : stR);
            RebuildVarGrid();
            if (compact) _ladder.RefreshGrid();

            if (notify) RaiseStatus(_compiled ? "编译成功" : "编译失败 —— 改正诊断再编译一次");
        }

        /// <summary>只编译当前模式那一边，并下发或清空那一边的程序。</summary>
        private bool Compile(bool notify, bool compact = false)
        {
            // Unlike CompileAll, only the current mode's side is compiled and swapped, and
            // _compiled then reflects that side alone.
            if (_runtime == null) return false;

            bool isLd = _cboMode.SelectedIndex == 1;
            LogicCompileResult r = isLd
                ? LsCompiler.Compile(_ladder.GetProject(), _external)
                : StParser.Compile(_txtSource.Text, _external);

            ShowDiagnostics(r);
            if (r.Success)
            {
                if (isLd) _runtime.SetLadderProgram(r.Program);
                else _runtime.SetProgram(r.Program);
                _compiled = true;
            }
            else
            {
                if (isLd) _runtime.SetLadderProgram(null);
                else _runtime.SetProgram(null);
                _compiled = false;
            }
            RebuildVarGrid();
            if (compact) _ladder.RefreshGrid();

            if (notify)
                RaiseStatus(r.Success ? "编译成功" : "编译失败：错误 " + r.Errors.Count.ToString() + " 处（诊断窗见左侧）");
            return r.Success;
        }

        /// <summary>
        /// Items and _errorLines are filled in the same loop, so list index i maps to error i's
        /// line; the success entry is added after the loop without a line.
        /// </summary>
        private void ShowDiagnostics(LogicCompileResult r)
        {
            _lstErrors.Items.Clear();
            _errorLines.Clear();
            foreach (LogicDiagnostic d in r.Errors)
            {
                _lstErrors.Items.Add(d.ToString());
                _errorLines.Add(d.Line);
            }
            _lstErrors.ForeColor = r.Success ? Ui.Success : Ui.Danger;
            if (r.Success) _lstErrors.Items.Add("编译成功 —— 没有语法错误");
            // On success r.Program must be non-null, because its Vars and Body.Items counts are
            // shown.
            _lblErr.Text = r.Success
                ? "编译诊断 —— 成功（变量 " + r.Program.Vars.Count + "，语句 " + r.Program.Body.Items.Count + "）"
                : "编译诊断 —— 错误（" + r.Errors.Count + " 处）";
        }

        private void StartRun()
        {
            if (_runtime == null) return;
            // 没编译成功就先编译一次。
            if (!_compiled) CompileAll(false);
            // With a RequestRun handler attached, the host starts the engine and Start is not
            // called here; the state label shows running regardless, while SyncToggleButtons reads
            // the engine's real state.
            Action<bool> reqRun = RequestRun;
            if (reqRun != null) reqRun(true);
            else _runtime.Start();
            SyncToggleButtons();
            UpdateStateLabel(true, "");
            RaiseStatus("已开始执行 —— 扫描周期 " + _numScan.Value.ToString() + " ms/次");
        }

        private void StopRun()
        {
            if (_runtime == null) return;
            Action<bool> reqRun = RequestRun;
            if (reqRun != null) reqRun(false);
            else _runtime.Stop();
            // Stopping always ends monitoring, and the ladder's monitoring is switched off too.
            if (_monitoring)
            {
                _monitoring = false;
                _ladder.SetMonitoring(false);
            }
            SyncToggleButtons();
            // RefreshRuntime here only syncs the buttons, because monitoring is now off.
            RefreshRuntime();
            UpdateStateLabel(false, "");
            RaiseStatus("已停止执行");
        }

        /// <summary>
        /// 按引擎运行状态刷新几颗开关钮的敲按态；引擎停了就自动退出监控。
        /// </summary>
        private void SyncToggleButtons()
        {
            // Monitoring never survives a stopped engine. Resulting states: while running, Run is
            // pressed and disabled and Stop is enabled; while stopped, Stop is pressed and
            // disabled and Run is enabled. Monitor is enabled only while running unmonitored, and
            // Unmonitor is pressed and enabled only while running monitored.
            bool running = _runtime != null && _runtime.IsRunning;
            if (!running && _monitoring) { _monitoring = false; _ladder.SetMonitoring(false); }

            SetToggle(_btnRun, running, ToggleRun, !running);
            SetToggle(_btnStop, !running, ToggleStop, running);
            SetToggle(_btnMonitor, running && _monitoring, ToggleMonitor, running && !_monitoring);
            SetToggle(_btnUnmonitor, running && _monitoring, ToggleStop, running && _monitoring);
        }

        /// <summary>开关钮的敲按 / 未敲按样式：敲按是状态色实底白字，未敲按在可用时是白底深灰字、不可用时退到更浅。
        /// 只在值变化时才赋值。</summary>
        private static void SetToggle(Button b, bool on, Color active, bool enabled)
        {
            // Every property is compared before assignment, so repeated calls with the same state
            // change nothing; for example, Run while running gets its green back and border, white
            // text, a 2 px border, the bold font, and is disabled.
            if (b == null || b.IsDisposed) return;
            Color back = on ? active : (enabled ? Color.White : ToggleOffBackOff);
            Color fore = on ? Color.White : ToggleOffFore;
            Color border = on ? active : (enabled ? ToggleOffBorder : ToggleOffBorderOff);
            Font font = on ? ToggleFontOn : ToggleFontOff;

            if (b.BackColor != back) b.BackColor = back;
            if (b.ForeColor != fore) b.ForeColor = fore;
            if (b.FlatAppearance.BorderColor != border) b.FlatAppearance.BorderColor = border;
            if (b.FlatAppearance.BorderSize != (on ? 2 : 1)) b.FlatAppearance.BorderSize = on ? 2 : 1;
            if (!ReferenceEquals(b.Font, font)) b.Font = font;
            if (b.Enabled != enabled) b.Enabled = enabled;
        }

        /// <summary>
        /// Example: running, monitoring off, no error and 2 overlapping keys give '状态(成功)：运行中 ·
        /// 监控(关闭) · 与仿真重叠(2)' in the warning colour.
        /// </summary>
        private void UpdateStateLabel(bool running, string error)
        {
            string s = (running ? "状态(成功)：运行中" : (_compiled ? "状态(成功)：已编译" : "状态(成功)：未编译"))
                     + (_monitoring ? " · 监控(开启)" : " · 监控(关闭)");
            if (!string.IsNullOrEmpty(error)) s += " · 错误: " + error;
            int dup = CountConflicts();
            if (dup > 0) s += " · 与仿真重叠(" + dup.ToString() + ")";
            if (!string.Equals(_lblState.Text, s, StringComparison.Ordinal)) _lblState.Text = s;
            // 有重叠时用警告色，其余按运行状态 绿/灰。
            Color fc = dup > 0 ? Ui.Warning : (running ? Ui.Success : Ui.TextMuted);
            if (_lblState.ForeColor != fc) _lblState.ForeColor = fc;
        }

        /// <summary>
        /// 引擎当前占用的地址键与已占用地址键的交集大小。
        /// </summary>
        private int CountConflicts()
        {
            // Counts engine address keys found in the occupied set, compared case-insensitively;
            // for example, engine keys A, B and C against occupied b and D give 1.
            if (_runtime == null) return 0;
            int n = 0;
            foreach (string k in _runtime.GetAddressKeys())
                if (_occupiedKeys.Contains(k)) n++;
            return n;
        }

        /// <summary>
        /// Builds the grid's row order in three groups, with each key appearing once
        /// (case-insensitive) and empty keys left out: external variables bound by neither program,
        /// then address-bound program variables, then program variables without an address.
        /// Example: externals X1 and X2, plus an ST program declaring X2 at an address and internal
        /// T1, give X1, X2 (the program's entry), T1.
        /// </summary>
        private List<LogicVar> GetMonitorVars()
        {
            var seen = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
            var list = new List<LogicVar>();

            var byKey = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
            var internalVars = new List<LogicVar>();
            if (_runtime != null)
            {
                // ST is collected before ladder, which decides which entry wins a shared key in
                // CollectProgramVars.
                CollectProgramVars(_runtime.GetProgram(), byKey, internalVars);
                CollectProgramVars(_runtime.GetLadderProgram(), byKey, internalVars);
            }

            foreach (LogicVar x in _external)
            {
                if (x == null || string.IsNullOrEmpty(x.Key) || byKey.ContainsKey(x.Key) || seen.ContainsKey(x.Key)) continue;
                seen[x.Key] = x;
                list.Add(x);
            }
            foreach (LogicVar v in byKey.Values)
            {
                if (v == null || string.IsNullOrEmpty(v.Key) || seen.ContainsKey(v.Key)) continue;
                seen[v.Key] = v;
                list.Add(v);
            }
            foreach (LogicVar v in internalVars)
            {
                if (v == null || string.IsNullOrEmpty(v.Key) || seen.ContainsKey(v.Key)) continue;
                seen[v.Key] = v;
                list.Add(v);
            }
            return list;
        }

        /// <summary>
        /// Sorts a program's variables: those with an address and a key go into byKey, those
        /// without an address go into internalVars, and an address with an empty key is dropped.
        /// </summary>
        private static void CollectProgramVars(LogicProgram p, Dictionary<string, LogicVar> byKey, List<LogicVar> internalVars)
        {
            if (p == null) return;
            foreach (LogicVar v in p.Vars)
            {
                if (v == null) continue;
                if (v.Address != null && !string.IsNullOrEmpty(v.Key))
                {
                    // The first entry for a key is kept unless a later one is flagged
                    // DeclaredInVar, which replaces it; for example, a ladder variable with
                    // DeclaredInVar overrides an ST variable with the same key.
                    if (!byKey.ContainsKey(v.Key) || v.DeclaredInVar) byKey[v.Key] = v;
                }
                else if (v.Address == null)
                    internalVars.Add(v);
            }
        }

        private void RebuildVarGrid() { RebuildVarGrid(GetMonitorVars()); }

        /// <summary>
        /// Rows and _lastValues are rebuilt together so they stay index-aligned; without an engine
        /// every row shows the failure text.
        /// </summary>
        private void RebuildVarGrid(List<LogicVar> monitor)
        {
            _gridVars.Rows.Clear();
            _lastValues = new string[monitor.Count];
            for (int i = 0; i < monitor.Count; i++)
            {
                LogicVar v = monitor[i];
                double value = 0;
                bool okRead = false;
                if (_runtime != null)
                {
                    try { value = _runtime.ReadVar(v); okRead = true; }
                    catch { okRead = false; }
                }
                var row = _gridVars;
                int idx = row.Rows.Add();
                var grid = row.Rows[idx];
                grid.Cells[0].Value = v.Name;
                // The address column falls back from AddressText to Key to Name.
                grid.Cells[1].Value = v.AddressText ?? v.Key ?? v.Name;
                grid.Cells[2].Value = LogicTypes.Name(v.Type);
                string disp = okRead ? LogicTypes.Display(v.Type, value) : "读取失败";
                grid.Cells[3].Value = disp;
                _lastValues[i] = disp;
            }
            // Clearing the selection and the current cell leaves no highlighted row after the
            // rebuild.
            _gridVars.ClearSelection();
            _gridVars.CurrentCell = null;
            string title = "内容监视（" + monitor.Count.ToString() + " 个）—— 只显示引用的变量";
            if (!string.Equals(_lblVars.Text, title, StringComparison.Ordinal)) _lblVars.Text = title;
            if (_lblVars.ForeColor != Ui.TextMain) _lblVars.ForeColor = Ui.TextMain;
        }

        private void JumpToSelectedError()
        {
            int idx = _lstErrors.SelectedIndex;
            if (idx < 0 || idx >= _errorLines.Count) return;
            int trueLine = _errorLines[idx];
            // Line numbers are 1-based; values below 1 are ignored.
            if (trueLine < 1) return;

            if (_cboMode.SelectedIndex == 1)
            {
                _ladder.GotoRung(trueLine - 1);
                _ladder.Focus();
                return;
            }

            string all = _txtSource.Text;
            int pos = 0;
            int line = 1;
            while (line < trueLine && pos < all.Length)
            {
                if (all[pos] == '\n') line++;
                pos++;
            }
            if (pos >= all.Length) return;
            int eol = all.IndexOf('\n', pos);
            if (eol < 0) eol = all.Length;
            _txtSource.Select(pos, eol - pos);
            _txtSource.ScrollToCaret();
            _txtSource.Focus();
        }

        // 诊断条目按内容折行测量高度，长条目不会被截断或画到下一条上。
        private void ErrList_MeasureItem(object sender, MeasureItemEventArgs e)
        {
            // The width is the client width minus 8 px (at least 60), matching the 4 px side
            // insets used when drawing, so measured and drawn wrapping agree; the height is the
            // wrapped text plus 6 px, never below ItemHeight.
            int width = Math.Max(60, _lstErrors.ClientSize.Width - 8);
            e.ItemWidth = width;
            if (e.Index < 0 || e.Index >= _lstErrors.Items.Count) { e.ItemHeight = Math.Max(17, _lstErrors.ItemHeight); return; }
            Size sz = TextRenderer.MeasureText(Convert.ToString(_lstErrors.Items[e.Index]), _lstErrors.Font,
                new Size(width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            e.ItemHeight = Math.Max(_lstErrors.ItemHeight, sz.Height + 6);
        }

        private void ErrList_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Paints its own selection background and text colour; unselected entries use the
            // list's ForeColor, which ShowDiagnostics sets to the success or danger colour.
            if (e.Index < 0 || e.Index >= _lstErrors.Items.Count) return;
            string text = Convert.ToString(_lstErrors.Items[e.Index]);
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (var g = new SolidBrush(selected ? Color.FromArgb(198, 224, 255) : e.BackColor))
                e.Graphics.FillRectangle(g, e.Bounds);
            var rect = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 2, Math.Max(10, e.Bounds.Width - 8), Math.Max(10, e.Bounds.Height - 4));
            Color fore = selected ? Color.FromArgb(30, 41, 59) : _lstErrors.ForeColor;
            TextRenderer.DrawText(e.Graphics, text, _lstErrors.Font, rect, fore,
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            if (selected) e.DrawFocusRectangle();
        }

        // ------------------------------------------------------------------
        // 语法高亮（SendMessage 的 WM_SETREDRAW 在重排期间屏蔽刷新）
        // ------------------------------------------------------------------
        private void Highlight()
        {
            // Returns at once when re-entered or when the text is unchanged since the last pass; a
            // pass resets all text to the base colour and recolours every token, so its cost grows
            // with the whole text, not with the size of the edit.
            if (_highlighting || this.IsDisposed) return;
            RichTextBox rtb = _txtSource;
            string text = rtb.Text;
            // 内容没变化就跳过。
            if (string.Equals(text, _lastHighlightText, StringComparison.Ordinal)) return;
            // The text is recorded before colouring starts, so a later call with identical text
            // skips the pass.
            _lastHighlightText = text;
            _highlighting = true;

            bool canSendMsg = rtb.IsHandleCreated;
            if (canSendMsg)
                SendMessage(rtb.Handle, 11, IntPtr.Zero, IntPtr.Zero);
            try
            {
                // The selection is saved because colouring works by selecting ranges; it is
                // restored at the end so the caret does not jump.
                int savedSel = rtb.SelectionStart;
                int savedLen = rtb.SelectionLength;
                rtb.SelectAll();
                rtb.SelectionColor = Ui.TextMain;

                foreach (StToken t in StLexer.Tokenize(text))
                {
                    // Tokens with no length or reaching outside the text are skipped; only
                    // keywords, numbers, strings and addresses get a colour, and everything else
                    // keeps the base colour.
                    if (t.Length <= 0 || t.Start < 0 || t.Start + t.Length > text.Length) continue;
                    Color color;
                    switch (t.Kind)
                    {
                        case StTokenKind.Keyword: color = Ui.Primary; break;
                        case StTokenKind.Number: color = Color.FromArgb(186, 117, 23); break;
                        case StTokenKind.String: color = Color.FromArgb(148, 60, 170); break;
                        case StTokenKind.Address: color = Color.FromArgb(15, 110, 86); break;
                        default: continue;
                    }
                    rtb.Select(t.Start, t.Length);
                    rtb.SelectionColor = color;
                }
                // Comments are coloured last, so their colour replaces any token colour inside
                // them.
                ColorizeComments(rtb, text);
                rtb.Select(savedSel, savedLen);
            }
            finally
            {
                if (canSendMsg)
                {
                    // Redraw is restored in finally even if colouring throws, and Invalidate
                    // forces the repaint that was held back.
                    SendMessage(rtb.Handle, 11, new IntPtr(1), IntPtr.Zero);
                    rtb.Invalidate();
                }
                _highlighting = false;
            }
        }

        /// <summary>
        /// Two passes: line comments from // up to but not including the newline, then block
        /// comments from (* through *), or to the end of the text when unclosed. Example: in x :=
        /// 1; // c followed by a newline, the // at index 8 and the newline at 12 select 4
        /// characters.
        /// </summary>
        private static void ColorizeComments(RichTextBox rtb, string text)
        {
            Color comment = Color.FromArgb(38, 145, 100);
            int i = 0;
            // Stops one character early because each check reads text[i + 1].
            while (i < text.Length - 1)
            {
                if (text[i] == '/' && text[i + 1] == '/')
                {
                    int eol = text.IndexOf('\n', i);
                    if (eol < 0) eol = text.Length;
                    rtb.Select(i, eol - i);
                    rtb.SelectionColor = comment;
                    i = eol;
                }
                else i++;
            }
            i = 0;
            while (i < text.Length - 1)
            {
                if (text[i] == '(' && text[i + 1] == '*')
                {
                    // The search starts after the opener, so (*) does not count as closed; for
                    // example, (* a *)b has its closer at 5, giving end 7 and a 7-character
                    // selection.
                    int end = text.IndexOf("*)", i + 2, StringComparison.Ordinal);
                    if (end < 0) end = text.Length;
                    else end += 2;
                    rtb.Select(i, Math.Max(0, end - i));
                    rtb.SelectionColor = comment;
                    i = end;
                }
                else i++;
            }
        }

        // ==================================================================
        // 控件树
        // ==================================================================
        private void InitializeComponent()
        {
            _bar = new System.Windows.Forms.Panel();
            _cboMode = new System.Windows.Forms.ComboBox();
            _btnCompile = new System.Windows.Forms.Button();
            _btnRun = new System.Windows.Forms.Button();
            _btnStop = new System.Windows.Forms.Button();
            _btnMonitor = new System.Windows.Forms.Button();
            _btnUnmonitor = new System.Windows.Forms.Button();
            _sep = new System.Windows.Forms.Panel();
            _lblScan = new System.Windows.Forms.Label();
            _numScan = new System.Windows.Forms.NumericUpDown();
            _lblState = new System.Windows.Forms.Label();

            _stPanel = new System.Windows.Forms.Panel();
            _ladderPanel = new System.Windows.Forms.Panel();
            _ladder = new LadderEditorControl();
            _side = new System.Windows.Forms.Panel();
            _lblErr = new System.Windows.Forms.Label();
            _lstErrors = new System.Windows.Forms.ListBox();
            _lblVars = new System.Windows.Forms.Label();
            _gridVars = new System.Windows.Forms.DataGridView();
            _colName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            _colAddr = new System.Windows.Forms.DataGridViewTextBoxColumn();
            _colType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            _colValue = new System.Windows.Forms.DataGridViewTextBoxColumn();
            _lblRuntime = new System.Windows.Forms.Label();
            _btnFold = new System.Windows.Forms.Button();
            _lblFoldTip = new System.Windows.Forms.Label();
            _txtSource = new System.Windows.Forms.RichTextBox();

            _bar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(_numScan)).BeginInit();
            _stPanel.SuspendLayout();
            _ladderPanel.SuspendLayout();
            _side.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(_gridVars)).BeginInit();
            this.SuspendLayout();

            // ----- _bar -----------------------------------------------------
            _bar.BackColor = System.Drawing.Color.FromArgb(247, 249, 252);
            _bar.Controls.Add(_cboMode);
            _bar.Controls.Add(_btnCompile);
            _bar.Controls.Add(_btnRun);
            _bar.Controls.Add(_btnStop);
            _bar.Controls.Add(_btnMonitor);
            _bar.Controls.Add(_btnUnmonitor);
            _bar.Controls.Add(_sep);
            _bar.Controls.Add(_lblScan);
            _bar.Controls.Add(_numScan);
            _bar.Controls.Add(_lblState);
            _bar.Dock = System.Windows.Forms.DockStyle.Top;
            _bar.Location = new System.Drawing.Point(0, 0);
            _bar.Name = "_bar";
            _bar.Size = new System.Drawing.Size(1085, 42);
            _bar.TabIndex = 0;

            _cboMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            _cboMode.Font = new System.Drawing.Font("微软雅黑", 9F);
            _cboMode.Items.AddRange(new object[] { "ST", "LD" });
            _cboMode.Location = new System.Drawing.Point(8, 8);
            _cboMode.Name = "_cboMode";
            _cboMode.Size = new System.Drawing.Size(96, 25);
            _cboMode.TabIndex = 0;
            _cboMode.SelectedIndex = 1;

            _btnCompile.BackColor = System.Drawing.Color.FromArgb(42, 108, 178);
            _btnCompile.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(42, 108, 178);
            _btnCompile.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            _btnCompile.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold);
            _btnCompile.ForeColor = System.Drawing.Color.White;
            _btnCompile.Location = new System.Drawing.Point(112, 7);
            _btnCompile.Name = "_btnCompile";
            _btnCompile.Size = new System.Drawing.Size(88, 27);
            _btnCompile.TabIndex = 1;
            _btnCompile.Text = "编译 (F5)";
            _btnCompile.UseVisualStyleBackColor = false;

            _btnRun.BackColor = System.Drawing.Color.White;
            _btnRun.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            _btnRun.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            _btnRun.Font = new System.Drawing.Font("微软雅黑", 9F);
            _btnRun.Location = new System.Drawing.Point(206, 7);
            _btnRun.Name = "_btnRun";
            _btnRun.Size = new System.Drawing.Size(70, 27);
            _btnRun.TabIndex = 2;
            _btnRun.Text = "运行";
            _btnRun.UseVisualStyleBackColor = false;

            _btnStop.BackColor = System.Drawing.Color.White;
            _btnStop.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            _btnStop.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            _btnStop.Font = new System.Drawing.Font("微软雅黑", 9F);
            _btnStop.Location = new System.Drawing.Point(282, 7);
            _btnStop.Name = "_btnStop";
            _btnStop.Size = new System.Drawing.Size(70, 27);
            _btnStop.TabIndex = 3;
            _btnStop.Text = "停止";
            _btnStop.UseVisualStyleBackColor = false;

            _btnMonitor.BackColor = System.Drawing.Color.White;
            _btnMonitor.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            _btnMonitor.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            _btnMonitor.Font = new System.Drawing.Font("微软雅黑", 9F);
            _btnMonitor.Location = new System.Drawing.Point(358, 7);
            _btnMonitor.Name = "_btnMonitor";
            _btnMonitor.Size = new System.Drawing.Size(76, 27);
            _btnMonitor.TabIndex = 4;
            _btnMonitor.Text = "监视";
            _btnMonitor.UseVisualStyleBackColor = false;

            _btnUnmonitor.BackColor = System.Drawing.Color.White;
            _btnUnmonitor.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            _btnUnmonitor.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            _btnUnmonitor.Font = new System.Drawing.Font("微软雅黑", 9F);
            _btnUnmonitor.Location = new System.Drawing.Point(440, 7);
            _btnUnmonitor.Name = "_btnUnmonitor";
            _btnUnmonitor.Size = new System.Drawing.Size(96, 27);
            _btnUnmonitor.TabIndex = 5;
            _btnUnmonitor.Text = "停止监视";
            _btnUnmonitor.UseVisualStyleBackColor = false;

            // 按钮组与"扫描间隔"之间的竖分隔线。
            _sep.BackColor = System.Drawing.Color.FromArgb(220, 226, 234);
            _sep.Location = new System.Drawing.Point(544, 10);
            _sep.Name = "_sep";
            _sep.Size = new System.Drawing.Size(1, 22);
            _sep.TabIndex = 6;

            _lblScan.Font = new System.Drawing.Font("微软雅黑", 9F);
            _lblScan.ForeColor = System.Drawing.Color.FromArgb(110, 120, 135);
            _lblScan.Location = new System.Drawing.Point(554, 11);
            _lblScan.Name = "_lblScan";
            _lblScan.Size = new System.Drawing.Size(88, 20);
            _lblScan.TabIndex = 7;
            _lblScan.Text = "扫描间隔 ms";

            _numScan.Font = new System.Drawing.Font("微软雅黑", 9F);
            _numScan.Increment = new decimal(new int[] { 5, 0, 0, 0 });
            _numScan.Location = new System.Drawing.Point(650, 8);
            _numScan.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            _numScan.Name = "_numScan";
            _numScan.Size = new System.Drawing.Size(72, 23);
            _numScan.TabIndex = 8;
            _numScan.Value = new decimal(new int[] { 10, 0, 0, 0 });

            _lblState.Font = new System.Drawing.Font("微软雅黑", 9F);
            _lblState.ForeColor = System.Drawing.Color.FromArgb(110, 120, 135);
            _lblState.Location = new System.Drawing.Point(734, 11);
            _lblState.Name = "_lblState";
            _lblState.Size = new System.Drawing.Size(360, 20);
            _lblState.TabIndex = 9;
            _lblState.Text = "状态(成功)：未编译";

            // ----- _stPanel（ST 编辑区 + 梯形图编辑区 + 诊断抽屉；ST 智能提示浮层也挂在这里）-------
            _stPanel.Controls.Add(_ladderPanel);
            _stPanel.Controls.Add(_side);
            _stPanel.Controls.Add(_txtSource);
            _stPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            _stPanel.Location = new System.Drawing.Point(0, 42);
            _stPanel.Name = "_stPanel";
            _stPanel.Size = new System.Drawing.Size(1085, 673);
            _stPanel.TabIndex = 1;

            _ladderPanel.Controls.Add(_ladder);
            _ladderPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            _ladderPanel.Location = new System.Drawing.Point(0, 0);
            _ladderPanel.Name = "_ladderPanel";
            _ladderPanel.Size = new System.Drawing.Size(725, 673);
            _ladderPanel.TabIndex = 2;
            _ladderPanel.Visible = false;

            _ladder.BackColor = System.Drawing.Color.White;
            _ladder.Dock = System.Windows.Forms.DockStyle.Fill;
            _ladder.Font = new System.Drawing.Font("微软雅黑", 9F);
            _ladder.Location = new System.Drawing.Point(0, 0);
            _ladder.Name = "_ladder";
            _ladder.Size = new System.Drawing.Size(725, 673);
            _ladder.TabIndex = 0;

            // ----- _side（右侧诊断抽屉）-------------------------------
            _side.BackColor = System.Drawing.Color.White;
            _side.Controls.Add(_lblErr);
            _side.Controls.Add(_lstErrors);
            _side.Controls.Add(_lblVars);
            _side.Controls.Add(_gridVars);
            _side.Controls.Add(_lblRuntime);
            _side.Controls.Add(_btnFold);
            _side.Controls.Add(_lblFoldTip);
            _side.Dock = System.Windows.Forms.DockStyle.Right;
            _side.Location = new System.Drawing.Point(725, 0);
            _side.Name = "_side";
            _side.Size = new System.Drawing.Size(360, 673);
            _side.TabIndex = 1;

            _lblErr.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            _lblErr.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold);
            _lblErr.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            _lblErr.Location = new System.Drawing.Point(10, 8);
            _lblErr.Name = "_lblErr";
            _lblErr.Size = new System.Drawing.Size(340, 20);
            _lblErr.TabIndex = 0;
            _lblErr.Text = "编译诊断 —— 尚未编译";

            _lstErrors.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            _lstErrors.BackColor = System.Drawing.Color.FromArgb(251, 252, 254);
            _lstErrors.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _lstErrors.Font = new System.Drawing.Font("微软雅黑", 9F);
            _lstErrors.ForeColor = System.Drawing.Color.FromArgb(190, 55, 50);
            _lstErrors.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawVariable;
            _lstErrors.IntegralHeight = false;
            _lstErrors.ItemHeight = 17;
            _lstErrors.Location = new System.Drawing.Point(10, 30);
            _lstErrors.Name = "_lstErrors";
            _lstErrors.Size = new System.Drawing.Size(340, 215);
            _lstErrors.TabIndex = 1;

            _lblVars.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            _lblVars.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold);
            _lblVars.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            _lblVars.Location = new System.Drawing.Point(10, 250);
            _lblVars.Name = "_lblVars";
            _lblVars.Size = new System.Drawing.Size(340, 20);
            _lblVars.TabIndex = 2;
            _lblVars.Text = "内容监视（0 个）—— 编译成功后显示";

            _gridVars.AllowUserToAddRows = false;
            _gridVars.AllowUserToDeleteRows = false;
            _gridVars.AllowUserToResizeRows = false;
            _gridVars.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right);
            _gridVars.BackgroundColor = System.Drawing.Color.White;
            _gridVars.ColumnHeadersHeight = 26;
            _gridVars.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _gridVars.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { _colName, _colAddr, _colType, _colValue });
            _gridVars.Location = new System.Drawing.Point(10, 274);
            _gridVars.Name = "_gridVars";
            _gridVars.Size = new System.Drawing.Size(340, 369);
            _gridVars.TabIndex = 3;

            _colName.HeaderText = "名字";
            _colName.Name = "colName";
            _colName.ReadOnly = true;
            _colName.Width = 90;
            _colAddr.HeaderText = "地址/绑定";
            _colAddr.Name = "colAddr";
            _colAddr.ReadOnly = true;
            _colType.HeaderText = "类型";
            _colType.Name = "colType";
            _colType.ReadOnly = true;
            _colType.Width = 62;
            _colValue.HeaderText = "值";
            _colValue.Name = "colValue";
            _colValue.ReadOnly = true;
            _colValue.Width = 68;

            _lblRuntime.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            _lblRuntime.BackColor = System.Drawing.Color.FromArgb(247, 249, 252);
            _lblRuntime.Font = new System.Drawing.Font("微软雅黑", 9F);
            _lblRuntime.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            _lblRuntime.Location = new System.Drawing.Point(9, 646);
            _lblRuntime.Name = "_lblRuntime";
            _lblRuntime.Size = new System.Drawing.Size(340, 24);
            _lblRuntime.TabIndex = 4;
            _lblRuntime.Text = "[运行] 循环 0 次, 平均 0 ms/次";
            _lblRuntime.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            _btnFold.BackColor = System.Drawing.Color.FromArgb(243, 246, 249);
            _btnFold.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(214, 221, 231);
            _btnFold.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            _btnFold.Font = new System.Drawing.Font("微软雅黑", 7F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            _btnFold.ForeColor = System.Drawing.Color.FromArgb(70, 80, 95);
            _btnFold.Location = new System.Drawing.Point(322, 7);
            _btnFold.Name = "_btnFold";
            _btnFold.Size = new System.Drawing.Size(28, 20);
            _btnFold.TabIndex = 5;
            _btnFold.Text = "»";
            _btnFold.UseVisualStyleBackColor = false;

            _lblFoldTip.Font = new System.Drawing.Font("微软雅黑", 8.5F);
            _lblFoldTip.ForeColor = System.Drawing.Color.FromArgb(110, 120, 135);
            _lblFoldTip.Location = new System.Drawing.Point(2, 36);
            _lblFoldTip.Name = "_lblFoldTip";
            _lblFoldTip.Size = new System.Drawing.Size(24, 240);
            _lblFoldTip.TabIndex = 6;
            _lblFoldTip.Text = "编译诊断和歷果 · 点 « 关闭";
            _lblFoldTip.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            _lblFoldTip.Visible = false;

            // ----- _txtSource -----------------------------------------------
            _txtSource.AcceptsTab = true;
            _txtSource.BackColor = System.Drawing.Color.White;
            _txtSource.BorderStyle = System.Windows.Forms.BorderStyle.None;
            _txtSource.DetectUrls = false;
            _txtSource.Dock = System.Windows.Forms.DockStyle.Fill;
            _txtSource.Font = new System.Drawing.Font("微软雅黑", 10.5F);
            // 失焦时保留选区显示。
            _txtSource.HideSelection = false;
            _txtSource.Location = new System.Drawing.Point(0, 0);
            _txtSource.Name = "_txtSource";
            _txtSource.Size = new System.Drawing.Size(1085, 673);
            _txtSource.TabIndex = 0;
            _txtSource.Text = "";
            _txtSource.WordWrap = false;

            // ----- LogicEditorControl ---------------------------------------
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(_stPanel);
            this.Controls.Add(_bar);
            this.Name = "LogicEditorControl";
            this.Size = new System.Drawing.Size(1085, 715);

            _bar.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(_numScan)).EndInit();
            _stPanel.ResumeLayout(false);
            _ladderPanel.ResumeLayout(false);
            _side.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(_gridVars)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
