/*
 * Shows SetupForm on the UI pump, clicks its private "go" button and waits for the button text
 * that ends the run. The first test checks what the install left (files, autostart, desktop
 * shortcut, uninstall registry key), then runs the program's entry point with --uninstall and
 * checks that all of it is gone. The second test blocks the install folder with a file so the copy
 * fails.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Pelnenex.Tests
{
    public class InstallerTests
    {
        static InstallerTests() { Env.Init(); }

        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Pelnenex";
        static readonly string Shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Pelnenex.url");

        /// <summary>
        /// until is the button text to wait for: "Abrir agora" after success, "Tentar de novo"
        /// after failure. On timeout the message shows the button and note texts.
        /// </summary>
        static SetupForm ClickInstall(string until)
        {
            var form = Ui.Show(() => new SetupForm());
            var go = Ui.Field<FlatButton>(form, "go");
            // The controls belong to the pump thread, so clicks and reads go through Ui.Run and
            // Ui.Read.
            Ui.Run(go.PerformClick);
            Ui.Until(() => Ui.Read(() => go.Text) == until, 60000, () => Ui.Read(() => go.Text + " / " + Ui.Field<Label>(form, "note").Text));
            return form;
        }

        [Fact]
        public void InstallsThenUninstallRemovesIt()
        {
            var form = ClickInstall("Abrir agora");
            Ui.Run(form.Close);
            Assert.True(File.Exists(Path.Combine(App.InstallDir, "Pelnenex.exe")));
            Assert.True(File.Exists(Path.Combine(App.InstallDir, "web", "inicio.html")));
            Assert.True(App.Autostart);
            Assert.Contains(App.InstallDir, File.ReadAllText(Shortcut));
            // The uninstall entry must start the installed exe, quoted, with --uninstall.
            using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                Assert.EndsWith("Pelnenex.exe\" --uninstall", (string)k.GetValue("UninstallString"));

            // Calls Main in this process, as if the program were started with --uninstall.
            typeof(App).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--uninstall" } });
            Assert.False(Directory.Exists(App.InstallDir));
            Assert.False(App.Autostart);
            Assert.False(File.Exists(Shortcut));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        }

        [Fact]
        public void FailedInstallShowsWhyAndOffersRetry()
        {
            // A file where the install folder goes makes the copy fail.
            Directory.CreateDirectory(Path.GetDirectoryName(App.InstallDir));
            // An empty file at the folder's path; the finally deletes it so later tests can
            // install.
            File.WriteAllText(App.InstallDir, "");
            try
            {
                var form = ClickInstall("Tentar de novo");
                var note = Ui.Field<Label>(form, "note");
                var auto = Ui.Field<CheckBox>(form, "auto");
                Ui.Until(() => Ui.Read(() => note.Text).StartsWith("Não foi possível gravar os arquivos:"), 10000, () => Ui.Read(() => note.Text));
                // After the failure the autostart box can be changed again for the retry.
                Assert.True(Ui.Read(() => auto.Enabled));
                Ui.Run(form.Close);
            }
            finally { File.Delete(App.InstallDir); }
        }
    }
}
