/*
 * Hosts the structured-text logic editor and links it to a PlcRuntime built over shared PlcMemory.
 * Init must run before LoadProgram, because LoadProgram calls _runtime.Stop without a null check.
 * LoadProgram and Stop raise the _loading flag inside try/finally, so programmatic edits do not
 * report the project as changed. The source box's key handler drives the completion popup: while
 * the popup is visible, navigation keys move its list, and otherwise Ctrl+Space opens it by hand.
 * Shutdown stops the highlight timer, disposes the popup and stops the runtime.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// ST 逻辑编辑 / 运行控制 (集成进主界面的"逻辑编辑"面板).
    /// 工具条: 模式 + 编译/运行/停止/监控/取消监控 + 扫描周期; 左侧 ST 源码 (语法染色);
    /// 侧栏 编译结果 + 变量状态监控; 梯形图面板.
    /// </summary>
    internal sealed partial class LogicEditorControl : UserControl
    {
        // 工具条切换按钮配色.
        private static readonly Color ToggleRun = Color.FromArgb(38, 145, 100);      // 运行中 (绿)
        private static readonly Color ToggleStop = Color.FromArgb(108, 117, 132);    // 停止 / 离线 (灰)
        private static readonly Color ToggleMonitor = Color.FromArgb(42, 108, 178);  // 监视 / 在线 (蓝)
        private static readonly Color ToggleOffFore = Color.FromArgb(70, 80, 95);
        private static readonly Color ToggleOffBackOff = Color.FromArgb(243, 246, 249);
        private static readonly Color ToggleOffBorder = Color.FromArgb(220, 226, 234);
        private static readonly Color ToggleOffBorderOff = Color.FromArgb(232, 237, 243);
        /// <summary>
        /// The fonts are static, so every instance of the control shares them; the bold one marks a
        /// toggle button in its on state.
        /// </summary>
        private static readonly Font ToggleFontOff = new Font("Microsoft YaHei UI", 9F);
        private static readonly Font ToggleFontOn = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);


        private PlcRuntime _runtime;
        private System.Windows.Forms.Timer _highlightTimer;   // 高亮防抖 (停止输入后再染色 + 编译)
        private string[] _lastValues;         // 上一轮变量快照
        /// <summary>
        /// Shutdown sets this; volatile makes the write visible to any thread that reads the field.
        /// </summary>
        private volatile bool _shuttingDown;
        private readonly List<int> _errorLines = new List<int>();
        private readonly HashSet<string> _occupiedKeys = new HashSet<string>();     // 画面等外部组态占用的变量键
        private List<WatchItem> _watchItems = new List<WatchItem>();   // 当前变量监看
        // 外部变量 (实参引用) — 编译前把 Name 替换. 由用户维护, 编译不重置 Force.
        private List<LogicVar> _external = new List<LogicVar>();
        private bool _compiled;     // 上次编译成功
        private bool _loading = false;   // 加载程序中: 抑制联动
        private bool _highlighting = false;   // 高亮重染中: 暂停源码 TextChanged 防抖, 避免染色反触发
        private string _lastHighlightText;    // 上次染色的文本快照: 文本未变时跳过全文重染

        public event Action<string> Status;   // 状态信息
        public event Action SourceChanged;     // 源码被编辑 -> 标记项目未保存
        public Action<bool> RequestRun;        // 开始/停止运行 -> 请求主窗口切换主工作台+运行+显示监控窗
        public Action<int> RequestScanInterval; // 扫描周期被改 -> 立即广播到运行容器
        private bool _monitoring;              // 监控开关 (工具栏 监控 态)
        /// <summary>
        /// Reports the toolbar monitor toggle state that LoadProgram and Stop change through
        /// SetMonitoring.
        /// </summary>
        public bool IsMonitoring() { return _monitoring; }
        private StCompletionPopup _tip;        // 自动完成下拉
        private List<StCompletionItem> _tipPool;   // 自动完成候选池: 注释集/变量集改变才重建
        private bool _tipPoolDirty = true;
        private bool _autoTip = true;          // IntelliSense 开关 (默认开). 关闭后只剩 Ctrl+Space 手动触发
        private bool _inserting;               // 接受补全自动插入时用, 抑制自动弹出
        public bool IsIntelliSenseEnabled() { return _autoTip; }
        /// <summary>
        /// Turning IntelliSense off also closes any popup that is open, so no stale list stays on
        /// screen.
        /// </summary>
        public void SetIntelliSense(bool on) { _autoTip = on; if (!on) HideTip(); }

        private Panel _bar;
        private ComboBox _cboMode;
        private Button _btnCompile, _btnRun, _btnStop, _btnMonitor, _btnUnmonitor;   // 工具条
        private Panel _sep;
        private Label _lblScan;
        private NumericUpDown _numScan;
        private Label _lblState;
        private Panel _stPanel;
        private RichTextBox _txtSource;
        private Panel _side;
        private Label _lblErr;
        private ListBox _lstErrors;
        private Label _lblVars;
        private DataGridView _gridVars;
        private DataGridViewTextBoxColumn _colName;
        private DataGridViewTextBoxColumn _colAddr;
        private DataGridViewTextBoxColumn _colType;
        private DataGridViewTextBoxColumn _colValue;
        private Label _lblRuntime;
        private Panel _ladderPanel;
        private LadderEditorControl _ladder;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public void Shutdown()
        {
            // The flag is raised before anything is torn down, and _tip is set to null after
            // Dispose so later HideTip calls do nothing.
            _shuttingDown = true;
            if (_highlightTimer != null) _highlightTimer.Stop();
            if (_tip != null) { _tip.Dispose(); _tip = null; }
            if (_runtime != null) { _runtime.Stop(); }
        }

        public void Init(PlcMemory memory)
        {
            _runtime = new PlcRuntime(memory);
            // Log can be raised away from the UI thread, so BeginInvoke posts RaiseStatus to it;
            // messages that arrive before the handle exists are dropped.
            _runtime.Log += s => { if (IsHandleCreated) BeginInvoke(new Action(() => RaiseStatus(s))); };
        }

        /// <summary>
        /// Returns null until Init has run.
        /// </summary>
        public PlcRuntime GetRuntime() { return _runtime; }

        public string GetSource() { return _txtSource.Text; }
        public string GetLadderJson() { return _ladder.GetLadderProgram(); }
        public int GetScanIntervalMs() { return 50; }
        public int GetMode() { return 1; }   // 固定 信必达模式 (= PlcRuntime.MODE_INOVANCE)
        public bool IsLogicRunning() { return _runtime != null && _runtime.IsRunning; }
        /// <summary>
        /// 加载程序 (工作台集成): autoRun=true 时恢复工具条上次运行态 = 自动编译并启动扫描则同时开监控, 否则停止扫描且停止监控;
        /// mode/monitoring 由工作台持久化于项目.
        /// </summary>
        public void LoadProgram(string source, int scanMs, bool autoRun, string ladderJson, int mode, bool monitoring)
        {
            _loading = true;
            try
            {
                _external = new List<LogicVar>();   // 外部变量属当前程序, 加载清空 (主窗口再注入全局)
                _txtSource.Text = source ?? string.Empty;
                // Clamps the scan period to 10..1000 ms: 5 becomes 10, 5000 becomes 1000, and 200
                // stays 200.
                _numScan.Value = Math.Max(10, Math.Min(1000, scanMs));
                _ladder.Set(ladderJson);
                // The compile result gates auto-run: a program that fails to compile is never
                // started, even when autoRun is true.
                _compiled = Compile(false, true);
                UpdateStateLabel(false, null);
                // On the non-running path, monitoring is turned off and all forces are cleared, so
                // no forced value carries over from the previous program.
                if (autoRun && _compiled) { StartRun(); SetMonitoring(monitoring); }
                else { StopRun(); _runtime.Stop(); SetMonitoring(false); _runtime.ClearAllForces(); }
            }
            finally { _loading = false; }
        }
        /// <summary>外部变量集合 (主窗口全局的克隆): 编译时替换 Name. 外部变量由用户维护, 编译不重置 Force.</summary>
        public void SetExternalVars(List<WatchItem> items)
        {
            _external = new List<LogicVar>();
            if (items != null) foreach (var it in items) if (it != null && it.Role == "外部") _external.Add(it);   // 只收 外部变量
        }
        public void SetOccupiedKeys(List<string> keys)
        {
            _occupiedKeys.Clear();
            if (keys != null) foreach (var k in keys) if (!string.IsNullOrEmpty(k)) _occupiedKeys.Add(k);
            _tipPoolDirty = true;   // 占用键参与候选池, 须重建
        }

        /// <summary>程序切换前停止运行+清强制, 避免还在扫描.</summary>
        public void Stop()
        {
            _loading = true;
            // The null checks let Stop run safely before Init has created the runtime, unlike
            // LoadProgram.
            try { StopRun(); if (_runtime != null) _runtime.Stop(); SetMonitoring(false); if (_runtime != null) _runtime.ClearAllForces(); }
            finally { _loading = false; }
        }

        /// <summary>由外部变量面板触发: 当前监控列表变量显示/隐藏变更 -> 重建监控表.</summary>
        public void RefreshRuntime() { RebuildVarGrid(); if (!_loading) RaiseSourceChanged(); }

        // IntelliSense ---------------------------------------------------
        private void TxtSource_KeyDown(object sender, KeyEventArgs e)
        {
            if (_tip != null && _tip.Visible && _tip.Lb != null)
            {
                // Counts the rows visible in the popup list; Max(1, ...) guards against a zero
                // item height. Example: a 160 px list with 16 px items gives 10, so PageUp and
                // PageDown move 9 rows and keep one row of context.
                int n = _tip.Lb.ClientSize.Height / Math.Max(1, _tip.Lb.ItemHeight);
                if (n < 1) n = 1;
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown || e.KeyCode == Keys.Home || e.KeyCode == Keys.End)
                {
                    // Suppressing the key keeps the caret in the source box still while the popup
                    // selection moves.
                    e.SuppressKeyPress = true;
                    // Up wraps from the first item to the last, and Down wraps from the last back
                    // to 0 via the modulo.
                    if (e.KeyCode == Keys.Up) { int i = _tip.Lb.SelectedIndex - 1; if (i < 0) i = _tip.Lb.Items.Count - 1; _tip.Lb.SelectedIndex = i; }
                    else if (e.KeyCode == Keys.Down) _tip.Lb.SelectedIndex = (_tip.Lb.SelectedIndex + 1) % _tip.Lb.Items.Count;
                    else if (e.KeyCode == Keys.PageUp) _tip.Lb.SelectedIndex = Math.Max(0, _tip.Lb.SelectedIndex - (n - 1));
                    else if (e.KeyCode == Keys.PageDown) _tip.Lb.SelectedIndex = Math.Min(_tip.Lb.Items.Count - 1, _tip.Lb.SelectedIndex + (n - 1));
                    else if (e.KeyCode == Keys.Home) _tip.Lb.SelectedIndex = 0;
                    else if (e.KeyCode == Keys.End) _tip.Lb.SelectedIndex = Math.Max(0, _tip.Lb.Items.Count - 1);
                    return;
                }
                if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Tab)
                {
                    // Enter or Tab inserts the selected candidate; with nothing selected it only
                    // closes the popup.
                    e.SuppressKeyPress = true; var it = _tip.SelItem(); if (it != null) AcceptCompletion(it); else HideTip(); return;
                }
                if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true; HideTip(); return;
                }
                if (e.KeyCode == Keys.Back)
                {
                    // Backspace is not suppressed, so the refresh is deferred with BeginInvoke
                    // until the box has deleted the character and the list filters on the updated
                    // text. It reopens only with auto-tip on and the popup not reporting
                    // FormOwned.
                    BeginInvoke(new Action(() => { if ((_tip == null || !_tip.FormOwned) && _autoTip) ShowCompletion(false); }));
                }
            }
            else if (e.KeyCode == Keys.Space && e.Control)
            {
                // 手动补全: 关闭 自动弹出 时也可按 Ctrl+Space 唤出
                e.SuppressKeyPress = true; ShowCompletion(true);
            }
        }
        private void TxtSource_Leave(object sender, EventArgs e)
        {
            // While the popup reports FormOwned, leaving the source box keeps it open; any other
            // loss of focus hides it.
            if (_tip != null && _tip.FormOwned) return;
            if (_tip != null) _tip.Hide();
        }
        /// <summary>
        /// Null-safe, so it can be called after Shutdown has disposed the popup.
        /// </summary>
        private void HideTip()
        {
            if (_tip != null) _tip.Hide();
        }
    }
}
