/*
 * Starts the application, using the first command-line argument to choose between console
 * self-tests and the main window. The Modbus self-test modes start a device server on a
 * system-chosen port, run the tests against it and always stop it. Any self-test failure gives
 * exit code 1. Only the normal path cleans up after updates and runs MainForm.
 */
using System;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    internal static class Program
    {
        /// <summary>
        /// 程序入口。
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            try { Console.OutputEncoding = System.Text.Encoding.UTF8; }
            catch { }

            Application.EnableVisualStyles();
            // Both calls run before mode dispatch because they must come before any window is
            // created.
            Application.SetCompatibleTextRenderingDefault(false);

            string mode = args.Length > 0 ? args[0] : "";
            if (mode == "--selftest")
            {
                RunAndReport("[自检-ST模拟器]", StSelfTest.RunAll());
                return;
            }
            if (mode == "--selftest-mb" || mode == "--selftest-fc17-rtd")
            {
                var srv = new MbDeviceServer { Verbose = false };
                try
                {
                    // Port 0 lets the operating system pick a free port, and the tests read the
                    // actual ports back from srv.Port and srv.RtuTcpPort.
                    srv.Start(0); // 临时端口，测试进程结束即释放
                    // --selftest-mb 与 --selftest-fc17-rtd 执行同一组 Modbus 设备仿真自检
                    RunAndReport("[自检-Modbus-TCP设备仿真]",
                        MbSelfTest.RunAll("127.0.0.1", srv.Port, srv.RtuTcpPort, srv.Memory));
                }
                finally { srv.Stop(); }
                return;
            }
            if (mode == "--selftest-all")
            {
                int rc = RunAndReport("[自检-ST模拟器]", StSelfTest.RunAll());
                var srv = new MbDeviceServer { Verbose = false };
                try
                {
                    srv.Start(0); // 临时端口，测试进程结束即释放
                    rc += RunAndReport("[自检-Modbus-TCP设备仿真]",
                        MbSelfTest.RunAll("127.0.0.1", srv.Port, srv.RtuTcpPort, srv.Memory));
                }
                finally { srv.Stop(); }
                // RunAndReport overwrites ExitCode on each call. After 2 script failures and a
                // clean Modbus run, ExitCode would read 0, and the summed rc of 2 restores it to
                // 1.
                Environment.ExitCode = rc != 0 ? 1 : 0;
                return;
            }

            UpdateService.CleanupOldExecutable();

            Application.Run(new MainForm());
        }

        /// <summary>打印自检报告，返回失败项数。</summary>
        private static int RunAndReport(string tag, SelfTestItem[] items)
        {
            // Prints one line per item, counts the failures and sets the exit code. For 5 items
            // with 1 failure it reports 5 and 1 and leaves ExitCode at 1.
            int fail = 0;
            foreach (SelfTestItem it in items)
            {
                Console.WriteLine((it.Passed ? "  [通过] " : "  [失败] ") + it.Name + " — " + it.Detail);
                if (!it.Passed) fail++;
            }
            Console.WriteLine(tag + " 自检完成：" + items.Length + " 项，失败 " + fail + " 项");
            Environment.ExitCode = fail != 0 ? 1 : 0;
            return fail;
        }
    }
}
