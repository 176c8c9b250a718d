/*
 * Runs the main window's project lifecycle (new, open, save, save-as, a recent-files menu),
 * applies settings, starts and stops the Modbus server and simulation engine, runs a protocol
 * self-test, and moves server log lines to the screen. _cfg sits between the screen and the
 * project: CollectConfig writes control values into _cfg, ProjectStore turns _cfg into a
 * PlcProject, and ApplyConfig pushes _cfg back to the controls. _project, _projectPath and _dirty
 * hold the project state behind the title bar and info label. Any switch to another project first
 * calls StopForProjectSwitch. OnServerLog queues log lines under _logLock, and Timer_Tick drains
 * them through FlushLogs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    public partial class MainForm : Form
    {
        // ---- 连接方式显示名 ----
        private static string LinkName(MbLinkMode mode)
        {
            // Any mode not listed below falls back to "TCP", the same text as TcpOnly.
            switch (mode)
            {
                case MbLinkMode.TcpOnly:   return "TCP";
                case MbLinkMode.RtuOverTcp: return "RTU over TCP";
                case MbLinkMode.SerialRtu: return "串口 RTU";
                default: return "TCP";
            }
        }

        private void SaveConfig(bool notify)
        {
            // Control values are written into _cfg first, so the saved file holds what is on
            // screen and not stale values; while ApplyConfig fills the controls they are not all shown yet.
            if (_applyingConfig) return;
            CollectConfig();
            _cfg.Save(AppConfig.DefaultPath);
            if (notify) SetHint("设置已保存：" + AppConfig.DefaultPath);
        }

        private void ApplySettings()
        {
            CollectConfig();
            // The codec settings are static, so they change how every value is encoded or decoded
            // from here on, not just in this window.
            MbValueCodec.StringEncoding = MbValueCodec.ParseStringEncoding(_cfg.StringEncoding);
            MbValueCodec.WordOrder = _cfg.WordOrder;
            _hex.AutoRefresh = _cfg.AutoRefresh;
            _packets.MaxLines = _cfg.MaxLogLines;
            // The interval is clamped to 100–5000 ms: 50 becomes 100, 8000 becomes 5000.
            if (_timer != null) _timer.Interval = Math.Max(100, Math.Min(5000, _cfg.RefreshIntervalMs));
            if (_server != null) _server.Verbose = _cfg.Verbose;
            // Link settings reach the server only while it is stopped; a running server keeps its
            // current link until restarted.
            if (_server != null && !_server.IsRunning) ApplyLinkSettingsToServer();
            _cfg.Save(AppConfig.DefaultPath);
            // A port changed while running does not move the listener, so the hint shows both the
            // new and the still-active port.
            if (_server != null && _server.IsRunning && _server.Port != _cfg.Port)
                SetHint("端口已修改为 " + _cfg.Port + "，当前监听 " + _server.Port + "；如需立即生效请先停止再启动");
            else
                SetHint("应用设置成功");
        }

        // ================== 工程文件操作 ==================
        public string CurrentProjectName
        {
            // This placeholder also becomes the base of the suggested file name in SaveProjectAs.
            get { return _project != null ? _project.DisplayName : "(未命名)"; }
        }
        public string CurrentProjectPath
        {
            get { return _projectPath ?? ""; }
        }
        public bool IsProjectDirty
        {
            get { return _dirty; }
        }

        // 初始化工程: 优先命令行传入的工程文件, 否则用当前配置生成默认工程
        private void InitProject()
        {
            string initPath = null;
            // 命令行参数中的工程文件
            string[] args = Environment.GetCommandLineArgs();
            // The loop starts at 1 because element 0 of GetCommandLineArgs is the program itself;
            // the first argument with the project extension (case-insensitive) that exists on disk
            // wins.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].EndsWith(ProjectStore.Extension, StringComparison.OrdinalIgnoreCase) && File.Exists(args[i]))
                {
                    initPath = args[i];
                    break;
                }
            }
            PlcProject loaded = null;
            if (!string.IsNullOrEmpty(initPath))
            {
                // A file that fails to load is ignored, and startup falls through to the default
                // project built from _cfg.
                try { loaded = ProjectStore.Load(initPath); }
                catch { loaded = null; }
            }
            if (loaded != null)
            {
                _project = loaded;
                _projectPath = initPath;
                ApplyProjectFields(loaded);
                // The loaded path moves to the head of the recent list.
                PushRecent(initPath);
            }
            else
            {
                // 用当前配置生成默认工程
                _project = ProjectStore.FromConfig(_cfg, "", null);
                _projectPath = null;
            }
            // Startup is treated as unmodified whether a file was loaded or the default project
            // was built.
            _dirty = false;
            UpdateTitle();
            RefreshProjectInfo();
        }

        // 将工程字段应用到 _cfg 与界面
        private void ApplyProjectFields(PlcProject p)
        {
            if (p == null) return;
            // The project is copied into _cfg before ApplyConfig pushes _cfg to the controls; in
            // the other order the controls would show the old values.
            ProjectStore.ApplyToConfig(p, _cfg);
            ApplyConfig();
            RefreshProjectInfo();
        }

        // 从当前界面采集工程(并合入 _project)
        private PlcProject CollectProject()
        {
            CollectConfig();   // 先把界面值写回 _cfg
            // The current name is kept and the existing _project is passed along, so the result
            // starts from the open project and not from nothing.
            return ProjectStore.FromConfig(_cfg, CurrentProjectName, _project);
        }

        // 新建工程
        private void NewProject()
        {
            using (ProjectDialog dlg = ProjectDialog.CreateNew("新建工程"))
            {
                // Cancelling leaves the current project and the running server untouched.
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                CreateProject(dlg.ProjectName, dlg.Description);
            }
        }

        // 以给定名称创建默认工程
        public void CreateProject(string name, string description)
        {
            // The server and engine are stopped before any project state is replaced.
            StopForProjectSwitch();
            PlcProject p = ProjectStore.CreateDefault(name);
            p.Description = description ?? "";
            _project = p;
            _projectPath = null;
            ApplyProjectFields(p);
            ResetProjectMemory();
            // A new project is both dirty and pathless, so the title shows " *" and " [未保存]", and
            // SaveProject will go through the Save As dialog.
            _dirty = true;
            UpdateTitle();
            RefreshProjectInfo();
            SetHint("已新建工程: " + p.Name + "(未保存)");
        }

        // 打开工程
        private void OpenProjectDialog()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = ProjectStore.Filter;
                ofd.Title = "打开工程";
                // The dialog opens in the current project's folder, or the application folder if
                // the project was never saved; a folder that no longer exists is ignored.
                string dir = string.IsNullOrEmpty(_projectPath) ? AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(_projectPath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) ofd.InitialDirectory = dir;
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    OpenProject(ofd.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "打开工程失败:\r\n" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        // 打开指定工程
        public void OpenProject(string path)
        {
            // Loading comes before anything is stopped, so a bad file throws here and leaves the
            // server and current project as they were; callers catch and show the message.
            PlcProject p = ProjectStore.Load(path);
            StopForProjectSwitch();
            _project = p;
            _projectPath = path;
            ApplyProjectFields(p);
            ResetProjectMemory();
            _dirty = false;
            PushRecent(path);
            UpdateTitle();
            RefreshProjectInfo();
            RebuildRecentMenu();
            SetHint("已打开工程: " + p.DisplayName + "  (" + path);
        }

        // 保存工程(已有路径则覆盖, 否则另存为)
        public bool SaveProject(bool notify)
        {
            // A pathless project goes through the dialog, which returns false if the user cancels.
            if (string.IsNullOrEmpty(_projectPath))
                return SaveProjectAs();
            return WriteProject(_projectPath, notify);
        }

        // 另存为工程
        private bool SaveProjectAs()
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = ProjectStore.Filter;
                sfd.DefaultExt = ProjectStore.Extension;
                sfd.AddExtension = true;
                sfd.Title = "工程另存为";
                // The suggested name is the project name passed through SafeFileName plus the
                // extension.
                sfd.FileName = ProjectStore.SafeFileName(CurrentProjectName) + ProjectStore.Extension;
                string dir = string.IsNullOrEmpty(_projectPath) ? AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(_projectPath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) sfd.InitialDirectory = dir;
                if (sfd.ShowDialog(this) != DialogResult.OK) return false;
                return WriteProject(sfd.FileName, true);
            }
        }

        // 直接写入指定路径
        public bool SaveProjectTo(string path)
        {
            // Writes without a hint; failures still show a message box and return false.
            return WriteProject(path, false);
        }

        private bool WriteProject(string path, bool notify)
        {
            try
            {
                PlcProject p = CollectProject();
                // A placeholder name is replaced by the file name: saving to a file named line1
                // with the project extension names the project line1.
                if (ProjectStore.IsPlaceholderName(p.Name)) p.Name = Path.GetFileNameWithoutExtension(path);
                ProjectStore.Save(p, path);
                // State is replaced only after Save returns; on an exception _project,
                // _projectPath and _dirty keep their old values.
                _project = p;
                _projectPath = path;
                _dirty = false;
                PushRecent(path);
                UpdateTitle();
                RefreshProjectInfo();
                RebuildRecentMenu();
                if (notify) SetHint("工程已保存: " + path);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "保存工程失败:\r\n" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        // 设置窗口标题栏
        private void UpdateTitle()
        {
            if (IsDesignTime) return;
            // The title is the version, then the project name, then " *" if dirty and " [未保存]" if
            // pathless, e.g. "... - Demo * [未保存]".
            Text = "pelneRia " + ChangeLog.CurrentVersionText + " - " + CurrentProjectName
                   + (_dirty ? " *" : "")
                   + (string.IsNullOrEmpty(_projectPath) ? " [未保存]" : "");
        }

        private void RefreshProjectInfo()
        {
            // The label may not exist yet when this is called, so the method quietly does nothing.
            if (_lblConfigPath == null) return;
            string desc = _project != null && !string.IsNullOrEmpty(_project.Description)
                ? "   描述  " + _project.Description
                : "";
            _lblConfigPath.Text = string.IsNullOrEmpty(_projectPath)
                ? "工程  " + CurrentProjectName + desc + "   (尚未保存为文件)"
                : "工程  " + CurrentProjectName + desc + "   路径  " + _projectPath;
        }

        // ================== 最近工程 ==================
        private void RebuildRecentMenu()
        {
            if (_mnuRecent == null) return;
            // The menu is rebuilt from scratch on each call, with at most 8 items numbered 1 to 8;
            // empty paths are skipped without using up a number.
            _mnuRecent.DropDownItems.Clear();
            int n = 0;
            foreach (string p in _recentProjects)
            {
                if (n >= 8) break;
                if (string.IsNullOrEmpty(p)) continue;
                ToolStripMenuItem mi = new ToolStripMenuItem();
                mi.Text = (n + 1) + "  " + Path.GetFileNameWithoutExtension(p);
                mi.ToolTipText = p;
                mi.Tag = p;
                mi.Click += RecentItem_Click;
                _mnuRecent.DropDownItems.Add(mi);
                n++;
            }
            // With no usable paths, a disabled "(无)" item keeps the submenu from being empty.
            if (_mnuRecent.DropDownItems.Count == 0)
            {
                ToolStripMenuItem mi = new ToolStripMenuItem("(无)");
                mi.Enabled = false;
                _mnuRecent.DropDownItems.Add(mi);
            }
        }

        private void RecentItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem mi = sender as ToolStripMenuItem;
            // Tag holds the full path set in RebuildRecentMenu; Text only shows the bare file
            // name.
            if (mi == null || mi.Tag == null) return;
            string path = mi.Tag.ToString();
            try
            {
                OpenProject(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "打开工程失败:\r\n" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // A path that fails to open is dropped from the list and the menu, so it is not
                // offered again.
                _recentProjects.Remove(path);
                RebuildRecentMenu();
            }
        }

        private void PushRecent(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Matching entries are removed case-insensitively before inserting, so reopening moves
            // a file to the top instead of duplicating it: [A, B] plus a gives [a, B]. The loop
            // after the insert cuts the list to 8, dropping the oldest.
            _recentProjects.RemoveAll(delegate (string p) { return string.Equals(p, path, StringComparison.OrdinalIgnoreCase); });
            _recentProjects.Insert(0, path);
            while (_recentProjects.Count > 8) _recentProjects.RemoveAt(_recentProjects.Count - 1);
        }

        // 切换工程前停止通信与扫描
        private void StopForProjectSwitch()
        {
            // Each stage has its own try, so a failure while stopping the server does not skip
            // stopping the engine; exceptions are discarded in both.
            try
            {
                if (_server != null && _server.IsRunning)
                {
                    _server.Stop();
                    UpdateServerUi();
                }
            }
            catch { }
            try
            {
                if (_scan != null)
                {
                    _scan.SetEngineEnabled(false);
                    _scan.SetLogicEnabled(false);
                }
                if (_engine != null) _engine.Stop();
                if (_rules != null) _rules.SetEngineState(false);
            }
            catch { }
        }

        // 切换工程时清空内存
        private void ResetProjectMemory()
        {
            // Failure to clear is ignored, so a project switch is never aborted here.
            try { _memory.Clear(); }
            catch { }
        }

        // 打开工程所在目录
        private void OpenProjectFolderAction()
        {
            try
            {
                // A pathless project falls back to the application folder.
                string dir = string.IsNullOrEmpty(_projectPath) ? null : Path.GetDirectoryName(_projectPath);
                if (string.IsNullOrEmpty(dir)) dir = AppDomain.CurrentDomain.BaseDirectory;
                System.Diagnostics.Process.Start("explorer.exe", dir);
            }
            catch { }
        }

        // 恢复默认配置(不动工程文件)
        private void ResetConfig()
        {
            if (MessageBox.Show(this, "将恢复默认配置(默认工程参数)，是否继续？",
                "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            // Defaults replace _cfg and the window detaches from any project file; the file on
            // disk is not changed, and the default config is saved without a hint.
            StopForProjectSwitch();
            _cfg = AppConfig.CreateDefault();
            _project = ProjectStore.FromConfig(_cfg, "", null);
            _projectPath = null;
            ApplyConfig();
            RefreshProjectInfo();
            _dirty = false;
            UpdateTitle();
            SaveConfig(false);
            SetHint("已恢复默认配置");
        }

        // 标记工程已改动(提示保存)
        private void MarkDirty()
        {
            // Only the first change refreshes the title; later calls do nothing until a save or
            // open clears _dirty.
            if (!IsDesignTime && !_dirty) { _dirty = true; UpdateTitle(); }
        }

        private void OpenConfigFolder()
        {
            try
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                System.Diagnostics.Process.Start("explorer.exe", dir);
            }
            catch { }
        }

        private void BindServerEvents()
        {
            _server.Log += OnServerLog;
            // Packets go straight to the packet view, while Log lines pass through the queue
            // below.
            _server.PacketRecorded += OnPacketCaptured;
            _server.ClientsChanged += () => { };
        }

        private void OnServerLog(string text)
        {
            // Lines arriving during shutdown are dropped.
            if (_shuttingDown) return;
            lock (_logLock)
            {
                // The queue holds at most 800 lines: with 805 pending, the oldest 5 are lost
                // before the timer drains them. The lock is shared with FlushLogs.
                _logQueue.Enqueue(text);
                while (_logQueue.Count > 800) _logQueue.Dequeue();
            }
        }

        private void ToggleServer()
        {
            if (_server.IsRunning)
            {
                StopServer();
            }
            else
            {
                StartServer();
            }
        }

        private void StartServer()
        {
            try
            {
                // CpuType is forced to Full on every start, and Verbose comes from the checkbox,
                // not from _cfg.
                _server.CpuType = SimPlcType.Full;
                _server.Verbose = _chkVerbose.Checked;
                ApplyLinkSettingsToServer();
                // The port comes from the numeric control, not _cfg.Port. A false return means it
                // could not listen; thrown exceptions are handled in the catch below.
                bool ok = _server.Start((int)_numPort.Value);
                if (!ok)
                {
                    MessageBox.Show(this, "服务启动失败，请检查端口是否被占用。\r\n\r\n" + "更换端口后重试，或先停止占用该端口的程序。\r\n" + "\r\n提示：Modbus TCP 默认端口 502 在 Windows 下通常需要管理员权限；非管理员运行时, 建议改用 1502 等高位端口。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetHint("启动失败：端口无法监听");
                    // The UI is refreshed even on failure so the controls show the stopped state.
                    UpdateServerUi();
                    return;
                }
                UpdateServerUi();
                SetHint("服务已启动  " + LinkName(_server.LinkMode) + "  " + LinkEndpoint(_server) + "  从站节点 " + _server.ServerNode);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "启动失败：" + ex.Message + "\r\n\r\n" + "Modbus TCP 默认端口 502 在 Windows 下通常需要管理员权限；" + "管理员模式下运行, 或更换端口后重试。\r\n\r\n" + "如果看到端口订阅或权限相关错误, 请先以管理员身份运行。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetHint("启动失败：" + ex.Message);
            }
        }

        private void StopServer()
        {
            _server.Stop();
            UpdateServerUi();
            SetHint("服务已停止");
        }

        private void UpdateServerUi()
        {
            bool running = _server.IsRunning;
            UpdateLinkParamsUi();
            _btnStart.Text = running ? "停止服务" : "启动服务";
            _btnStart.BackColor = running ? Ui.Danger : Ui.Primary;
            _btnStart.ForeColor = Color.White;
            _btnStart.FlatAppearance.BorderColor = running ? Ui.Danger : Ui.Primary;

            // Port, protocol, serial port, baud rate and node are locked while running, since the
            // link is only applied at start.
            _numPort.Enabled = !running;
            _cboProtocol.Enabled = !running;   // 运行中不允许切换协议
            _cboSerial.Enabled = !running;
            _cboBaud.Enabled = !running;
            _numNode.Enabled = !running;

            if (_lblRunState != null)
            {
                _lblRunState.Text = running ? "● 运行中" : "● 已停止";
                _lblRunState.ForeColor = running ? Ui.Success : Ui.TextMuted;
                _lblRunDetail.Text = running
                    ? LinkName(_server.LinkMode) + "  " + LinkEndpoint(_server) + "  容量 " + MbProfile.CapacityOf(_server.CpuType)
                    : "点击左侧按钮启动";
            }
        }

        private void ToggleEngine()
        {
            // The new state is the opposite of _engine.IsRunning. Rules are reloaded only when
            // enabling, so the engine runs the latest rule set.
            bool enable = !_engine.IsRunning;
            if (enable)
            {
                _engine.SetRules(_rules.GetRules());
            }
            // The engine is switched through _scan, and _rules is told the same state.
            _scan.SetEngineEnabled(enable);
            _rules.SetEngineState(enable);
            SetHint(enable ? "模拟引擎已启动" : "模拟引擎已停止");
        }
        // ---- Self-test ----
        private SelfTestItem[] RunIsolatedSelfTest()
        {
            // A separate server with its own memory is used, so the user's server and data are not
            // touched by the test.
            MbDeviceServer testServer = new MbDeviceServer();
            testServer.CpuType = SimPlcType.Full;
            testServer.Verbose = false;
            try
            {
                // After Start(0), Port and RtuTcpPort are read back, and the tests connect to the
                // ports the test server reports.
                testServer.Start(0);
                return MbSelfTest.RunAll("127.0.0.1", testServer.Port, testServer.RtuTcpPort, testServer.Memory);
            }
            finally
            {
                // The test server is stopped even when a test throws.
                testServer.Stop();
            }
        }

        private void RunSelfTest()
        {
            try
            {
                // The test method is passed to the dialog, which decides when to run it.
                using (SelfTestDialog dlg = SelfTestDialog.Create(RunIsolatedSelfTest))
                {
                    dlg.ShowDialog(this);
                }
                SetHint("协议自检完成");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "自检失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (_shuttingDown) return;
            // Log lines are flushed before stats and the active page are refreshed.
            FlushLogs();
            UpdateStats();
            RefreshActivePage();
        }

        private void FlushLogs()
        {
            // The queue is drained into a local list under the lock, and the text box work happens
            // outside it, so OnServerLog is not held up by UI updates.
            List<string> drained = new List<string>();
            lock (_logLock)
            {
                while (_logQueue.Count > 0) drained.Add(_logQueue.Dequeue());
            }
            if (drained.Count == 0 || _txtLog == null) return;
            foreach (string line in drained)
            {
                _txtLog.AppendText(line + Environment.NewLine);
                AddEvent(line);
            }
            // Past 3000 lines, only the last 1500 are kept: with 3200 lines, the join starts at
            // index 1700.
            if (_txtLog.Lines.Length > 3000)
            {
                string[] lines = _txtLog.Lines;
                int keep = 1500;
                _txtLog.Text = string.Join(Environment.NewLine, lines, lines.Length - keep, keep) + Environment.NewLine;
                // The caret is moved to the end and scrolled to, so the newest line stays visible
                // after the trim.
                _txtLog.SelectionStart = _txtLog.Text.Length;
                _txtLog.ScrollToCaret();
            }
        }

        private void AddEvent(string line)
        {
            if (_lstEvents == null) return;
            // The event list keeps the 9 newest lines, dropping from the front, and TopIndex
            // scrolls to the last one.
            _lstEvents.Items.Add(line);
            while (_lstEvents.Items.Count > 9) _lstEvents.Items.RemoveAt(0);
            _lstEvents.TopIndex = Math.Max(0, _lstEvents.Items.Count - 1);
        }
    }
}
