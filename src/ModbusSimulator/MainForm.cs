/*
 * Builds the simulator's main window around one shared PlcMemory, handing it to the Modbus device
 * server, the rule engine, the hex, watch and logic editors and a scan scheduler. Control events
 * are wired so that edits flow straight into the server, the engine and the saved configuration.
 * ApplyConfig pushes AppConfig values into the controls and services, and CollectConfig reads the
 * controls back into AppConfig. A timer with a fixed 1000 ms interval runs beside the refresh
 * timer, and _rateHistory is scaled by UpdateChartCeil and drawn by Chart_Paint as a raw line and
 * a smoothed request-rate line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>Modbus 仿真器主窗口：配置监听与串口/从站参数。</summary>
    public partial class MainForm : Form
    {
        private AppConfig _cfg;
        /// <summary>
        /// One memory image passed to the server, engine, hex, watch and logic views; it is
        /// readonly, so every one of them keeps working on the same instance for the form's
        /// lifetime.
        /// </summary>
        private readonly PlcMemory _memory = new PlcMemory();
        private MbDeviceServer _server;
        private SimEngine _engine;
        private ScanScheduler _scan;
        private Label[] _cardValues;
        /// <summary>
        /// Request-rate samples read by UpdateChartCeil and Chart_Paint, and drawn left to right in
        /// list order.
        /// </summary>
        private readonly List<int> _rateHistory = new List<int>();
        private long _lastRequestCount;
        /// <summary>
        /// Baud rates in the same order as _cboBaud's items: ApplyConfig, CollectConfig and
        /// ApplyLinkSettingsToServer convert between a rate and a combo index by position in this
        /// array.
        /// </summary>
        private static readonly int[] BaudRates = { 9600, 19200, 38400, 57600, 115200 };
        /// <summary>
        /// Fixed 1000 ms interval, set in the constructor and not tied to the refresh setting.
        /// </summary>
        private Timer _rateTimer;
        private readonly Queue<string> _logQueue = new Queue<string>();
        private readonly object _logLock = new object();
        /// <summary>
        /// General refresh timer; its interval starts at the configured value and then follows
        /// _numRefresh.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Set to true by the exit menu item and the tray exit item just before they call Close, so
        /// the flag is already true when FormClosing is raised.
        /// </summary>
        private bool _allowClose;
        private bool _restarting;
        /// <summary>
        /// Volatile, so a write made on one thread is seen by reads on another without a lock.
        /// </summary>
        private volatile bool _shuttingDown;
        private PlcProject _project;
        private string _projectPath;
        private bool _dirty;
        private readonly List<string> _recentProjects = new List<string>();
        internal static Func<string, string, MessageBoxButtons, MessageBoxDefaultButton, DialogResult> CloseConfirmHook;
        private ContextMenuStrip _evtMenu;
        private System.ComponentModel.IContainer components;
        private Panel _topBar;
        private Label _lblPort;
        private NumericUpDown _numPort;
        private Button _btnStart;
        private GroupBox _linkBox;
        private Label _lblProtocol;
        private ComboBox _cboProtocol;
        private Label _lblSerial;
        private ComboBox _cboSerial;
        private Label _lblBaud;
        private ComboBox _cboBaud;
        private Label _lblNode;
        private NumericUpDown _numNode;
        private Label _lblLinkHint;
        private Button _btnNewProj;
        private Button _btnOpenProj;
        private Button _btnSave;
        private Button _btnSaveAsProj;
        private MenuStrip _menu;
        private ToolStripMenuItem _mnuProject;
        private ToolStripMenuItem _mnuNewProject;
        private ToolStripMenuItem _mnuOpenProject;
        private ToolStripMenuItem _mnuSaveProject;
        private ToolStripMenuItem _mnuSaveProjectAs;
        private ToolStripSeparator _mnuSepProj1;
        private ToolStripMenuItem _mnuRecent;
        private ToolStripMenuItem _mnuOpenProjectFolder;
        private ToolStripSeparator _mnuSepProj2;
        private ToolStripMenuItem _mnuExit;
        private ToolStripMenuItem _mnuDebug;
        private ToolStripMenuItem _mnuQuickStart;
        private ToolStripMenuItem _mnuSelfTest;
        private ToolStripMenuItem _mnuHelp;
        private ToolStripMenuItem _mnuContact;
        private ToolStripMenuItem _mnuAbout;
        private TabControl _tabs;
        private TabPage _tabOverview;
        private TabPage _tabHex;
        private TabPage _tabWatch;
        private TabPage _tabRules;
        private TabPage _tabPackets;
        private TabPage _tabClients;
        private TabPage _tabLog;
        private TabPage _tabSettings;
        private TabPage _tabLogic;
        private Panel _pageOverview;
        private HexEditorControl _hex;
        private WatchControl _watch;
        private RuleEditorControl _rules;
        private PacketLogControl _packets;
        private ClientListControl _clients;
        private LogicEditorControl _logic;
        private Panel _pageLog;
        private Panel _pageSettings;
        private Panel _stateCard;
        private Label _lblRunState;
        private Label _lblRunDetail;
        private Button _btnQuickClear;
        private Panel _cards;
        private Panel _card0;
        private Panel _card1;
        private Panel _card2;
        private Panel _card3;
        private Panel _card4;
        private Panel _card5;
        private Label _cardTitle0;
        private Label _cardTitle1;
        private Label _cardTitle2;
        private Label _cardTitle3;
        private Label _cardTitle4;
        private Label _cardTitle5;
        private Label _cardValue0;
        private Label _cardValue1;
        private Label _cardValue2;
        private Label _cardValue3;
        private Label _cardValue4;
        private Label _cardValue5;
        private Label _chartTitle;
        private PictureBox _chart;
        private Label _eventTitle;
        private ListBox _lstEvents;
        private Panel _logBar;
        private Button _btnLogClear;
        private Button _btnLogExport;
        private Button _btnLogOpenFolder;
        private Label _lblLogHint;
        private TextBox _txtLog;
        private Button _btnDisconnectAll;
        private Label _settingsTitle;
        private Panel _settingsBox;
        private CheckBox _chkAutoStart;
        private CheckBox _chkVerbose;
        private CheckBox _chkMinimizeTray;
        private CheckBox _chkAutoRefresh;
        private CheckBox _chkStringPadding;
        private CheckBox _chkPacketLog;
        private Label _lblStringEnc;
        private ComboBox _cboStringEnc;
        private NumericUpDown _numRefresh;
        private NumericUpDown _numMaxLog;
        private bool _applyingConfig;
        private Label _lblRefresh;
        private Label _lblMaxLog;
        private Label _cfgTitle;
        private Label _lblConfigPath;
        private Button _btnSaveNow;
        private Button _btnResetCfg;
        private Label _settingsNote;
        private StatusStrip _statusStrip;
        private ToolStripStatusLabel _sslState;
        private ToolStripStatusLabel _sslEndpoint;
        private ToolStripStatusLabel _sslClients;
        private ToolStripStatusLabel _sslRequests;
        private ToolStripStatusLabel _sslRw;
        private ToolStripStatusLabel _sslBytes;
        private ToolStripStatusLabel _sslUptime;
        private ToolStripStatusLabel _sslHint;
        private ToolStripSeparator _sep1;
        private ToolStripSeparator _sep2;
        private ToolStripSeparator _sep3;
        private ToolStripSeparator _sep4;
        private ToolStripSeparator _sep5;
        private ToolStripSeparator _sep6;
        private ToolStripSeparator _sep7;
        private NotifyIcon _tray;
        private ContextMenuStrip _trayMenu;
        private ToolStripMenuItem _trayShow;
        private ToolStripMenuItem _trayToggle;
        private ToolStripSeparator _traySep;
        private ToolStripMenuItem _trayExit;

        /// <summary>强制设计态开关。</summary>
        internal static bool ForceDesignMode
        {
            // Passes straight through to DesignUtil, so setting it here changes the value that
            // IsDesignTime-based checks see.
            [MethodImpl(MethodImplOptions.NoInlining)] get { return DesignUtil.ForceDesignMode; }
            [MethodImpl(MethodImplOptions.NoInlining)] set { DesignUtil.ForceDesignMode = value; }
        }

        /// <summary>
        /// The constructor reads this to skip all runtime setup while the form is hosted by the
        /// designer.
        /// </summary>
        private static bool IsDesignTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return DesignUtil.IsDesignTime; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MainForm()
        {
            // The card labels only exist after InitializeComponent, so the array on the next line
            // must be built after it.
            InitializeComponent();
            _cardValues = new Label[] { _cardValue0, _cardValue1, _cardValue2, _cardValue3, _cardValue4, _cardValue5 };
            // At design time the form stops here, leaving _server, _engine and the timers null;
            // ApplyLinkSettingsToServer guards against a null _server for this reason.
            if (IsDesignTime) { return; }

            _cfg = AppConfig.Load(AppConfig.DefaultPath);
            _server = new MbDeviceServer(_memory);
            // The engine gets a callback rather than a flag, so it asks the logic editor for its
            // running state each time it needs it.
            _engine = new SimEngine(_memory, () => _logic != null && _logic.IsLogicRunning());
            _hex.Init(_memory);
            _hex.InitRegisterTypes(_cfg.RegisterTypes);
            _watch.Init(_memory, IsStringPaddingEnabled);
            _clients.Init(_server);
            _logic.Init(_memory);
            // Needs _logic.Init to have run first, because the scheduler takes the runtime the
            // logic editor owns.
            _scan = new ScanScheduler(_engine, _logic.GetRuntime());
            _scan.SetInterval(_logic.GetScanIntervalMs());
            // The logic editor can start or stop the simulation: true always calls StartServer,
            // and false stops only if the server is running.
            _logic.RequestRun = (run) => { OnLogicEnabledChanged(run); if (run) { StartServer(); } else if (_server.Running) { StopServer(); } };
            _logic.RequestScanInterval = OnScanIntervalChanged;
            _lblConfigPath.Text = "配置文件：";

            Ui.EnableDoubleBuffer(this, true);
            Ui.EnableDoubleBuffer(_chart, true);

            // Handlers are attached before ApplyConfig, so ApplyConfig's control assignments raise
            // them. One of them writes _timer.Interval, which is why the timers are created before
            // ApplyConfig runs.
            BindUiEvents();
            BindServerEvents();

            _timer = new Timer();
            _timer.Interval = _cfg.RefreshIntervalMs;
            _timer.Tick += Timer_Tick;
            _rateTimer = new Timer();
            _rateTimer.Interval = 1000;
            _rateTimer.Tick += RateTimer_Tick;

            // ApplyConfig clamps the refresh value to 100–5000. A stored 50 starts _timer at 50;
            // setting _numRefresh to 100 then raises ValueChanged, which moves the timer to 100.
            ApplyConfig();
            _timer.Start();
            _rateTimer.Start();
            InitProject();
            RebuildRecentMenu();
            // With auto-start the server is started here. Otherwise UpdateServerUi only refreshes
            // the controls to the stopped state.
            if (_cfg.AutoStart) { StartServer(); } else { UpdateServerUi(); }
            SetHint("仿真服务未启动，成功通过校验之后再启动仿真服务");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BindUiEvents()
        {
            KeyDown += MainForm_KeyDown;
            FormClosing += MainForm_FormClosing;
            Resize += MainForm_Resize;
            // A protocol change marks the project changed, toggles the port and serial fields, then
            // pushes the new mode to the server. The serial, baud and node controls push their
            // values the same way on every change; they and the port mark the project changed.
            _cboProtocol.SelectedIndexChanged += OnLinkModeChanged;
            _cboSerial.TextChanged += delegate { ApplyLinkSettingsToServer(); };
            _cboBaud.SelectedIndexChanged += delegate { ApplyLinkSettingsToServer(); };
            _numNode.ValueChanged += delegate { ApplyLinkSettingsToServer(); };
            _cboSerial.TextChanged += OnLinkParamTextChanged;
            _cboBaud.SelectedIndexChanged += OnLinkParamChanged;
            _numNode.ValueChanged += OnLinkParamValueChanged;
            _numPort.ValueChanged += OnLinkParamValueChanged;
            _btnStart.Click += delegate { ToggleServer(); };
            _btnNewProj.Click += delegate { NewProject(); };
            _btnOpenProj.Click += delegate { OpenProjectDialog(); };
            _btnSave.Click += delegate { SaveProject(true); };
            _btnSaveAsProj.Click += delegate { SaveProjectAs(); };
            _mnuNewProject.Click += delegate { NewProject(); };
            _mnuOpenProject.Click += delegate { OpenProjectDialog(); };
            _mnuSaveProject.Click += delegate { SaveProject(true); };
            _mnuSaveProjectAs.Click += delegate { SaveProjectAs(); };
            _mnuOpenProjectFolder.Click += delegate { OpenProjectFolderAction(); };
            _mnuExit.Click += delegate { _allowClose = true; Close(); };
            _mnuSelfTest.Click += delegate { RunSelfTest(); };
            _mnuAbout.Click += OnAboutClick;
            _cboStringEnc.SelectedIndexChanged += delegate { MbValueCodec.StringEncoding = MbValueCodec.ParseStringEncoding(_cboStringEnc.SelectedIndex == 1 ? "GBK" : "UTF-8"); SaveConfig(false); };
            // Switching tabs recomputes the scale and forces a repaint of the chart.
            _tabs.SelectedIndexChanged += delegate { UpdateChartCeil(); _chart.Invalidate(); };
            _lstEvents.DrawItem += LstEvents_DrawItem;
            _lstEvents.MeasureItem += LstEvents_MeasureItem;
            _lstEvents.KeyDown += LstEvents_KeyDown;
            _lstEvents.MouseDown += LstEvents_MouseDown;
            _lstEvents.Resize += LstEvents_Resize;
            _chart.Paint += Chart_Paint;
            _btnQuickClear.Click += delegate { ResetProjectMemory(); };
            _hex.Status += SetHint;
            _watch.Status += SetHint;
            _watch.ItemsChanged += delegate { OnWatchItemsChanged(); SaveConfig(false); };
            _rules.Status += SetHint;
            _rules.WatchSource = delegate { return _watch.GetItems(); };
            // A rule edit updates the running engine at once and then persists the config.
            _rules.RulesChanged += delegate { OnRulesChanged(); SaveConfig(false); };
            _rules.ToggleEngine += ToggleEngine;
            _logic.Status += SetHint;
            _logic.SourceChanged += delegate { OnLogicChanged(); SaveConfig(false); };
            _packets.Status += SetHint;
            _clients.Status += SetHint;
            _btnLogClear.Click += OnClearLogClick;
            _btnLogExport.Click += delegate { ExportLog(); };
            _btnLogOpenFolder.Click += delegate { OpenConfigFolder(); };
            _btnDisconnectAll.Click += delegate { _server.DisconnectAll(); SetHint("已发送断开指令"); };
            // Verbose goes to the server at once but is not saved here; CollectConfig picks it up
            // later.
            _chkVerbose.CheckedChanged += delegate { _server.Verbose = _chkVerbose.Checked; };
            _numPort.ValueChanged += delegate { SaveConfig(false); };
            _chkStringPadding.CheckedChanged += delegate { _cfg.UseStringPadding = _chkStringPadding.Checked; SaveConfig(false); };
            _chkMinimizeTray.CheckedChanged += delegate { _cfg.MinimizeToTray = _chkMinimizeTray.Checked; SaveConfig(false); };
            _chkAutoRefresh.CheckedChanged += delegate { _hex.AutoRefresh = _chkAutoRefresh.Checked; };
            _chkPacketLog.CheckedChanged += delegate { _packets.Enabled = _chkPacketLog.Checked; SaveConfig(false); };
            // The new interval takes effect on the running timer immediately.
            _numRefresh.ValueChanged += delegate { _timer.Interval = (int)_numRefresh.Value; SaveConfig(false); };
            _numMaxLog.ValueChanged += delegate { _packets.MaxLines = (int)_numMaxLog.Value; SaveConfig(false); };
            _btnSaveNow.Click += delegate { SaveConfig(false); SetHint("配置已保存"); };
            _btnResetCfg.Click += delegate { ResetConfig(); };
            _tray.DoubleClick += delegate { ShowFromTray(); };
            _trayShow.Click += delegate { ShowFromTray(); };
            _trayToggle.Click += delegate { ToggleServer(); };
            _trayExit.Click += delegate { _allowClose = true; Close(); };
        }

        /// <summary>图表量程：4 × 2^k；升档立即生效，降档需连续 5 次确认。</summary>
        private double _chartCeil = 4d;
        /// <summary>
        /// Counts consecutive UpdateChartCeil calls whose target was below the current scale; it
        /// resets whenever the target is equal or higher.
        /// </summary>
        private int _chartCeilHold;

        /// <summary>根据速率历史峰值更新合理量程。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateChartCeil()
        {
            // Starting at 1 means an empty or all-zero history still gives the minimum target of
            // 4.
            int peak = 1;
            foreach (int v in _rateHistory) { if (v > peak) { peak = v; } }
            double target = 4;
            // The scale doubles from 4 until it clears the peak by 15%. A peak of 10 needs more
            // than 11.5, so 4 → 8 → 16.
            while (target < peak * 1.15) { target *= 2; }
            // Growth applies at once, so a burst never draws above the top of the plot for long.
            if (target > _chartCeil)
            {
                _chartCeil = target;
                _chartCeilHold = 0;
                return;
            }
            // Shrinking waits for five consecutive lower targets and then jumps straight to the
            // new target. From 16 with a peak of 3, the fifth call sets the scale to 4.
            if (target < _chartCeil)
            {
                _chartCeilHold++;
                if (_chartCeilHold >= 5) { _chartCeil = target; _chartCeilHold = 0; }
            }
            else { _chartCeilHold = 0; }
        }

        /// <summary>实时通讯速率图（双折线：每秒值/平滑均值）。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Chart_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int W = _chart.Width;
            int H = _chart.Height;
            g.Clear(Color.White);
            // Height kept free above the plot for the title line.
            const int labelW = 22;
            int bottom = H - 8;
            // The plot spans from 8 px above the bottom edge up to labelW below the top, with a
            // minimum of 10 px.
            int plotH = Math.Max(10, bottom - labelW);
            // 52 px on the right is left for the Y-axis labels; the plot is at least 20 px wide.
            int plotW = Math.Max(20, W - 52);
            double scale = Math.Max(0.001, 1);
            // Starts at 1, so the peak shown in the title is never below 1.
            int maxV = 1;
            foreach (int v0 in _rateHistory) { if (v0 > maxV) { maxV = v0; } }
            double ceil = Math.Max(4, _chartCeil);

            using (Pen gridP = new Pen(Color.FromArgb(235, 239, 245)))
            using (Pen axisP = new Pen(Color.FromArgb(214, 223, 235)))
            {
                for (int i = 1; i <= 4; i++)
                {
                    // Four horizontal grid lines at quarter heights of the plot.
                    int gy = bottom - plotH * i / 4;
                    g.DrawLine(gridP, 0, gy, plotW, gy);
                }
                g.DrawLine(axisP, 0, bottom, plotW, bottom);
            }
            using (Brush yb = new SolidBrush(Ui.TextMuted))
            {
                for (int tk = 0; tk <= 4; tk++)
                {
                    int gy = bottom - plotH * tk / 4;
                    // Tick labels split the scale into quarters: with a scale of 16 they read 0,
                    // 4, 8, 12 and 16.
                    string yt = ((ceil * tk / 4.0) / scale).ToString("F0");
                    SizeF ysz = g.MeasureString(yt, Ui.Small);
                    // The zero label sits fully above the axis; the others are nudged 3 px lower
                    // to center them on their grid lines.
                    float ty = tk == 0 ? gy - ysz.Height - 1 : gy - ysz.Height + 3;
                    g.DrawString(yt, Ui.Small, yb, W - ysz.Width - 4, ty);
                }
            }
            // DrawLines needs at least two points, so with fewer samples only a waiting message is
            // drawn.
            if (_rateHistory.Count < 2)
            {
                using (Brush tip = new SolidBrush(Ui.TextMuted)) { g.DrawString("等待通讯…", Ui.Small, tip, 12, H / 2 - 10); }
                return;
            }
            int cnt = _rateHistory.Count;
            // 10 点滑动均值。
            double[] smooth = new double[cnt];
            double run = 0;
            for (int i = 0; i < cnt; i++)
            {
                // A running sum adds the new sample and drops the one 10 places back, giving a
                // trailing window of up to 10 samples.
                run += _rateHistory[i]; if (i >= 10) { run -= _rateHistory[i - 10]; }
                // Early points divide by the number of samples so far: at i = 2 the sum of three
                // samples is divided by 3.
                smooth[i] = run / Math.Min(i + 1, 10);
            }
            PointF[] peakPts = new PointF[cnt];
            PointF[] avgPts = new PointF[cnt];
            double latestAvg = 0;
            // The divisor is at least 1, and the first point lands at x = 8 and the last at plotW.
            float xStep = Math.Max(1, cnt - 1);
            for (int i = 0; i < cnt; i++)
            {
                float x = 8 + (plotW - 8) * (i / xStep);
                // Raw values map linearly: a value equal to ceil reaches the top of the plot, and
                // 0 lies on the axis.
                peakPts[i] = new PointF(x, (float)(bottom - plotH * (_rateHistory[i] / ceil)));
                // 3 点加权平滑。
                double a = smooth[Math.Max(0, i - 1)];
                double c = smooth[Math.Min(cnt - 1, i + 1)];
                double av = 0.25 * a + 0.5 * smooth[i] + 0.25 * c;
                // The last smoothed value is kept for the title readout.
                if (i == cnt - 1) { latestAvg = av; }
                avgPts[i] = new PointF(x, (float)(bottom - plotH * (av / ceil)));
            }
            // The thin light line shows the raw per-sample values, and the thicker primary-colored
            // line on top shows the double-smoothed average.
            using (Pen peakP = new Pen(Color.FromArgb(183, 212, 244), 1f)) { g.DrawLines(peakP, peakPts); }
            using (Pen avgP = new Pen(Ui.Primary, 2f)) { g.DrawLines(avgP, avgPts); }
            using (Brush tb = new SolidBrush(Ui.TextMuted))
            {
                string scaleStr = 1d.ToString("G");
                string maxStr = (maxV / scale).ToString("F0");
                string ceilStr = (ceil / scale).ToString("G");
                string curStr = (latestAvg / scale).ToString("F0");
                g.DrawString("Y ×" + scaleStr + " · 峰值 " + maxStr + " · 量程 " + ceilStr + " · 均值 " + curStr + " /s",
                    Ui.Small, tb, 6, 3);
            }
        }

        /// <summary>收集规则占用的地址键集合。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<string> CollectRuleAddressKeys(List<SimRule> rules)
        {
            // Returns the distinct keys of rule addresses in first-seen order. Rules that are
            // null, of kind None or whose address fails to parse are skipped, so an address shared
            // by two rules appears once.
            List<string> keys = new List<string>();
            if (rules == null) { return keys; }
            foreach (SimRule rule in rules)
            {
                if (rule == null || rule.Kind == SimRuleKind.None) { continue; }
                MbAddress a;
                string err;
                if (!MbAddress.TryParse(rule.Address, out a, out err)) { continue; }
                // The key comes from the same LogicTypes.Key helper the logic side uses, so the
                // logic editor can compare these keys with its own.
                string k = LogicTypes.Key(a);
                if (!keys.Contains(k)) { keys.Add(k); }
            }
            return keys;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyConfig()
        {
            _applyingConfig = true;
            // The stored port is clamped into the valid TCP range before it reaches the control,
            // which would otherwise reject it.
            _numPort.Value = Math.Max(1, Math.Min(65535, _cfg.Port));
            _server.CpuType = SimPlcType.Full;
            _server.Verbose = _cfg.Verbose;
            // An out-of-range stored mode is clamped to 0–2. The dependent fields are then shown
            // or hidden at once, because setting SelectedIndex to the value it already has raises
            // no event.
            _cboProtocol.SelectedIndex = ComboIndexFromLinkMode(_cfg.LinkMode);
            UpdateLinkParamsUi();
            // The serial list is refilled from the ports present now. The stored port name is
            // still set as text even if it is not in the list.
            _cboSerial.Items.Clear();
            string[] ports = System.IO.Ports.SerialPort.GetPortNames();
            if (ports != null && ports.Length > 0) { _cboSerial.Items.AddRange(ports); }
            _cboSerial.Text = _cfg.SerialPort ?? "";
            // A stored rate that is not in BaudRates falls back to the first entry.
            int bi = Array.IndexOf(BaudRates, _cfg.BaudRate);
            _cboBaud.SelectedIndex = bi >= 0 ? bi : 0;
            // Clamped to 1–247, the unicast Modbus slave address range.
            _numNode.Value = Math.Max(1, Math.Min(247, (int)_cfg.ServerNode));
            // The handlers bound earlier fire only for values that changed, so this explicit push
            // makes sure the server gets every link setting.
            ApplyLinkSettingsToServer();

            _hex.Offset = _cfg.DbOffset;
            _hex.DbNumber = _cfg.DbNumber;
            _hex.AutoRefresh = _cfg.AutoRefresh;
            _watch.SetItems(_cfg.WatchItems);
            _rules.SetRules(_cfg.Rules);
            // The same rule list goes to both the editor and the engine, so the engine runs what
            // the editor shows.
            _engine.SetRules(_cfg.Rules);
            _logic.SetExternalVars(_cfg.WatchItems);
            _logic.SetIntelliSense(_cfg.LogicIntelliSense);
            // The addresses used by rules are passed to the logic editor as occupied keys.
            _logic.SetOccupiedKeys(CollectRuleAddressKeys(_cfg.Rules));
            _logic.LoadProgram(_cfg.LogicSource, _cfg.LogicScanMs, false, _cfg.LadderJson, _cfg.LogicMode, false);

            _packets.MaxLines = _cfg.MaxLogLines;
            _chkAutoStart.Checked = _cfg.AutoStart;
            _chkVerbose.Checked = _cfg.Verbose;
            _chkMinimizeTray.Checked = _cfg.MinimizeToTray;
            _chkAutoRefresh.Checked = _cfg.AutoRefresh;
            _chkStringPadding.Checked = _cfg.UseStringPadding;
            // Only "GBK" (in any case) selects the second entry; any other value, including null,
            // shows UTF-8.
            _cboStringEnc.SelectedIndex = string.Equals(_cfg.StringEncoding, "GBK", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // MbValueCodec holds the encoding and word order in static settings, so these
            // assignments apply everywhere the codec is used in the process.
            MbValueCodec.StringEncoding = MbValueCodec.ParseStringEncoding(_cfg.StringEncoding);
            MbValueCodec.WordOrder = _cfg.WordOrder;
            _hex.WordOrder = _cfg.WordOrder;
            _hex.InitRegisterTypes(_cfg.RegisterTypes);
            _chkPacketLog.Checked = _cfg.PacketLogEnabled;
            // Clamped to the same ranges as the controls. Assigning these values raises
            // ValueChanged, which updates _timer and _packets; saving waits until all are shown.
            _numRefresh.Value = Math.Max(100, Math.Min(5000, _cfg.RefreshIntervalMs));
            _numMaxLog.Value = Math.Max(100, Math.Min(20000, _cfg.MaxLogLines));
            _tabs.SelectedIndex = 0;
            _applyingConfig = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CollectConfig()
        {
            _cfg.Port = (int)_numPort.Value;
            // The CPU index is always stored as 3, whatever the UI shows.
            _cfg.CpuIndex = 3;
            _cfg.LinkMode = (int)LinkModeFromComboIndex(_cboProtocol.SelectedIndex);
            _cfg.SerialPort = (_cboSerial.Text ?? "").Trim();
            // With no baud selection (index -1) the stored rate becomes 9600.
            _cfg.BaudRate = _cboBaud.SelectedIndex >= 0 && _cboBaud.SelectedIndex < BaudRates.Length ? BaudRates[_cboBaud.SelectedIndex] : 9600;
            _cfg.ServerNode = (byte)Math.Max(1, Math.Min(247, (int)_numNode.Value));
            _cfg.AutoStart = _chkAutoStart.Checked;
            _cfg.Verbose = _chkVerbose.Checked;
            _cfg.MinimizeToTray = _chkMinimizeTray.Checked;
            _cfg.AutoRefresh = _chkAutoRefresh.Checked;
            _cfg.RefreshIntervalMs = (int)_numRefresh.Value;
            _cfg.UseStringPadding = _chkStringPadding.Checked;
            // This is the reverse of the mapping in ApplyConfig: index 1 is stored as "GBK", and
            // anything else as "UTF-8".
            _cfg.StringEncoding = _cboStringEnc.SelectedIndex == 1 ? "GBK" : "UTF-8";
            _cfg.WordOrder = _hex.WordOrder;
            _cfg.PacketLogEnabled = _chkPacketLog.Checked;
            _cfg.MaxLogLines = (int)_numMaxLog.Value;
            // The lists and logic program are read back from the editors, so the editors, not
            // _cfg, hold the current data between saves.
            _cfg.WatchItems = _watch.GetItems();
            _cfg.Rules = _rules.GetRules();
            _cfg.LogicSource = _logic.GetSource();
            _cfg.LogicScanMs = _logic.GetScanIntervalMs();
            _cfg.LogicEnabled = _logic.IsLogicRunning();
            _cfg.LadderJson = _logic.GetLadderJson();
            _cfg.LogicMode = _logic.GetMode();
            _cfg.LogicMonitoring = _logic.IsMonitoring();
            _cfg.LogicIntelliSense = _logic.IsIntelliSenseEnabled();
            _cfg.DbOffset = _hex.Offset;
            _cfg.DbNumber = _hex.DbNumber;
            _cfg.RegisterTypes = _hex.GetRegisterTypes();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateLinkParamsUi()
        {
            // Combo index 2 is serial mode: it hides the TCP port and shows the serial port, baud
            // and node fields. Indexes 0 and 1 show only the port.
            bool rtu = _cboProtocol.SelectedIndex == 2;
            _lblPort.Visible = !rtu;
            _numPort.Visible = !rtu;
            _lblSerial.Visible = rtu;
            _cboSerial.Visible = rtu;
            _lblBaud.Visible = rtu;
            _cboBaud.Visible = rtu;
            _lblNode.Visible = rtu;
            _numNode.Visible = rtu;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyLinkSettingsToServer()
        {
            // Control events can fire while there is no server, as on the design-time path, so
            // this does nothing until the constructor has created one.
            if (_server == null) { return; }
            // Writes the same values that CollectConfig stores, with the same 9600 fallback and
            // 1–247 clamp, so the running server and the saved config agree.
            _server.LinkMode = LinkModeFromComboIndex(_cboProtocol.SelectedIndex);
            _server.SerialPortName = (_cboSerial.Text ?? "").Trim();
            _server.BaudRate = _cboBaud.SelectedIndex >= 0 && _cboBaud.SelectedIndex < BaudRates.Length ? BaudRates[_cboBaud.SelectedIndex] : 9600;
            _server.ServerNode = (byte)Math.Max(1, Math.Min(247, (int)_numNode.Value));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ComboIndexFromLinkMode(int mode)
        {
            // Clamps a stored mode to 0–2, so 5 maps to 2 and -1 to 0.
            return Math.Max(0, Math.Min(2, mode));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static MbLinkMode LinkModeFromComboIndex(int index)
        {
            // The combo index is cast straight to the enum, so the combo's item order must match
            // MbLinkMode's numeric values. No selection (-1) becomes mode 0.
            return (MbLinkMode)Math.Max(0, Math.Min(2, index));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string LinkEndpoint(MbDeviceServer srv)
        {
            if (srv == null) { return ""; }
            // RTU over TCP reports its own RtuTcpPort, not Port.
            if (srv.LinkMode == MbLinkMode.RtuOverTcp) { return "TCP:" + srv.RtuTcpPort; }
            if (srv.LinkMode == MbLinkMode.SerialRtu)
            {
                // An empty serial port name shows as a dash, and the baud rate is appended after
                // "@".
                return "串口:" + (string.IsNullOrWhiteSpace(srv.SerialPortName) ? "—" : srv.SerialPortName) + " @" + srv.BaudRate;
            }
            // Every other mode falls through to the plain TCP Port.
            return "TCP:" + srv.Port;
        }
    }
}
