using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Pelnenex
{
    internal static class App
    {
        public const string Version = BuildInfo.Version;

        // Settings, log and the WebView profile stay here, also after an uninstall.
        public static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelnenex");
        // Installed per user, so no administrator password is needed.
        public static readonly string InstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Pelnenex");

        /// <summary>Broadcast ids shared with the other copies of the program; 0 if registration failed.</summary>
        public static readonly int MsgShow = Register("Pelnenex.Show");
        public static readonly int MsgQuit = Register("Pelnenex.Quit");

        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private static int Register(string name)
        {
            try { return Win32.RegisterWindowMessage(name); }
            catch (Exception) { return 0; }
        }

        public static void OpenExternal(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) { Log.Write("abrir " + url + ": " + e.GetType().Name); }
        }

        /// <summary>The HKCU Run value that starts the installed program hidden in the tray at logon.</summary>
        public static bool Autostart
        {
            get
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue("Pelnenex") != null;
            }
            set
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (value) k.SetValue("Pelnenex", "\"" + Path.Combine(InstallDir, "Pelnenex.exe") + "\" --hidden");
                    else k.DeleteValue("Pelnenex", false);
                }
            }
        }
    }
}
