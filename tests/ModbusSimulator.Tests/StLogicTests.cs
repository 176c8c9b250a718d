using System.Threading;
using zenrelin.MbCore;
using Xunit;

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
                Assert.True(server.Start(0));
                ctl.Init(mem);
                var scan = new ScanScheduler(null, ctl.GetRuntime());
                ctl.RequestRun = run => scan.SetLogicEnabled(run);
                ctl.LoadProgram("VAR n : INT; cnt : INT AT D5; END_VAR\nn := n + 1;\ncnt := n;", 10, true, null, 0, false);
                Thread.Sleep(300);
                using (var c = new ModbusClient(server.Port))
                    Assert.True(c.ReadHolding(5, 1)[0] > 3);
                Assert.True(ctl.IsLogicRunning());
                scan.Dispose();
            }
        }

        [Fact]
        public void SyntaxErrorIsReportedWithItsLine()
        {
            var r = StParser.Compile("VAR x : INT; END_VAR\nx := 1;\nIF x > THEN x := 2; END_IF;");
            Assert.False(r.Success);
            Assert.Contains(r.Errors, e => e.Line == 3);
        }

        [Fact]
        public void AtAddressBooleansAndTimerCallCompileAndRun()
        {
            var mem = new PlcMemory();
            var r = StParser.Compile("VARIABLES s AT D0 : INT; q : INT AT D1; END_VARIABLES IF TRUE THEN q := TON('T1', s > 0, 20); END_IF;");
            Assert.True(r.Success, r.Errors.Count > 0 ? r.Errors[0].ToString() : "");
            var rt = new PlcRuntime(mem) { ScanIntervalMs = 10 };
            rt.SetProgram(r.Program);
            mem.SetWord(PlcMemory.AreaHolding, 0, 1);
            rt.Step();
            Assert.Equal(0, mem.GetWord(PlcMemory.AreaHolding, 1));
            rt.Step();
            Assert.Equal(1, mem.GetWord(PlcMemory.AreaHolding, 1));
        }

        [Fact]
        public void SelfTestParsesVariablesBlocks()
        {
            foreach (var item in StSelfTest.RunAll())
                if (item.Name == "置位 / 复位保持" || item.Name == "CASE 分支" || item.Name == "FOR 循环")
                    Assert.True(item.Passed, item.Name + ": " + item.Detail);
        }
    }
}
