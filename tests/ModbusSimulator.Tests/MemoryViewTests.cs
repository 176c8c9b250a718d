/*
 * Checks, through the real main window, that register values travel both ways between a Modbus
 * client and the hex and watch tabs. WithServer shows a MainForm, starts its server on a free
 * port, puts one watch item at 40004 into the watch tab and hands a connected ModbusClient to the
 * test body. It releases the form's resources afterwards even when the body fails. Watch items are
 * built through WatchItemDialog the way a user would build them, and timer ticks are called
 * directly so each refresh happens at a known point.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using zenrelin.MbCore;
using Xunit;
using static zenrelin.ModbusSimulator.Tests.TestReach;

namespace zenrelin.ModbusSimulator.Tests
{
    public class MemoryViewTests
    {
        /// <summary>Starts the server from the window and watches 40004 (holding register 3) through the watch dialog.</summary>
        private static void WithServer(Action<MainForm, ModbusClient, HexEditorControl, WatchControl> body)
        {
            var form = new MainForm();
            try
            {
                form.Show();
                // The port is set before StartServer, so the server listens on the free port. The
                // client then connects to whatever port the server reports.
                F<NumericUpDown>(form, "_numPort").Value = FreePort();
                Call(form, "StartServer");
                var watch = F<WatchControl>(form, "_watch");
                watch.SetItems(new List<WatchItem> { Item("40004", null) });
                using (var c = new ModbusClient(F<MbDeviceServer>(form, "_server").Port))
                    body(form, c, F<HexEditorControl>(form, "_hex"), watch);
            }
            finally
            {
                Call(form, "ReleaseResources");
                form.Dispose();
            }
        }

        /// <summary>A watch item made in the watch dialog, with the type picked by its name (null keeps the default).</summary>
        private static WatchItem Item(string address, string typeName)
        {
            using (var dlg = WatchItemDialog.Create(null))
            {
                F<TextBox>(dlg, "_txtAddress").Text = address;
                if (typeName != null) F<ComboBox>(dlg, "_cboType").SelectedItem = typeName;
                Call(dlg, "Save");
                return dlg.Item;
            }
        }

        private static DataGridView Grid(Control c) { return F<DataGridView>(c, "_grid"); }

        private static string WatchValue(WatchControl watch, int row)
        {
            return Convert.ToString(Grid(watch).Rows[row].Cells[F<DataGridViewColumn>(watch, "_colValue").Index].Value);
        }

        [Fact]
        public void ClientWriteShowsInHexAndWatchTabs() { InProgramDomain(ClientWrite); }

        private static void ClientWrite()
        {
            WithServer((form, c, hex, watch) =>
            {
                c.WriteHolding(3, 4242);
                hex.RefreshData();
                // In hex row 0, cell n holds register n - 1, so register 3, written above, appears
                // in cell 4.
                Assert.Equal("4242", Convert.ToString(Grid(hex).Rows[0].Cells[4].Value));
                SelectPage(form, "_tabWatch");
                Call(form, "Timer_Tick", null, EventArgs.Empty);
                Assert.Equal("4242", WatchValue(watch, 0));
                // A change stays highlighted through the next refresh that finds no change.
                c.WriteHolding(3, 7);
                Call(form, "Timer_Tick", null, EventArgs.Empty);
                Call(form, "Timer_Tick", null, EventArgs.Empty);
                Assert.Equal("7", WatchValue(watch, 0));
                Assert.Equal(Ui.Changed, Grid(watch).Rows[0].Cells[F<DataGridViewColumn>(watch, "_colValue").Index].Style.BackColor);
            });
        }

        [Fact]
        public void WatchItemsReadAndWriteAsTheTypePickedByName() { InProgramDomain(TypedWatch); }

        private static void TypedWatch()
        {
            WithServer((form, c, hex, watch) =>
            {
                Assert.Equal("无符号整型 Word", Grid(watch).Rows[0].Cells[F<DataGridViewColumn>(watch, "_colType").Index].Value);
                watch.SetItems(new List<WatchItem> { Item("40051", "整型 Int16"), Item("40061", "浮点 Float/Real") });
                c.WriteHolding(50, 65531);
                c.WriteHolding(60, 0x4148);
                SelectPage(form, "_tabWatch");
                Call(form, "Timer_Tick", null, EventArgs.Empty);
                // 65531 is 0xFFFB, which reads as -5 in Int16. The words 0x4148 then 0x0000 form
                // the float bits 0x41480000, which is 12.5, so the high word comes first.
                Assert.Equal("-5", WatchValue(watch, 0));
                Assert.Equal("12.5", WatchValue(watch, 1));
                Grid(watch).CurrentCell = Grid(watch).Rows[0].Cells[1];
                F<TextBox>(watch, "_txtWriteValue").Text = "123";
                Call(watch, "WriteFromBox");
                // Row 0 is the Int16 item at 40051, so 123 goes to register 50 alone and register
                // 51 stays 0.
                Assert.Equal(new ushort[] { 123, 0 }, c.ReadHolding(50, 2));
            });
        }

        [Fact]
        public void EditsInHexAndWatchTabsReachTheClient() { InProgramDomain(TabEdits); }

        private static void TabEdits()
        {
            WithServer((form, c, hex, watch) =>
            {
                Grid(hex).Rows[0].Cells[2].Value = "1234";
                // Setting the cell value bypasses the editor, so the end-edit handler is called by
                // hand for column 2, row 0, which is register 1.
                Call(hex, "Grid_CellEndEdit", null, new DataGridViewCellEventArgs(2, 0));
                Assert.Equal(1234, c.ReadHolding(1, 1)[0]);
                // A file imported at register offset 100 lands on registers 100 and 101.
                F<NumericUpDown>(hex, "_numOffset").Value = 100;
                string path = System.IO.Path.GetTempFileName();
                System.IO.File.WriteAllBytes(path, new byte[] { 0x12, 0x34, 0x56, 0x78 });
                OnFileDialog(path);
                Call(hex, "ImportBinary");
                System.IO.File.Delete(path);
                // The bytes are paired big-endian, so 12 34 becomes 0x1234.
                Assert.Equal(new ushort[] { 0x1234, 0x5678 }, c.ReadHolding(100, 2));
                Grid(watch).CurrentCell = Grid(watch).Rows[0].Cells[1];
                F<TextBox>(watch, "_txtWriteValue").Text = "5678";
                Call(watch, "WriteFromBox");
                // Row 0 of the watch grid is still the 40004 item from WithServer, so the write
                // lands on register 3.
                Assert.Equal(5678, c.ReadHolding(3, 1)[0]);
            });
        }

        [Fact]
        public void WatchDialogRefusesABadAddress()
        {
            using (var dlg = WatchItemDialog.Create(null))
            {
                F<TextBox>(dlg, "_txtAddress").Text = "M1.9";
                // The check label turns Ui.Danger as soon as the address text is set, before any
                // Save.
                Assert.Equal(Ui.Danger, F<Label>(dlg, "_lblCheck").ForeColor);
            }
        }
    }
}
