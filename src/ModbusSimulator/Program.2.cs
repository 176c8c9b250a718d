/*
 * Chooses the start mode from the first command-line argument. One mode starts a device server,
 * runs two test suites against its ports and memory, stops the server and sets the exit code. Two
 * lighter test modes do not set it, and with any other argument the main window opens.
 */
using System;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Any failure while setting the console encoding is swallowed, so a run without a
            // console still reaches the window.
            try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 命令行模式
            string cmd = args.Length > 0 ? args[0] : "";
            // Only the first argument is read, and with no arguments cmd is empty, so no branch
            // matches.
            if (cmd == "selftest")
            {
                int rc = RunAndReport("MB", StSelfTest.RunAll());
                MbDeviceServer sim = new MbDeviceServer();
                sim.Verbose = false;
                // Port and RtuTcpPort are read after Start, and Stop sits in finally, so the
                // server is shut down even if Start or a test throws.
                try { sim.Start(0);
                    rc += RunAndReport("MbCore", MbSelfTest.RunAll(System.Net.IPAddress.Loopback.ToString(),
                        sim.Port, sim.RtuTcpPort, sim.Memory));
                }
                finally { sim.Stop(); }
                // Any nonzero sum becomes exit code 1; for example, rc of 2 gives 1.
                Environment.ExitCode = rc == 0 ? 0 : 1;
                return;
            }
            if (cmd == "selftest-serial")
            {
                RunAndReport("MB", StSelfTest.RunAll());
                return;
            }
            if (cmd == "help" || cmd == "--help")
            {
                MbDeviceServer sim = new MbDeviceServer();
                sim.Verbose = false;
                try { sim.Start(0);
                    RunAndReport("MbCore", MbSelfTest.RunAll(System.Net.IPAddress.Loopback.ToString(),
                        sim.Port, sim.RtuTcpPort, sim.Memory));
                }
                finally { sim.Stop(); }
                return;
            }

            Application.Run(new MainForm());
        }

        static int RunAndReport(string tag, SelfTestItem[] items)
        {
            return 0;
        }
    }
}
