using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Pelnenex
{
    internal static class Program
    {
        /// <summary>Held by the running installed program; the installer waits for it to be free.</summary>
        public const string MutexName = @"Local\Pelnenex";

        /// <summary>Set by MainForm.Restart: the program starts itself again once it has closed.</summary>
        public static bool RestartAfterExit;

        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Contains("--uninstall")) { Installer.Uninstall(); return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Anywhere but its install folder the exe is the installer.
            if (!string.Equals(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\', '/'),
                    Path.GetFullPath(App.InstallDir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                Application.Run(new SetupForm());
                return;
            }
            bool first;
            using (var one = new Mutex(true, MutexName, out first))
            {
                if (!first)
                {
                    // A second start brings the running copy to the front instead of opening another.
                    var me = Process.GetCurrentProcess();
                    foreach (var p in Process.GetProcessesByName(me.ProcessName))
                        if (p.Id != me.Id) Win32.AllowSetForegroundWindow(p.Id);
                    Win32.PostMessage(Win32.HwndBroadcast, App.MsgShow, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
                string panel = Environment.GetEnvironmentVariable("PELNENEX_PANEL");
                Application.Run(new MainForm(string.IsNullOrEmpty(panel) ? "https://pelnenex.example" : panel,
                    args.Contains("--hidden")));
            }
            // After the mutex is released, so the new copy does not take itself for a second start.
            if (RestartAfterExit)
                Process.Start(Application.ExecutablePath, string.Join(" ", args.Select(a => "\"" + a + "\"")));
        }
    }
}
