/*
 * Runs MbDeviceServer over a PlcMemory and talks to it with ModbusClient over Modbus TCP, RTU over
 * TCP and serial RTU. It checks both the replies and the memory behind them. Start asks for port
 * 0, and each test then connects to the port the server reports.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using zenrelin.MbCore;
using Xunit;

namespace zenrelin.ModbusSimulator.Tests
{
    public class ServerTests
    {
        private static MbDeviceServer Start(PlcMemory mem)
        {
            var server = new MbDeviceServer(mem);
            Assert.True(server.Start(0));
            return server;
        }

        [Fact]
        public void TcpClientWritesAndReadsRegistersAndCoils()
        {
            var mem = new PlcMemory();
            using (var server = Start(mem))
            using (var c = new ModbusClient(server.Port))
            {
                c.WriteHolding(10, 1234);
                Assert.Equal(1234, mem.GetWord(PlcMemory.AreaHolding, 10));
                Assert.Equal(new ushort[] { 1234 }, c.ReadHolding(10, 1));
                // FC5 on coil 3, then FC1 reads it back.
                Assert.Equal(5, c.Request(5, 0, 3, 0xFF, 0)[0]);
                // Writing 0xFF00 switches coil 3 on. Reading 8 coils from 0 then returns byte
                // count 1 and the bits 0x08, with bit 3 set.
                Assert.Equal(new byte[] { 1, 1, 0x08 }, c.Request(1, 0, 0, 0, 8));
            }
        }

        [Fact]
        public void IllegalAddressAndFunctionGetExceptionReplies()
        {
            using (var server = Start(new PlcMemory()))
            using (var c = new ModbusClient(server.Port))
            {
                // Reading 100 registers from 0xFFF0 runs past 65535 and gets 0x83 with code 2.
                // Function 0x47 gets 0xC7 with code 1. In both cases the reply is the request
                // function plus 0x80.
                Assert.Equal(new byte[] { 0x83, 2 }, c.Request(3, 0xFF, 0xF0, 0, 100));
                Assert.Equal(new byte[] { 0xC7, 1 }, c.Request(0x47, 0, 0));
            }
        }

        [Fact]
        public void RtuOverTcpAnswersWithCrc()
        {
            var mem = new PlcMemory();
            using (var server = Start(mem))
            using (var c = new ModbusClient(server.RtuTcpPort, rtu: true))
            {
                c.WriteHolding(5, 77);
                Assert.Equal(new ushort[] { 77 }, c.ReadHolding(5, 1));
                Assert.Equal(new byte[] { 0x83, 2 }, c.Request(3, 0xFF, 0xF0, 0, 100));
            }
        }

        [Fact]
        public void SerialRtuAnswersThroughPseudoTerminal()
        {
            // socat makes a linked pseudo-terminal pair: the server opens one end, the client the other.
            string dir = Path.Combine(Path.GetTempPath(), "mbpty" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            var socat = Process.Start("socat", "pty,raw,echo=0,link=" + dir + "/a pty,raw,echo=0,link=" + dir + "/b");
            try
            {
                // Waits up to 50 x 100 ms for socat to create the client-side link before the
                // server opens the other end.
                for (int i = 0; i < 50 && !File.Exists(dir + "/b"); i++) Thread.Sleep(100);
                var mem = new PlcMemory();
                using (var server = new MbDeviceServer(mem) { LinkMode = MbLinkMode.SerialRtu, SerialPortName = dir + "/a" })
                {
                    string log = "";
                    server.Log += m => log += m + "\n";
                    // The server's log is collected so that a failed start shows its reason in the
                    // assertion message.
                    Assert.True(server.Start(0), log);
                    using (var c = new ModbusClient(dir + "/b"))
                    {
                        c.WriteHolding(7, 4321);
                        Assert.Equal(4321, mem.GetWord(PlcMemory.AreaHolding, 7));
                        Assert.Equal(new ushort[] { 4321 }, c.ReadHolding(7, 1));
                    }
                }
            }
            finally { socat.Kill(); }
        }
    }
}
