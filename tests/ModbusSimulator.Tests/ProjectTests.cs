/*
 * Exercises project files, settings and the rules tab through MainForm and ProjectStore. Each test
 * builds a fresh form and closes it with ReleaseResources then Dispose, so a second form in the
 * same test starts from what the first one saved. The tests cover: a project saved and reopened in
 * a new form; the dirty mark in the title; rules added through the dialog driving registers that a
 * client reads; a setting kept in AppConfig across forms; and project files that ProjectStore.Load
 * refuses or corrects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using zenrelin.MbCore;
using Xunit;
using static zenrelin.ModbusSimulator.Tests.TestReach;

namespace zenrelin.ModbusSimulator.Tests
{
    public class ProjectTests
    {
        private static void Close(MainForm f) { Call(f, "ReleaseResources"); f.Dispose(); }
        /// <summary>
        /// A Word ramp at 40001 from 0 to 60000 every 50 ms. It is used where only the rule's
        /// presence and kind are checked.
        /// </summary>
        private static SimRule Ramp() { return new SimRule { Address = "40001", DataType = MbDataType.Word, Kind = SimRuleKind.Ramp, Min = 0, Max = 60000, IntervalMs = 50 }; }

        [Fact]
        public void ProjectWithDeviceRuleAndWatchItemReopensAfterRestart() { InProgramDomain(SaveAndReopen); }

        private static void SaveAndReopen()
        {
            // A unique temp name keeps runs apart. The project name is expected to come from this
            // file name.
            string path = Path.Combine(Path.GetTempPath(), "line1-" + Guid.NewGuid().ToString("N") + ".mbproj");
            var a = new MainForm();
            try
            {
                F<NumericUpDown>(a, "_numPort").Value = 1502;
                F<RuleEditorControl>(a, "_rules").SetRules(new List<SimRule> { Ramp() });
                F<WatchControl>(a, "_watch").SetItems(new List<WatchItem> { new WatchItem { Name = "flow", Address = "40001", DataType = MbDataType.Word } });
                Assert.True(a.SaveProjectTo(path));
            }
            finally { Close(a); }

            var b = new MainForm();
            try
            {
                b.OpenProject(path);
                Assert.Equal(1502, F<NumericUpDown>(b, "_numPort").Value);
                var rule = F<RuleEditorControl>(b, "_rules").GetRules().Single();
                Assert.Equal("40001", rule.Address);
                Assert.Equal(SimRuleKind.Ramp, rule.Kind);
                Assert.Equal("flow", F<WatchControl>(b, "_watch").GetItems().Single().Name);
                Assert.Equal(Path.GetFileNameWithoutExtension(path), b.CurrentProjectName);
                // Opening the project is expected to leave it clean. Only a later edit, such as
                // changing the port, adds " *" to the title.
                Assert.False(b.IsProjectDirty);
                F<NumericUpDown>(b, "_numPort").Value = 1503;
                Assert.Contains(" *", b.Text);
            }
            finally { Close(b); File.Delete(path); }
        }

        [Fact]
        public void RuleEditMarksProjectDirtyInTitle() { InProgramDomain(RuleEditDirty); }

        private static void RuleEditDirty()
        {
            var f = new MainForm();
            try
            {
                var rules = F<RuleEditorControl>(f, "_rules");
                rules.SetRules(new List<SimRule> { Ramp() });
                // SetRules alone leaves the project clean. The removal goes through RulesChanged,
                // which is expected to mark the project dirty and pass the now empty list to the
                // engine.
                Assert.False(f.IsProjectDirty);
                F<DataGridView>(rules, "_grid").CurrentCell = F<DataGridView>(rules, "_grid").Rows[0].Cells[0];
                Call(rules, "RemoveRule");
                Assert.True(f.IsProjectDirty);
                Assert.Contains(" *", f.Text);
                Assert.Empty(F<SimEngine>(f, "_engine").GetRules());
            }
            finally { Close(f); }
        }

        [Fact]
        public void RulesAddedInTheRulesTabDriveRegistersThatClientReads() { InProgramDomain(RulesOverTime); }

        /// <summary>Adds a rule through the rules tab's dialog, picking type and kind by their names.</summary>
        private static void AddRule(RuleEditorControl rules, string address, string type, string kind, string min, string max, string value)
        {
            bool editable = false;
            OnDialog("SimRuleDialog", d =>
            {
                F<TextBox>(d, "_txtAddress").Text = address;
                F<ComboBox>(d, "_cboType").SelectedItem = type;
                F<ComboBox>(d, "_cboKind").SelectedItem = kind;
                F<TextBox>(d, "_txtMin").Text = min;
                F<TextBox>(d, "_txtMax").Text = max;
                // The kind named 固定值 takes its value in _txtFixed, and every other kind takes it
                // in _txtStep.
                var box = F<TextBox>(d, kind == "固定值" ? "_txtFixed" : "_txtStep");
                editable = box.Enabled;
                box.Text = value;
                F<NumericUpDown>(d, "_numInterval").Value = 50;
                F<Button>(d, "_btnOk").PerformClick();
            });
            Call(rules, "AddRule");
            // The box's Enabled state is captured inside the dialog handler and checked once
            // AddRule returns, with the kind as the failure message.
            Assert.True(editable, kind);
        }

        private static void RulesOverTime()
        {
            var f = new MainForm();
            try
            {
                f.Show();
                F<NumericUpDown>(f, "_numPort").Value = FreePort();
                // The tray menu's toggle is what starts the server here.
                F<ToolStripMenuItem>(f, "_trayToggle").PerformClick();
                var server = F<MbDeviceServer>(f, "_server");
                Assert.True(server.IsRunning);
                SelectPage(f, "_tabRules");
                var rules = F<RuleEditorControl>(f, "_rules");
                // The toolbar's controls must sit at four distinct left edges, so the buttons are
                // not stacked on one another.
                Assert.Equal(4, F<Button>(rules, "_btnEngine").Parent.Controls.Cast<Control>().Select(b => b.Left).Distinct().Count());
                AddRule(rules, "40101", "无符号整型 Word", "递增", "0", "60000", "5");
                AddRule(rules, "40102", "无符号整型 Word", "随机", "100", "500", "1");
                AddRule(rules, "40111", "浮点 Float/Real", "固定值", "0", "100", "12.5");
                AddRule(rules, "40121", "长整 Int64", "固定值", "0", "100", "1e19");
                var grid = F<DataGridView>(rules, "_grid");
                // Column 3 is the kind column, following the order in which RuleEditorControl adds
                // its columns.
                Assert.Equal(new[] { "递增", "随机", "固定值", "固定值" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[3].Value));
                F<Button>(rules, "_btnEngine").PerformClick();
                using (var c = new ModbusClient(server.Port))
                {
                    Thread.Sleep(300);
                    ushort first = c.ReadHolding(100, 1)[0];
                    Thread.Sleep(300);
                    ushort[] now = c.ReadHolding(100, 2);
                    // The ramp steps by 5 every 50 ms, so two reads 300 ms apart must differ by a
                    // positive multiple of 5.
                    Assert.True(now[0] > first && (now[0] - first) % 5 == 0);
                    Assert.InRange(now[1], 100, 500);
                    // 12.5 as a float is 0x41480000, high word first. 1e19 is above Int64's
                    // maximum and is expected to become 0x7FFFFFFFFFFFFFFF.
                    Assert.Equal(new ushort[] { 0x4148, 0 }, c.ReadHolding(110, 2));
                    Assert.Equal(new ushort[] { 0x7FFF, 0xFFFF, 0xFFFF, 0xFFFF }, c.ReadHolding(120, 4));
                }
            }
            finally { Close(f); }
        }

        [Fact]
        public void SavedSettingSurvivesRestart() { InProgramDomain(SettingRestart); }

        private static void SettingRestart()
        {
            var a = new MainForm();
            try
            {
                F<CheckBox>(a, "_chkAutoRefresh").Checked = false;
                F<NumericUpDown>(a, "_numMaxLog").Value = 3000;
                F<Button>(a, "_btnSaveNow").PerformClick();
            }
            finally { Close(a); }
            var b = new MainForm();
            try
            {
                Assert.False(F<CheckBox>(b, "_chkAutoRefresh").Checked);
                Assert.Equal(3000, F<NumericUpDown>(b, "_numMaxLog").Value);
                // The reopened form must also pass the saved maximum on to the packet log.
                Assert.Equal(3000, F<PacketLogControl>(b, "_packets").MaxLines);
            }
            finally { Close(b); File.Delete(AppConfig.DefaultPath); }
        }

        [Fact]
        public void LoadRejectsForeignOrUnrecognisedFiles()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mbproj");
            try
            {
                File.WriteAllText(path, "{\"format\":\"other\",\"name\":\"x\",\"port\":502}");
                // A foreign format and a file with neither name nor port are both refused. Port
                // 70000 is out of range and is expected to fall back to 502, and the stored name
                // is expected to give way to the file name.
                Assert.Throws<InvalidDataException>(() => ProjectStore.Load(path));
                File.WriteAllText(path, "{\"rules\":[]}");
                Assert.Throws<InvalidDataException>(() => ProjectStore.Load(path));
                File.WriteAllText(path, "{\"name\":\"未命名工程\",\"port\":70000}");
                var p = ProjectStore.Load(path);
                Assert.Equal(Path.GetFileNameWithoutExtension(path), p.Name);
                Assert.Equal(502, p.Port);
            }
            finally { File.Delete(path); }
        }
    }
}
