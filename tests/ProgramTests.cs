using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PuppeteerSharp;
using Xunit;

namespace Pelnenex.Tests
{
    /// <summary>The installed program started by stubs/start, with both server stand-ins, driven
    /// through the Chromium of its WebView2 stand-in (DevToolsActivePort in its profile folder).</summary>
    public sealed class Running : IDisposable
    {
        public readonly int Server = Stubs.FreePort(), Wa = Stubs.FreePort(), WaControl = Stubs.FreePort();
        public readonly string Data;
        public readonly IBrowser Browser;
        public string FirstTitle;
        /// <summary>
        /// A fresh home for each fixture, holding the install and data folders; pkill later matches
        /// on this path.
        /// </summary>
        readonly string home = Path.Combine(Env.Home, Guid.NewGuid().ToString("N"));
        readonly Process server, whatsapp, program;

        public Running()
        {
            // Creates Env.Home, under which home lies.
            Env.Init();
            server = Stubs.Node("server", Server, Stubs.Token, "Loja Teste");
            whatsapp = Stubs.Node("whatsapp", Wa, WaControl);
            // Installed by hand: the program is the program only in its install folder.
            string dir = Path.Combine(home, ".local", "share", "Programs", "Pelnenex");
            Data = Path.Combine(home, ".local", "share", "Pelnenex");
            Installer.Copy(Path.Combine(Stubs.Root, "bin", "Debug", "net48"), dir);
            var start = new ProcessStartInfo(Path.Combine(Stubs.Root, "stubs", "start"), "\"" + Path.Combine(dir, "Pelnenex.exe") + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            // Env.Init set XDG_DATA_HOME for this process; removing it lets the program place its
            // data under HOME, where Data points.
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            start.EnvironmentVariables["PELNENEX_PORT"] = Server.ToString();
            start.EnvironmentVariables["WHATSAPP_PORT"] = Wa.ToString();
            start.EnvironmentVariables["WHATSAPP_CONTROL_PORT"] = WaControl.ToString();
            program = Process.Start(start);
            string port = Path.Combine(Data, "WebView", "DevToolsActivePort");
            // Chromium writes the port on the first line and the browser's WebSocket path on the
            // second; the file may be read before both are written.
            Ui.Until(() => File.Exists(port) && File.ReadAllLines(port).Length == 2);
            var lines = File.ReadAllLines(port);
            Browser = Puppeteer.ConnectAsync(new ConnectOptions { BrowserWSEndpoint = "ws://127.0.0.1:" + lines[0] + lines[1] }).Result;
            var inicio = Page("https://pelnenex.example/inicio.html");
            // Keeps the first title that is not the loading text, for the first test to check.
            Ui.Until(() => (FirstTitle = ProgramTests.Eval(inicio, "document.querySelector('#title').textContent")) != "Abrindo…");
        }


        public IPage Page(string url)
        {
            IPage page = null;
            // Polls the browser's pages until one URL starts with the prefix, for up to 60
            // seconds.
            Ui.Until(() => (page = Browser.PagesAsync().Result.FirstOrDefault(p => p.Url.StartsWith(url))) != null);
            return page;
        }

        /// <summary>
        /// Empty when nothing is saved yet, so Contains checks keep failing until the file is
        /// written.
        /// </summary>
        public string Settings { get { var f = Path.Combine(Data, "settings.txt"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }

        public void Dispose()
        {
            Browser.Disconnect();
            program.Kill();
            // pkill -f ends every process whose command line contains this home path, such as the
            // browser whose profile lies under it.
            Process.Start("pkill", "-f " + home).WaitForExit();
            server.Kill();
            whatsapp.Kill();
        }
    }

    public class ProgramTests : IClassFixture<Running>
    {
        const string Inicio = "https://pelnenex.example/inicio.html";
        readonly Running run;

        public ProgramTests(Running run) { this.run = run; }

        /// <summary>
        /// Blocks on the result; the expression must evaluate to a string.
        /// </summary>
        internal static string Eval(IPage page, string js) { return page.EvaluateExpressionAsync<string>(js).Result; }

        static string Text(IPage page, string id) { return Eval(page, "document.querySelector('" + id + "').textContent"); }

        [Fact]
        public void StartsAndAsksToConnectTheShop()
        {
            Assert.Equal("Conecte a sua loja", run.FirstTitle);
            Assert.DoesNotContain("WebView2:", File.ReadAllText(Path.Combine(run.Data, "pelnenex.log")));
        }

        [Fact]
        public void CodeFromInicioPairsOnlyWhenValid()
        {
            var home = run.Page(Inicio);
            // Past the page's own check: the program refuses a malformed code and saves nothing.
            Eval(home, "chrome.webview.postMessage({t:'code', json:'not a code'}), ''");
            Ui.Until(() => Text(home, "#codeMsg").Contains("não foi aceito"));
            Assert.DoesNotContain("token=pnx", run.Settings);
            home.TypeAsync("#code", Stubs.Token).Wait();
            home.ClickAsync("#connect").Wait();
            Ui.Until(() => run.Settings.Contains("token=" + Stubs.Token));
            Ui.Until(() => Text(home, "#store") == "Loja Teste");
        }

        [Fact]
        public void OptionFromInicioReachesSettings()
        {
            var home = run.Page(Inicio);
            // The expected value is the opposite of the current one; a missing keepAwake line
            // counts as on.
            bool awake = !run.Settings.Contains("keepAwake=0");
            home.ClickAsync("#awake").Wait();
            Ui.Until(() => run.Settings.Contains("keepAwake=" + (awake ? "0" : "1")));
        }
    }

    public class WhatsAppTests : IClassFixture<Running>
    {
        readonly Running run;

        public WhatsAppTests(Running run) { this.run = run; }

        [Fact]
        public void CommandIsCarriedOutInWhatsAppAndIncomingMessagesReachTheServer()
        {
            var home = run.Page("https://pelnenex.example/inicio.html");
            // Sends the token straight as the code, without the page's form.
            home.EvaluateExpressionAsync("chrome.webview.postMessage({t:'code', json:'" + Stubs.Token + "'})").Wait();
            string wa = "http://127.0.0.1:" + run.WaControl, server = "http://127.0.0.1:" + run.Server;
            Stubs.Call(wa + "/link", new { number = "+5511987654321" });
            Ui.Until(() => Stubs.Received(run.Server).Contains("\"waState\":\"connected\""));
            var id = (string)Stubs.Call(server + "/control/commands", new { type = "send", to = "5511912345678", text = "Temos pão sim" })["id"];
            Ui.Until(() => Stubs.Received(run.Server).Contains("\"id\":\"" + id + "\",\"ok\":true"));
            Assert.Contains("Temos pão sim", new System.Net.WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(wa + "/sent"));
            Stubs.Call(wa + "/incoming", new { from = "5511912345678", name = "Ana", text = "Tem pão?" });
            Ui.Until(() => Stubs.Received(run.Server).Contains("Tem pão?"));
        }
    }
}
