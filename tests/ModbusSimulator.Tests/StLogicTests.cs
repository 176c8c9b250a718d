/*
 * Tests the structured-text logic path: source is compiled by StParser, run scan by scan by
 * PlcRuntime against a PlcMemory, and checked through holding registers. Most tests drive a
 * runtime directly with Step, so each scan happens exactly when the test asks. The first two tests
 * go through LogicEditorControl instead, one with a live Modbus server and a scan scheduler, the
 * other reading the editor's error list. The last test checks only a fixed set of named items from
 * the built-in self-test.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using zenrelin.MbCore;
using Xunit;
using static zenrelin.ModbusSimulator.Tests.TestReach;

namespace zenrelin.ModbusSimulator.Tests
{
    public class StLogicTests
    {
        [Fact]
        public void CounterTypedInEditorRunsEachScanAndReachesModbusClient()
        {
            var mem = new PlcMemory();
            using (var server = new MbDeviceServer(mem))
            using (var ctl = new LogicEditorControl())
            {
                // Port 0 is passed here, and the client later connects to whatever server.Port
                // reports.
                Assert.True(server.Start(0));
                ctl.Init(mem);
                var scan = new ScanScheduler(null, ctl.GetRuntime());
                // The run request is wired to the scheduler before the program is loaded.
                ctl.RequestRun = run => scan.SetLogicEnabled(run);
                ctl.LoadProgram("VAR n : INT; cnt : INT AT D5; END_VAR\nn := n + 1;\ncnt := n;", 10, true, null, 0, false);
                // With the 10 ms scan asked for in LoadProgram, 300 ms leaves room for well over
                // three scans, so D5 must exceed 3 if logic really runs each scan.
                Thread.Sleep(300);
                using (var c = new ModbusClient(server.Port))
                    Assert.True(c.ReadHolding(5, 1)[0] > 3);
                Assert.True(ctl.IsLogicRunning());
                // Monitoring is switched on so the variable grid shows live values; the fourth
                // column of the row for n must then also be past 3.
                F<Button>(ctl, "_btnMonitor").PerformClick();
                var watched = F<DataGridView>(ctl, "_gridVars").Rows.Cast<DataGridViewRow>().First(row => (string)row.Cells[0].Value == "n");
                Assert.True(int.Parse((string)watched.Cells[3].Value) > 3);
                scan.Dispose();
            }
        }

        [Fact]
        public void SyntaxErrorIsReportedWithItsLine()
        {
            using (var ctl = new LogicEditorControl())
            {
                ctl.Init(new PlcMemory());
                ctl.LoadProgram("VAR x : INT; END_VAR\nx := 1;\nIF x > THEN x := 2; END_IF;", 10, false, null, 0, false);
                Assert.Contains(F<ListBox>(ctl, "_lstErrors").Items.Cast<string>(), item => item.StartsWith("Line 3:"));
            }
        }

        /// <summary>Compiles the source and hands it to a runtime on this memory with a 10 ms scan.</summary>
        private static PlcRuntime Run(PlcMemory mem, string src)
        {
            var r = StParser.Compile(src);
            // On failure the first compile error becomes the assertion message.
            Assert.True(r.Success, r.Errors.Count > 0 ? r.Errors[0].ToString() : "");
            var rt = new PlcRuntime(mem) { ScanIntervalMs = 10 };
            rt.SetProgram(r.Program);
            return rt;
        }

        [Fact]
        public void AtAddressBooleansAndTimerCallCompileAndRun()
        {
            var mem = new PlcMemory();
            var rt = Run(mem, "VARIABLES s AT D0 : INT; q : INT AT D1; END_VARIABLES IF TRUE THEN q := TON('T1', s > 0, 20); END_IF;");
            // D0 = 1 makes the timer input true. The first scan gives D1 = 0, and by the second
            // scan the 20 ms preset counts as reached and D1 becomes 1.
            mem.SetWord(PlcMemory.AreaHolding, 0, 1);
            rt.Step();
            Assert.Equal(0, mem.GetWord(PlcMemory.AreaHolding, 1));
            rt.Step();
            Assert.Equal(1, mem.GetWord(PlcMemory.AreaHolding, 1));
        }

        [Fact]
        public void TimerInstanceOutputAndArrayElementsKeepStateBetweenScans()
        {
            var mem = new PlcMemory();
            var rt = Run(mem, "VAR a : ARRAY [0..1] OF INT; t : TON; q AT D2 : INT; END_VAR\nt(IN := TRUE, PT := T#20ms, Q => a[1]);\na[0] := a[0] + 1;\nq := a[0] * 10 + a[1];");
            // Scan 1: the timer output is still false, so a[1] = 0, a[0] = 1 and q = 1*10 + 0 =
            // 10. Scan 2: a[0] = 2 and the output has turned true, so q = 2*10 + 1 = 21. Both a[0]
            // and the timer output are kept between scans.
            rt.Step();
            Assert.Equal(10, mem.GetWord(PlcMemory.AreaHolding, 2));
            rt.Step();
            Assert.Equal(21, mem.GetWord(PlcMemory.AreaHolding, 2));
        }

        [Fact]
        public void EdgeAndOffDelayBlocksFireOnlyWhenTheirInputChanges()
        {
            var mem = new PlcMemory();
            var rt = Run(mem, "VARIABLES s AT D0 : INT; off AT D1 : INT; rise AT D2 : INT; fall AT D3 : INT; END_VARIABLES off := TOF('T', s > 0, 1000); rise := R_TRIG('R', s = 0); fall := F_TRIG('F', s > 0);");
            // On the first scan s = 0, so R_TRIG's input is already true, yet all three outputs
            // stay 0.
            rt.Step();
            Assert.Equal(new ushort[] { 0, 0, 0 }, new[] { mem.GetWord(PlcMemory.AreaHolding, 1), mem.GetWord(PlcMemory.AreaHolding, 2), mem.GetWord(PlcMemory.AreaHolding, 3) });
            mem.SetWord(PlcMemory.AreaHolding, 0, 1);
            rt.Step();
            // After s goes 0 to 1 to 0: TOF holds 1 inside its 1000 ms delay, R_TRIG sees s = 0
            // turn true again and F_TRIG sees s > 0 turn false, so all three read 1.
            mem.SetWord(PlcMemory.AreaHolding, 0, 0);
            rt.Step();
            Assert.Equal(new ushort[] { 1, 1, 1 }, new[] { mem.GetWord(PlcMemory.AreaHolding, 1), mem.GetWord(PlcMemory.AreaHolding, 2), mem.GetWord(PlcMemory.AreaHolding, 3) });
        }

        [Fact]
        public void NegativeCaseLabelExponentLiteralAndVariableNamedNaNRun()
        {
            var mem = new PlcMemory();
            var rt = Run(mem, "VARIABLES sel AT D0 : INT; y AT D1 : INT; NaN : INT; END_VARIABLES NaN := 3; CASE sel OF 1: y := 1; -2: y := REAL_TO_INT(2.5e-1 * 1000) + NaN; END_CASE;");
            // The unchecked cast stores -2 as the word 65534, which the INT selector reads back as
            // -2. That picks label -2: 2.5e-1 * 1000 = 250, plus NaN = 3, gives 253.
            mem.SetWord(PlcMemory.AreaHolding, 0, unchecked((ushort)-2));
            rt.Step();
            Assert.Equal(253, mem.GetWord(PlcMemory.AreaHolding, 1));
        }

        [Fact]
        public void BadArrayIndexesAndBlockParametersAreReported()
        {
            // Each source must fail to compile: an index taken from a variable, index 4 outside
            // 0..3, and a TON call with a PV parameter.
            foreach (var src in new[] {
                "VAR a : ARRAY [0..3] OF INT; i : INT; END_VAR a[i] := 1;",
                "VAR a : ARRAY [0..3] OF INT; END_VAR a[4] := 1;",
                "VAR t : TON; END_VAR t(IN := TRUE, PV := 1);" })
                Assert.False(StParser.Compile(src).Success, src);
        }

        [Fact]
        public void SelfTestParsesVariablesBlocks()
        {
            // Only items whose names are in this list are asserted; other self-test results are
            // ignored.
            var fixedItems = new[] { "置位 / 复位保持", "CASE 分支", "FOR 循环", "接通延时 (TON)", "TON 计时边界", "复刻实际项目主程序", "运行时错误上报", "代码补全列表" };
            foreach (var item in StSelfTest.RunAll())
                if (System.Array.IndexOf(fixedItems, item.Name) >= 0)
                    Assert.True(item.Passed, item.Name + ": " + item.Detail);
        }
    }
}
