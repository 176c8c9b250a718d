/*
 * Holds the main window's handlers for the event list, status bar, rate-chart sampling, page
 * refresh, function keys, tray behavior and shutdown. The event list is owner-drawn with variable
 * heights: MeasureItem sizes each entry from its wrapped text, DrawItem paints it with matching
 * padding, and Resize re-adds every item so the heights are measured again. UpdateStats and
 * RateTimer_Tick read counters from _server each time they run, and the tick keeps a rolling
 * history of 100 samples for the chart. Closing goes through FormClosing, which may ask for
 * confirmation, cancel into the tray, or call ReleaseResources. That method sets _shuttingDown
 * first, which makes several handlers here return early from then on.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The wrap width is the client width minus the 16 pixels of horizontal text padding used
        /// by DrawItem and 4 more, with a floor of 120. The height is the measured text plus 10 (5
        /// top, 5 bottom), with a minimum of 26. Example: a list 300 pixels wide wraps at 280, and
        /// text measuring 30 high gives an item 40 high.
        /// </summary>
        private void LstEvents_MeasureItem(object sender, MeasureItemEventArgs e)
        {
            // An index outside the list gets the 26-pixel minimum, so measuring never reads a
            // missing item.
            if (e.Index < 0 || e.Index >= _lstEvents.Items.Count)
            {
                e.ItemHeight = 26;
                return;
            }
            string text = Convert.ToString(_lstEvents.Items[e.Index]);
            int w = Math.Max(120, _lstEvents.ClientSize.Width - 16 - 4);
            Size size = TextRenderer.MeasureText(text, _lstEvents.Font, new Size(w, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            e.ItemHeight = Math.Max(26, size.Height + 10);
        }

        /// <summary>
        /// Paints the background, then the text, then a separator just inside the bottom edge,
        /// inset 8 pixels on each side. A selected item uses the light primary background with
        /// primary text.
        /// </summary>
        private void LstEvents_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _lstEvents.Items.Count) return;
            string text = Convert.ToString(_lstEvents.Items[e.Index]);
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            using (var bg = new SolidBrush(selected ? Ui.PrimaryLight : Color.White))
                e.Graphics.FillRectangle(bg, e.Bounds);
            // The text is inset 8 pixels left and 5 top to match MeasureItem's padding. Width and
            // height are floored at 60 and 16 so very small bounds still give a usable rectangle.
            var rect = new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 5,
                Math.Max(60, e.Bounds.Width - 16), Math.Max(16, e.Bounds.Height - 10));
            TextRenderer.DrawText(e.Graphics, text, _lstEvents.Font, rect,
                selected ? Ui.Primary : Ui.TextMain,
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            using (var pen = new Pen(Ui.Border))
                e.Graphics.DrawLine(pen, e.Bounds.Left + 8, e.Bounds.Bottom - 1,
                    e.Bounds.Right - 8, e.Bounds.Bottom - 1);
        }

        /// <summary>
        /// A variable-height list keeps each item's measured height, so after a width change all
        /// items are removed and re-added to make every height be measured again at the new width.
        /// BeginUpdate/EndUpdate keeps this from repainting once per item.
        /// </summary>
        private void LstEvents_Resize(object sender, EventArgs e)
        {
            if (_lstEvents == null || _lstEvents.Items.Count == 0) return;
            _lstEvents.BeginUpdate();
            try
            {
                object[] items = new object[_lstEvents.Items.Count];
                _lstEvents.Items.CopyTo(items, 0);
                _lstEvents.Items.Clear();
                _lstEvents.Items.AddRange(items);
            }
            finally { _lstEvents.EndUpdate(); }
            // Re-adding loses the scroll position, so the view is moved back to the last entry.
            _lstEvents.TopIndex = Math.Max(0, _lstEvents.Items.Count - 1);
        }

        private void LstEvents_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+C copies the selection, and SuppressKeyPress stops the key from going on to the
            // list.
            if (e.Control && e.KeyCode == Keys.C)
            {
                CopyEvents(true);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void LstEvents_MouseDown(object sender, MouseEventArgs e)
        {
            // Right-clicking an unselected item makes it the only selection, so Copy acts on the
            // item under the pointer. Right-clicking an item that is already selected keeps a
            // multi-selection intact, and clicking empty space (index -1) leaves the selection
            // unchanged.
            if (e.Button != MouseButtons.Right) return;
            int idx = _lstEvents.IndexFromPoint(e.Location);
            if (idx >= 0 && !_lstEvents.GetSelected(idx))
            {
                _lstEvents.ClearSelected();
                _lstEvents.SetSelected(idx, true);
            }
            ShowEventMenu(e.Location);
        }

        private void ShowEventMenu(Point at)
        {
            // The menu is built on first use and reused after that. It offers copy selected, copy
            // all, and clear, with a separator before clear.
            if (_evtMenu == null)
            {
                _evtMenu = new ContextMenuStrip();
                _evtMenu.Font = Ui.Normal;
                var miCopy = new ToolStripMenuItem("复制");
                miCopy.Click += delegate { CopyEvents(true); };
                var miCopyAll = new ToolStripMenuItem("复制全部");
                miCopyAll.Click += delegate { CopyEvents(false); };
                var miClear = new ToolStripMenuItem("清空");
                miClear.Click += delegate
                {
                    _lstEvents.Items.Clear();
                    SetHint("事件已清空");
                };
                _evtMenu.Items.Add(miCopy);
                _evtMenu.Items.Add(miCopyAll);
                _evtMenu.Items.Add(new ToolStripSeparator());
                _evtMenu.Items.Add(miClear);
            }
            _evtMenu.Show(_lstEvents, at);
        }

        /// <summary>
        /// Joins the entries one per line. With selectedOnly set and nothing selected, it falls
        /// back to the last entry, so the copy is never empty while the list has items.
        /// </summary>
        private void CopyEvents(bool selectedOnly)
        {
            if (_lstEvents == null || _lstEvents.Items.Count == 0) return;
            StringBuilder sb = new StringBuilder();
            if (selectedOnly)
            {
                foreach (object item in _lstEvents.SelectedItems)
                    sb.AppendLine(Convert.ToString(item));
                if (sb.Length == 0)
                    sb.AppendLine(Convert.ToString(_lstEvents.Items[_lstEvents.Items.Count - 1]));
            }
            else
            {
                foreach (object item in _lstEvents.Items)
                    sb.AppendLine(Convert.ToString(item));
            }
            // Clipboard access can throw, for example when another process holds the clipboard.
            // The failure is shown as a hint instead of being passed up.
            try
            {
                Clipboard.SetText(sb.ToString());
                SetHint("已复制事件记录");
            }
            catch (Exception ex)
            {
                SetHint("复制失败：" + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // 状态栏
        // ---------------------------------------------------------------
        private int _peakClients;

        private void UpdateStats()
        {
            MbServerStats st = _server.Stats;
            bool running = _server.IsRunning;
            // There are three states: the server is listening; the server is stopped but the
            // engine or logic runtime still runs; or everything is stopped.
            bool inCore = !running && ((_engine != null && _engine.IsRunning)
                || (_logic != null && _logic.IsLogicRunning()));

            string state = running ? "ⅠⅡⅤⅦ 运行中" : inCore ? "ⅠⅡⅤⅦ 内核运行" : "ⅠⅡⅤⅦ 已停止";
            // Text and color are set only when they differ, so an unchanged state makes no
            // property assignment.
            if (!string.Equals(_sslState.Text, state, StringComparison.Ordinal))
                _sslState.Text = state;
            Color stateColor = running ? Ui.Success : (inCore ? Ui.Warning : Ui.TextMuted);
            if (_sslState.ForeColor != stateColor) _sslState.ForeColor = stateColor;

            _sslEndpoint.Text = running ? ("监听 " + LinkEndpoint(_server)) : "未监听";
            _sslClients.Text = Ui.D("s.2.22") + _server.ClientCount;
            _sslRequests.Text = Ui.D("s.2.23") + st.TotalRequests;
            _sslRw.Text = Ui.D("s.2.24") + st.ReadRequests + Ui.D("s.2.25") + st.WriteRequests;
            _sslBytes.Text = Ui.D("s.2.26") + Ui.FormatBytes(st.BytesIn) + Ui.D("s.15.170") + Ui.FormatBytes(st.BytesOut);
            _sslUptime.Text = running ? (Ui.D("s.2.28") + FormatDuration(DateTime.Now - _server.StartedAt)) : Ui.D("s.2.29");

            // A null first card is taken to mean the cards are not built yet. The slots follow the
            // card titles: peak clients, total, reads, writes, failures, and bytes in plus out.
            // The failure card turns the danger color once any request has failed.
            if (_cardValues[0] != null)
            {
                _peakClients = Math.Max(_peakClients, _server.ClientCount);
                _cardValues[0].Text = _peakClients.ToString();
                _cardValues[1].Text = st.TotalRequests.ToString();
                _cardValues[2].Text = st.ReadRequests.ToString();
                _cardValues[3].Text = st.WriteRequests.ToString();
                _cardValues[4].Text = st.FailedRequests.ToString();
                _cardValues[5].Text = Ui.FormatBytes(st.BytesIn + st.BytesOut);
                _cardValues[4].ForeColor = st.FailedRequests > 0 ? Ui.Danger : Ui.Primary;
            }
        }

        private void RateTimer_Tick(object sender, EventArgs e)
        {
            // Each tick records how many requests arrived since the previous tick. Example: totals
            // of 1200 and then 1250 give 50.
            if (_shuttingDown || _server == null) return;

            long total = _server.Stats.TotalRequests;
            long delta = total - _lastRequestCount;
            _lastRequestCount = total;
            // A negative delta (the counter went down) is stored as 0, and a very large delta is
            // clamped to int.MaxValue.
            _rateHistory.Add(delta < 0 ? 0 : (int)Math.Min(int.MaxValue, delta));
            while (_rateHistory.Count > 100) _rateHistory.RemoveAt(0);

            UpdateChartCeil();
            // The history and ceiling update on every tick, but the chart is repainted only while
            // tab 0 is selected.
            if (_chart != null && _tabs != null && _tabs.SelectedIndex == 0) _chart.Invalidate();
        }

        /// <summary>
        /// Uses the two largest units: whole hours plus the minute part, else whole minutes plus
        /// the second part, else seconds alone. Example: 1 h 5 min 30 s gives 1 and 5, and 90 s
        /// gives 1 and 30.
        /// </summary>
        private static string FormatDuration(TimeSpan ts)
        {
            if (ts.TotalHours >= 1)
                return ((int)ts.TotalHours) + Ui.D("s.2.30") + ts.Minutes + Ui.D("s.2.31");
            if (ts.TotalMinutes >= 1)
                return ((int)ts.TotalMinutes) + Ui.D("s.2.32") + ts.Seconds + Ui.D("s.2.33");
            return ts.Seconds + Ui.D("s.2.33");
        }
        // ---------------------------------------------------------------
        // 数据刷新 / 提示
        // ---------------------------------------------------------------
        private void RefreshActivePage()
        {
            // Pages are matched by reference. Hex and watch pages refresh only when auto refresh
            // is checked; the logic, rules and clients pages refresh on every call, and any other
            // page does nothing.
            if (_shuttingDown || _tabs == null) return;
            bool auto = _chkAutoRefresh != null && _chkAutoRefresh.Checked;

            TabPage page = _tabs.SelectedTab;
            if (ReferenceEquals(page, _tabHex))
            {
                if (auto) _hex.RefreshData();
            }
            else if (ReferenceEquals(page, _tabWatch))
            {
                if (auto)
                {
                    _watch.RefreshValues();
                    _watch.ClearHighlights();
                }
            }
            else if (ReferenceEquals(page, _tabLogic))
            {
                _logic.RefreshRuntime();
            }
            else if (ReferenceEquals(page, _tabRules))
            {
                _rules.RefreshRuntime();
            }
            else if (ReferenceEquals(page, _tabClients))
            {
                _clients.RefreshClients();
            }
        }

        private void SetHint(string text)
        {
            // Once shutdown has started, hints are dropped.
            if (_shuttingDown || _sslHint == null) return;
            _sslHint.Text = text;
        }

        public void SelectTab(int index)
        {
            // Out-of-range indexes are ignored. DoEvents processes pending messages after the tab
            // change and again after the refresh, so both take effect at once. Because it
            // re-enters the message loop, other events can run inside this call.
            if (index < 0 || index >= _tabs.TabCount) return;
            _tabs.SelectedIndex = index;
            Application.DoEvents();
            RefreshActivePage();
            Application.DoEvents();
        }

        private void ExportLog()
        {
            // Writes the log box text as UTF-8 to the chosen path. Cancelling the dialog writes
            // nothing.
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = Ui.D("s.15.183");
                dlg.FileName = Ui.D("s.15.196") + DateTime.Now.ToString(Ui.D("s.15.197")) + Ui.D("s.15.210");
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try { File.WriteAllText(dlg.FileName, _txtLog.Text, Encoding.UTF8); }
                catch (IOException ex) { SetHint("导出失败：" + ex.Message); return; }
                catch (UnauthorizedAccessException ex) { SetHint("导出失败：" + ex.Message); return; }
                SetHint(Ui.D("s.15.198") + dlg.FileName);
            }
        }
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Function keys: F1 opens quick start, F2 toggles the server, F5 refreshes the current
            // page, and F9 runs the self-test.
            if (e.KeyCode == Keys.F1)
            {
                ShowQuickStart();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F2)
            {
                ToggleServer();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F5)
            {
                RefreshActivePage();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F9)
            {
                RunSelfTest();
                e.Handled = true;
            }
        }

        private void MnuQuickStart_Click(object sender, EventArgs e)
        {
            ShowQuickStart();
        }

        private void ShowQuickStart()
        {
            using (QuickStartDialog dlg = new QuickStartDialog())
                dlg.ShowDialog(this);
        }

        private void MnuContact_Click(object sender, EventArgs e)
        {
            using (ContactDialog dlg = new ContactDialog())
                dlg.ShowDialog(this);
        }

        // ---------------------------------------------------------------
        // 托盘
        // ---------------------------------------------------------------
        private void ShowFromTray()
        {
            // Show must come first because MinimizeToTray hid the window; Activate then gives it
            // focus.
            Show();
            WindowState = FormWindowState.Normal;
            BringToFront();
            Activate();
        }

        private void MinimizeToTray()
        {
            // The window is hidden before anything else. The balloon appears only when a tray icon
            // exists, and any exception from it is swallowed so hiding still holds.
            Hide();
            if (_tray == null) return;
            try
            {
                _tray.ShowBalloonTip(1500, "pelneRia", Ui.D("s.4.16"),
                    ToolTipIcon.Info);
            }
            catch { }
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            if (_shuttingDown)
                return;
            // Minimizing goes to the tray only when the setting is on; otherwise the window stays
            // an ordinary minimized window.
            if (WindowState == FormWindowState.Minimized && _cfg != null && _cfg.MinimizeToTray)
                MinimizeToTray();
        }

        /// <summary>
        /// Starts a new instance of the executable in its own folder, then closes this one. If the
        /// start fails, a warning is shown and this instance stays open. On success, _restarting
        /// makes FormClosing skip the prompt and go straight to releasing resources.
        /// </summary>
        private void RestartAfterUpdate()
        {
            string exe = Application.ExecutablePath;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? ""
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Ui.D("s.15.199") + ex.Message
                    + Ui.D("s.15.200"),
                    Ui.D("s.15.201"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _restarting = true;
            _allowClose = true;
            Close();
        }

        // ---------------------------------------------------------------
        // 关闭与释放
        // ---------------------------------------------------------------
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Does nothing in the designer, or once shutdown has begun.
            if (IsDesignTime || _shuttingDown) return;

            if (_restarting)
            {
                ReleaseResources();
                return;
            }

            // Only closes started by the user get the prompt; any other close reason goes straight
            // to ReleaseResources.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // The tray option is offered only when the setting is on and the close has not
                // already been approved through _allowClose.
                bool canTray = !_allowClose && _cfg != null && _cfg.MinimizeToTray;
                string msg = Ui.D("s.15.202") + Environment.NewLine + Environment.NewLine + Ui.D("s.15.203");
                // Extra text is added for unsaved changes with no project path, because
                // ReleaseResources saves the project only when a path exists.
                if (_dirty && string.IsNullOrEmpty(_projectPath))
                {
                    msg += Environment.NewLine + Environment.NewLine
                        + Ui.D("s.15.204") + Environment.NewLine + Ui.D("s.15.205");
                }
                if (canTray)
                {
                    msg += Environment.NewLine + Environment.NewLine
                        + Ui.D("s.15.206") + Environment.NewLine + Ui.D("s.15.207") + Environment.NewLine + Ui.D("s.15.208");
                }
                MessageBoxButtons buttons = canTray ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo;
                // Enter picks the choice that does not close: the third button (Cancel) when tray
                // is offered, otherwise the second (No).
                MessageBoxDefaultButton defBtn = canTray ? MessageBoxDefaultButton.Button3 : MessageBoxDefaultButton.Button2;
                // When CloseConfirmHook is set, it answers in place of the message box.
                DialogResult r = CloseConfirmHook != null
                    ? CloseConfirmHook(Ui.D("s.15.209"), msg, buttons, defBtn)
                    : MessageBox.Show(this, msg, Ui.D("s.15.209"), buttons, MessageBoxIcon.Question, defBtn);
                // Cancel keeps the window open. No also keeps it open and hides it to the tray
                // when tray is offered, while with two buttons it just cancels the close. Only Yes
                // goes on to release resources.
                if (r == DialogResult.Cancel)
                {
                    e.Cancel = true;
                    _allowClose = false;
                    return;
                }
                if (r != DialogResult.Yes)
                {
                    e.Cancel = true;
                    _allowClose = false;
                    if (canTray) MinimizeToTray();
                    return;
                }
                _allowClose = true;
            }

            ReleaseResources();
        }

        /// <summary>
        /// Runs once: _shuttingDown is set before any work, so re-entry returns at once. Timers
        /// stop first so no tick touches objects being disposed. Then the settings and the open
        /// project are saved, the server, _scan, the engine, packets and logic are shut down, the
        /// tray icon is removed, and queued log lines are dropped. Most steps swallow their own
        /// failure so the later steps still run.
        /// </summary>
        private void ReleaseResources()
        {
            if (_shuttingDown) return;
            _shuttingDown = true;

            StopTimer(ref _timer);
            StopTimer(ref _rateTimer);

            try
            {
                if (_cfg != null)
                {
                    CollectConfig();
                    _cfg.Save(AppConfig.DefaultPath);
                }
            }
            catch { }

            try
            {
                // The project is saved only if it already has a path. After that, _project refers
                // to the saved object and _dirty is cleared.
                if (_project != null && !string.IsNullOrEmpty(_projectPath))
                {
                    PlcProject snap = CollectProject();
                    ProjectStore.Save(snap, _projectPath);
                    _project = snap;
                    _dirty = false;
                }
            }
            catch { }

            if (_server != null)
            {
                // Unsubscribing before Dispose keeps log events raised during disposal from
                // reaching the form.
                try { _server.Log -= OnServerLog; } catch { }
                try { _server.Dispose(); } catch { }
            }
            if (_scan != null)
            {
                try { _scan.Dispose(); } catch { }
            }
            if (_engine != null)
            {
                try { _engine.Dispose(); } catch { }
            }

            if (_packets != null) _packets.Shutdown();
            if (_logic != null) _logic.Shutdown();

            if (_tray != null)
            {
                try
                {
                    // The icon is hidden before it is disposed so it does not stay in the
                    // notification area.
                    _tray.Visible = false;
                    _tray.Dispose();
                }
                catch { }
            }

            lock (_logLock) { _logQueue.Clear(); }
        }

        /// <summary>
        /// Takes the field by ref and nulls it before stopping the timer, so the field never points
        /// at a disposed timer and a second call finds null and returns.
        /// </summary>
        private static void StopTimer(ref Timer t)
        {
            Timer local = t;
            t = null;
            if (local == null) return;
            try
            {
                local.Stop();
                local.Dispose();
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
