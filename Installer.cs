using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace Pelnenex
{
    internal sealed class Options
    {
        public bool Autostart, Desktop;
    }

    /// <summary>Installs the program for the current user only, and removes it again.</summary>
    internal static class Installer
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Pelnenex";

        private static string Exe { get { return Path.Combine(App.InstallDir, "Pelnenex.exe"); } }

        private static string Shortcut
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Pelnenex.url"); }
        }

        /// <summary>Runs on a worker thread; errors are thrown to SetupForm, which shows them.</summary>
        public static void Install(Options o, Action<string> progress)
        {
            // This is also the update path: the new download installs over a running copy.
            progress("Fechando o Pelnenex aberto");
            QuitRunning();
            progress("Copiando os arquivos");
            Copy(Path.GetDirectoryName(typeof(Installer).Assembly.Location), App.InstallDir);
            progress("Configurando o início com o Windows");
            App.Autostart = o.Autostart;
            if (o.Desktop)
            {
                progress("Criando o atalho");
                Directory.CreateDirectory(Path.GetDirectoryName(Shortcut));
                File.WriteAllText(Shortcut, "[InternetShortcut]\r\nURL=" + new Uri(Exe).AbsoluteUri +
                    "\r\nIconFile=" + Exe + "\r\nIconIndex=0\r\n");
            }
            progress("Registrando em Aplicativos");
            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "Pelnenex");
                k.SetValue("DisplayVersion", App.Version);
                k.SetValue("DisplayIcon", Exe);
                k.SetValue("InstallLocation", App.InstallDir);
                k.SetValue("NoModify", 1);
                k.SetValue("NoRepair", 1);
                k.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
            }
        }

        /// <summary>Program --uninstall: undoes Install. Settings and log in App.DataDir stay.</summary>
        public static void Uninstall()
        {
            QuitRunning();
            App.Autostart = false;
            if (File.Exists(Shortcut)) File.Delete(Shortcut);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            try { Directory.Delete(App.InstallDir, true); }
            catch (Exception)
            {
                // The running exe cannot delete itself on Windows: a hidden cmd removes the folder
                // once this process has exited.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 localhost > nul & rmdir /s /q \"" + App.InstallDir + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                });
            }
        }

        /// <summary>Asks a running installed copy to quit and waits, bounded, until it has.</summary>
        private static void QuitRunning()
        {
            Win32.PostMessage(Win32.HwndBroadcast, App.MsgQuit, IntPtr.Zero, IntPtr.Zero);
            using (var m = new Mutex(false, Program.MutexName))
            {
                try { if (m.WaitOne(15000)) m.ReleaseMutex(); }
                catch (AbandonedMutexException) { m.ReleaseMutex(); }
            }
        }

        internal static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(from))
                Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }
    }
}
