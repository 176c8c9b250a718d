/*
 * Routes the main window's control, menu and tray events to operations kept elsewhere in this
 * partial class. Project-affecting handlers forward to a helper and then call MarkDirty, while the
 * settings-page toggles write straight into _cfg and push the value into the live component
 * without marking the project dirty. The watch-item and rule handlers resync _logic and _engine
 * from the editors' current lists before marking dirty. The statistics reset clears server
 * counters, rate history and the chart ceiling fields together.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Names handed to ParseStringEncoding and SetHint, not display text.
        /// </summary>
        private const string AltStringEncodingName = "GBK";
        private const string DefaultStringEncodingName = "UTF-8";
        private const string StatsResetHint = "HINT_STATS_RESET";
        private const string DisconnectAllHint = "HINT_DISCONNECT_ALL";

        private bool IsStringPaddingEnabled()
        {
            // The null check lets this be called before the checkbox has been created; it then
            // reports false.
            return _chkStringPadding != null && _chkStringPadding.Checked;
        }

        private bool IsStringPaddingChecked()
        {
            return _chkStringPadding != null && _chkStringPadding.Checked;
        }

        private void OnLogicEnabledChanged(bool on)
        {
            _scan.SetLogicEnabled(on);
        }

        private void OnScanIntervalChanged(int ms)
        {
            // Keeps the scan and the logic runtime on one interval; when GetRuntime returns null
            // only the scan is updated.
            _scan.SetInterval(ms);
            PlcRuntime runtime = _logic.GetRuntime();
            if (runtime != null)
            {
                runtime.SetInterval(ms);
            }
        }

        private void OnLinkModeChanged(object sender, EventArgs e)
        {
            MarkDirty();
            UpdateLinkParamsUi();
            // Link settings reach the server only while it exists and is stopped; while it runs,
            // the new mode stays in the UI and only the server UI is refreshed.
            if (_server != null && !_server.IsRunning)
            {
                ApplyLinkSettingsToServer();
            }
            UpdateServerUi();
        }

        private void OnLinkParamChanged(object sender, EventArgs e)
        {
            MarkDirty();
        }

        private void OnLinkParamTextChanged(object sender, EventArgs e)
        {
            MarkDirty();
        }

        private void OnLinkParamValueChanged(object sender, EventArgs e)
        {
            MarkDirty();
        }

        private void OnToggleServerClick(object sender, EventArgs e)
        {
            ToggleServer();
        }

        private void OnNewProjectClick(object sender, EventArgs e)
        {
            NewProject();
        }

        private void OnOpenProjectClick(object sender, EventArgs e)
        {
            OpenProjectDialog();
        }

        private void OnSaveProjectClick(object sender, EventArgs e)
        {
            SaveProject(true);
        }

        private void OnSaveProjectAsClick(object sender, EventArgs e)
        {
            SaveProjectAs();
        }

        private void OnMenuNewProjectClick(object sender, EventArgs e)
        {
            NewProject();
        }

        private void OnMenuOpenProjectClick(object sender, EventArgs e)
        {
            OpenProjectDialog();
        }

        private void OnMenuSaveProjectClick(object sender, EventArgs e)
        {
            SaveProject(true);
        }

        private void OnMenuSaveProjectAsClick(object sender, EventArgs e)
        {
            SaveProjectAs();
        }

        private void OnOpenProjectFolderClick(object sender, EventArgs e)
        {
            OpenProjectFolderAction();
        }

        private void OnExitClick(object sender, EventArgs e)
        {
            // The flag has to be set before Close, since Close raises the closing events
            // synchronously.
            _allowClose = true;
            Close();
        }

        private void OnSelfTestClick(object sender, EventArgs e)
        {
            RunSelfTest();
        }

        private void OnAboutClick(object sender, EventArgs e)
        {
            using (AboutDialog dialog = new AboutDialog())
            {
                dialog.ShowDialog(this);
                // Read inside the using block, before the dialog is disposed.
                if (dialog.RestartRequested)
                {
                    RestartAfterUpdate();
                }
            }
        }

        private void OnStringEncodingChanged(object sender, EventArgs e)
        {
            // SelectedIndex 1 picks the alternate name; 0, or -1 with nothing selected, falls back
            // to the default.
            MbValueCodec.StringEncoding = MbValueCodec.ParseStringEncoding(
                _cboStringEnc.SelectedIndex == 1 ? AltStringEncodingName : DefaultStringEncodingName);
            MarkDirty();
        }

        private void OnRefreshClick(object sender, EventArgs e)
        {
            RefreshActivePage();
        }

        private void OnResetStatsClick(object sender, EventArgs e)
        {
            _server.ResetStats();
            _rateHistory.Clear();
            // Zeroed along with the server counters so both start from the same baseline after the
            // reset.
            _lastRequestCount = 0L;
            _chartCeil = 4d;
            _chartCeilHold = 0;
            // _chart may be absent; Invalidate repaints it from the now empty history.
            if (_chart != null)
            {
                _chart.Invalidate();
            }
            SetHint(StatsResetHint);
        }

        private void OnWatchItemsChanged()
        {
            // The logic side gets the full current watch list each time, not just the change.
            _logic.SetExternalVars(_watch.GetItems());
            MarkDirty();
        }

        private List<WatchItem> GetWatchItems()
        {
            return _watch.GetItems();
        }

        private void OnRulesChanged()
        {
            _engine.SetRules(_rules.GetRules());
            // The engine receives the rules themselves, and the logic receives the address keys
            // those rules use, so both see the same rule set.
            _logic.SetOccupiedKeys(CollectRuleAddressKeys(_rules.GetRules()));
            MarkDirty();
        }

        private void OnLogicChanged()
        {
            MarkDirty();
        }

        private void OnClearLogClick(object sender, EventArgs e)
        {
            _txtLog.Clear();
        }

        private void OnExportLogClick(object sender, EventArgs e)
        {
            ExportLog();
        }

        private void OnOpenConfigFolderClick(object sender, EventArgs e)
        {
            OpenConfigFolder();
        }

        private void OnDisconnectAllClick(object sender, EventArgs e)
        {
            _server.DisconnectAll();
            SetHint(DisconnectAllHint);
        }

        private void OnVerboseChanged(object sender, EventArgs e)
        {
            // Applies to the running server at once and is not marked dirty.
            _server.Verbose = _chkVerbose.Checked;
        }

        private void OnSettingChanged(object sender, EventArgs e)
        {
            MarkDirty();
        }

        private void OnSettingValueChanged(object sender, EventArgs e)
        {
            MarkDirty();
        }

        private void OnMinimizeTrayChanged(object sender, EventArgs e)
        {
            // Written only to _cfg; unlike the link handlers, these settings-page handlers do not
            // call MarkDirty.
            _cfg.MinimizeToTray = _chkMinimizeTray.Checked;
        }

        private void OnAutoRefreshChanged(object sender, EventArgs e)
        {
            _cfg.AutoRefresh = _chkAutoRefresh.Checked;
            // The hex view follows the checkbox immediately, not only after ApplySettings.
            _hex.AutoRefresh = _chkAutoRefresh.Checked;
        }

        private void OnPacketLogChanged(object sender, EventArgs e)
        {
            _cfg.PacketLogEnabled = _chkPacketLog.Checked;
        }

        private void OnRefreshIntervalChanged(object sender, EventArgs e)
        {
            // The decimal value is truncated to int; a Windows Forms Timer rejects an Interval of
            // zero or less with ArgumentOutOfRangeException.
            _cfg.RefreshIntervalMs = (int)_numRefresh.Value;
            _timer.Interval = _cfg.RefreshIntervalMs;
        }

        private void OnMaxLogChanged(object sender, EventArgs e)
        {
            _cfg.MaxLogLines = (int)_numMaxLog.Value;
            // The packet view's line limit changes at once along with the stored value.
            _packets.MaxLines = _cfg.MaxLogLines;
        }

        private void OnApplySettingsClick(object sender, EventArgs e)
        {
            ApplySettings();
        }

        private void OnResetConfigClick(object sender, EventArgs e)
        {
            ResetConfig();
        }

        private void OnTrayIconDoubleClick(object sender, EventArgs e)
        {
            ShowFromTray();
        }

        private void OnTrayShowClick(object sender, EventArgs e)
        {
            ShowFromTray();
        }

        private void OnTrayToggleServerClick(object sender, EventArgs e)
        {
            ToggleServer();
        }

        private void OnTrayExitClick(object sender, EventArgs e)
        {
            _allowClose = true;
            Close();
        }

        private void OnPacketCaptured(MbPacketRecord rec)
        {
            // Packets arriving during shutdown are dropped so nothing is appended to controls
            // being torn down.
            if (_shuttingDown)
            {
                return;
            }
            // Logging depends on the current config flag, so disabling it stops new entries
            // without clearing the existing ones.
            if (_cfg.PacketLogEnabled && _packets != null)
            {
                _packets.Append(rec);
            }
        }

        private void OnCopyAllEventsClick(object sender, EventArgs e)
        {
            // true copies every event in the list; false copies only the selected ones.
            CopyEvents(true);
        }

        private void OnCopySelectedEventsClick(object sender, EventArgs e)
        {
            CopyEvents(false);
        }

        private void OnClearEventsClick(object sender, EventArgs e)
        {
            _lstEvents.Items.Clear();
        }
    }
}
