using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator.Tests
{
    /// <summary>Shared helpers: private members of the window's parts, free ports, the program's domain.</summary>
    internal static class TestReach
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        public static T F<T>(object o, string name) { return (T)o.GetType().GetField(name, Any).GetValue(o); }
        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);
        }
        /// <summary>Brings the window's tab page held in the named field to the front, as a click on its tab does.</summary>
        public static void SelectPage(MainForm form, string page)
        {
            form.SelectTab(F<TabControl>(form, "_tabs").TabPages.IndexOf(F<TabPage>(form, page)));
        }
        /// <summary>Acts on the window of this type once a modal call has opened it.</summary>
        public static void OnDialog(string typeName, Action<Form> act)
        {
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName);
                if (dialog == null) return;
                timer.Stop();
                act(dialog);
            };
            timer.Start();
        }
        /// <summary>Types the path into the file dialog that a call opens next and confirms it.</summary>
        public static void OnFileDialog(string path)
        {
            OnDialog("DialogForm", dialog =>
            {
                var owner = F<CommonDialog>(dialog, "owner");
                Func<string, object> part = name => typeof(FileDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
                ((ComboBox)part("fileNameComboBox")).Text = path;
                ((Button)part("openSaveButton")).PerformClick();
            });
        }
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>
        /// MainForm builds its runtime only when the program is the entry assembly, so window tests
        /// run in a domain that first ran the program's quick --selftest mode.
        /// </summary>
        public static void InProgramDomain(CrossAppDomainDelegate body)
        {
            AppDomain d = AppDomain.CreateDomain("program", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                d.ExecuteAssembly(typeof(MainForm).Assembly.Location, new[] { "--selftest" });
                var runner = (Runner)d.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
                string error = runner.Run(body);
                if (error != null) throw new Xunit.Sdk.XunitException(error);
            }
            finally { AppDomain.Unload(d); }
        }

        /// <summary>Runs the body inside the program's domain and hands back any failure as text.</summary>
        private sealed class Runner : MarshalByRefObject
        {
            public string Run(CrossAppDomainDelegate body)
            {
                try { body(); return null; }
                catch (Exception ex) { return ex.ToString(); }
            }
        }
    }
}
