/*
 * Drives MainForm and its dialogs end to end, mostly inside the program's own domain, by setting
 * private fields and calling private handlers by name through reflection. The main test starts a
 * real server and sends real Modbus traffic. It then fires timer ticks by hand and checks cards,
 * status bar, packet log, client list, per-client and global disconnects, log export and a restart
 * in RTU-over-TCP mode. Dialogs opened by modal calls are handled by a polling timer registered
 * just before the call. The smaller tests open the self-test, help and changelog dialogs and run
 * the update check without an address.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using zenrelin.MbCore;
using Xunit;
using static zenrelin.ModbusSimulator.Tests.TestReach;

namespace zenrelin.ModbusSimulator.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Searches depth first, testing each child before its descendants, and returns the first
        /// match or null.
        /// </summary>
        private static Control Find(Control root, Func<Control, bool> match)
        {
            foreach (Control c in root.Controls)
            {
                if (match(c)) return c;
                Control d = Find(c, match);
                if (d != null) return d;
            }
            return null;
        }

        [Fact]
        public void ServerTabsAndStatusBarFollowClientTraffic() { InProgramDomain(ServerTabs); }

        private static void ServerTabs()
        {
            var form = new MainForm();
            try
            {
                form.Show();
                F<NumericUpDown>(form, "_numPort").Value = FreePort();
                F<CheckBox>(form, "_chkPacketLog").Checked = true;
                Call(form, "StartServer");
                var server = F<MbDeviceServer>(form, "_server");
                var packets = F<PacketLogControl>(form, "_packets");
                using (var c = new ModbusClient(server.Port))
                {
                    c.WriteHolding(3, 42);
                    c.ReadHolding(3, 1);
                    // The ticks are called directly so the cards, status bar and packet list
                    // update now instead of on their timers.
                    Call(form, "Timer_Tick", null, EventArgs.Empty);
                    Call(packets, "Timer_Tick", null, EventArgs.Empty);
                    var cards = F<Label[]>(form, "_cardValues");
                    Assert.Equal(new[] { "1", "2", "1", "1", "0" }, cards.Take(5).Select(l => l.Text));
                    Assert.Equal("2", F<ToolStripStatusLabel>(form, "_sslRequests").Text);
                    Assert.Equal("监听 TCP:" + server.Port, F<ToolStripStatusLabel>(form, "_sslEndpoint").Text);
                    // The one write and one read leave four records in the log.
                    Assert.Equal(4, packets.RecordCount);
                    string detail = null;
                    // Registered before the double-click because that call blocks on the modal
                    // dialog. The polling timer reads the text and closes the dialog, so detail is
                    // filled when the call returns.
                    OnDialog("PacketDetailDialog", d => { detail = F<TextBox>(d, "_txtDetail").Text; d.Close(); });
                    Call(packets, "Grid_CellDoubleClick", null, new DataGridViewCellEventArgs(0, 0));
                    Assert.Contains("方向：→ 收", detail);
                    Assert.Contains("功能：写单寄存器 06", detail);
                    // This frame is the write of 42 (hex 2A) to register 3 with function 06.
                    Assert.Contains("01 06 00 03 00 2A", detail);
                    Assert.Contains("Modbus服务已启动", F<TextBox>(form, "_txtLog").Text);

                    SelectPage(form, "_tabClients");
                    var grid = F<DataGridView>(F<ClientListControl>(form, "_clients"), "_grid");
                    Assert.Equal(1, grid.Rows.Count);
                    // Column 6 holds a long, 2 here, matching this client's two requests.
                    Assert.Equal(2L, grid.Rows[0].Cells[6].Value);

                    F<CheckBox>(form, "_chkPacketLog").Checked = false;
                    c.ReadHolding(3, 1);
                    Call(packets, "Timer_Tick", null, EventArgs.Empty);
                    // With logging off, the extra read adds no record and the count stays at four.
                    Assert.Equal(4, packets.RecordCount);

                    using (var other = new ModbusClient(server.Port))
                    {
                        other.ReadHolding(3, 1);
                        Call(F<ClientListControl>(form, "_clients"), "RefreshClients");
                        // Selecting row 1 targets the second client, so the button must disconnect
                        // only that one. The first client keeps reading 42.
                        grid.Rows[1].Selected = true;
                        // The clients page is rebuilt on every tick while the user moves to the button.
                        Call(form, "Timer_Tick", null, EventArgs.Empty);
                        Call(form, "Timer_Tick", null, EventArgs.Empty);
                        F<Button>(F<ClientListControl>(form, "_clients"), "_btnDisconnect").PerformClick();
                        Assert.Equal(1, server.ClientCount);
                        Assert.ThrowsAny<Exception>(() => other.ReadHolding(3, 1));
                        Assert.Equal(new ushort[] { 42 }, c.ReadHolding(3, 1));
                    }
                    string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
                    // The file dialog handler is queued before ExportLog opens it.
                    OnFileDialog(path);
                    Call(form, "ExportLog");
                    Assert.Equal(F<TextBox>(form, "_txtLog").Text, System.IO.File.ReadAllText(path));
                    System.IO.File.Delete(path);
                    form.SelectTab(0);
                    F<Button>(form, "_btnDisconnectAll").PerformClick();
                    Assert.Equal(0, server.ClientCount);
                    Assert.ThrowsAny<Exception>(() => c.ReadHolding(3, 1));
                }
                Call(form, "StopServer");
                // The same _server object is reused after the restart, so register 3 still holding
                // 42 shows the memory survives stop and start.
                F<ComboBox>(form, "_cboProtocol").SelectedIndex = (int)MbLinkMode.RtuOverTcp;
                Call(form, "StartServer");
                Call(form, "Timer_Tick", null, EventArgs.Empty);
                Assert.Equal("监听 TCP:" + server.RtuTcpPort, F<ToolStripStatusLabel>(form, "_sslEndpoint").Text);
                using (var rtu = new ModbusClient(server.RtuTcpPort, rtu: true))
                    Assert.Equal(new ushort[] { 42 }, rtu.ReadHolding(3, 1));
            }
            finally
            {
                // Resources are released before Dispose even when an assertion fails mid-test.
                Call(form, "ReleaseResources");
                form.Dispose();
            }
        }

        [Fact]
        public void SelfTestDialogListsResultsFromARealServer() { InProgramDomain(LinkSelfTest); }

        private static void LinkSelfTest()
        {
            var form = new MainForm();
            try
            {
                // The dialog runs this delegate itself, so the grid is filled with results from
                // the form's isolated self-test.
                Func<SelfTestItem[]> run = () => (SelfTestItem[])Call(form, "RunIsolatedSelfTest");
                using (var dlg = SelfTestDialog.Create(run))
                {
                    var grid = F<DataGridView>(dlg, "_grid");
                    Assert.True(grid.Rows.Count > 10);
                    Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[0].Value == "通过");
                }
            }
            finally
            {
                Call(form, "ReleaseResources");
                form.Dispose();
            }
        }

        [Fact]
        public void HelpDialogsOpenAndChangelogMarksTheCurrentEntry()
        {
            using (new QuickStartDialog()) { }
            using (new ContactDialog()) { }
            using (var about = new AboutDialog()) { Assert.NotNull(about); }
            using (var log = new ChangelogDialog())
            {
                // The changelog must show the newest entry's version with a "v" prefix and a label
                // marking it as current.
                Assert.NotNull(Find(log, c => c.Text == "v" + ChangeLog.Entries[0].Version));
                Assert.NotNull(Find(log, c => c.Text == "当前版本"));
            }
            Assert.Equal(ChangeLog.Entries[0].Version, ChangeLog.CurrentVersion);
        }

        [Fact]
        public void UpdateCheckWithoutAddressEndsInItsFailedPath()
        {
            // Without an address the check must fail fast, returning null and leaving an error
            // text, within ten seconds.
            var started = DateTime.Now;
            Assert.Null(UpdateService.Check(ChangeLog.CurrentVersion));
            Assert.False(string.IsNullOrEmpty(UpdateService.LastError));
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(10));
            UpdateService.CleanupOldExecutable();
        }
    }
}
