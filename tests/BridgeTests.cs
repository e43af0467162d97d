using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Script.Serialization;
using Xunit;

namespace Pelnenex.Tests
{
    /// <summary>Bridge against the server stand-in, its page answering through OnPage as the WhatsApp page does.</summary>
    public class BridgeTests : IDisposable
    {
        /// <summary>
        /// Env.Init runs before any test, so the Bridge's per-user files land in the scratch home.
        /// </summary>
        static BridgeTests() { Env.Init(); }

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own port and list.
        /// </summary>
        readonly int port = Stubs.FreePort();
        /// <summary>
        /// Written by PostToPage and read by the test thread, so every access locks the list
        /// itself.
        /// </summary>
        readonly List<string> toPage = new List<string>();
        Process server;
        Bridge bridge;

        /// <summary>
        /// The server always expects Stubs.Token, so any other token makes the Bridge fail to
        /// authenticate. eventsLimit is the server's size limit; 3000 forces a rejection.
        /// </summary>
        Bridge Start(string token, int eventsLimit = 5000000)
        {
            server = Stubs.Node("server", port, Stubs.Token, "Loja Teste", eventsLimit);
            Ui.Run(() =>
            {
                bridge = new Bridge("http://127.0.0.1:" + port + "/", token);
                bridge.PostToPage = json => { lock (toPage) toPage.Add(json); };
                // Reports the page as connected before Run, as the WhatsApp page would.
                bridge.OnPage("state", "{\"waState\":\"connected\",\"number\":\"+55 11 98765-4321\"}");
                bridge.Run();
            });
            // Ui.Run waits for the delegate to finish, so bridge is already set here.
            return bridge;
        }

        public void Dispose()
        {
            if (bridge != null) Ui.Run(bridge.Dispose);
            if (server != null && !server.HasExited) server.Kill();
        }

        [Fact]
        public void QueuedCommandReachesPageAndItsResultTheServer()
        {
            Start(Stubs.Token);
            // Queues a command on the server, which returns its id; the next line waits until the
            // Bridge has posted that id to the page.
            var id = (string)Stubs.Call("http://127.0.0.1:" + port + "/control/commands", new { type = "send", to = "5511", text = "oi" })["id"];
            Ui.Until(() => { lock (toPage) return toPage.Exists(j => j.Contains(id)); });
            // The posted JSON carries the command's fields under "cmd".
            var cmd = (Dictionary<string, object>)((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(toPage.Find(j => j.Contains(id))))["cmd"];
            Assert.Equal("oi", cmd["text"]);
            // The page answers with the result, whose data "msg-1" must then show up at the
            // server.
            Ui.Run(() => bridge.OnPage("result", "{\"id\":\"" + id + "\",\"ok\":true,\"data\":\"msg-1\"}"));
            Ui.Until(() => Stubs.Received(port).Contains("msg-1"));
            Assert.Equal("Loja Teste", bridge.StoreName);
            Assert.True(bridge.Attending);
        }

        [Fact]
        public void TooLargeEventsAreSentAgainWithoutPhotos()
        {
            Start(Stubs.Token, 3000);
            Ui.Until(() => bridge.Online);
            // The 4000-character base64 pushes the batch past the 3000-byte limit.
            Ui.Run(() => bridge.OnPage("events", "[{\"type\":\"message\",\"id\":\"m1\",\"image\":{\"mime\":\"image/jpeg\",\"base64\":\"" + new string('A', 4000) + "\"}}]"));
            Ui.Until(() => Stubs.Received(port).Contains("m1"));
            // The batch sent again keeps the image's mime type but not its base64.
            Assert.Contains("{\"mime\":\"image/jpeg\"}", Stubs.Received(port));
        }

        [Fact]
        public void UnknownTokenAsksToPairAgain()
        {
            Start("pnx_other_0123456789abcdef");
            // 401 comes from the server rejecting a token it does not know.
            Ui.Until(() => bridge.LastStatus == 401);
            Assert.False(bridge.Online);
            Assert.False(bridge.Attending);
        }

        [Fact]
        public void QueueOutlivesOutageButNotAStoreChange()
        {
            Start(Stubs.Token);
            Ui.Until(() => bridge.Online);
            server.Kill();
            // Waiting for exit ensures that the next events cannot be delivered.
            server.WaitForExit();
            // Queued for the old store, then dropped by the change of store.
            Ui.Run(() => bridge.OnPage("events", "[{\"type\":\"message\",\"id\":\"old-store\"}]"));
            // Reads the private queue "waiting" by reflection on the UI thread until it holds the
            // one event.
            Ui.Until(() => Ui.Read(() => Ui.Field<System.Collections.IList>(bridge, "waiting").Count) == 1);
            // Switching to another token and back counts as a store change, which drops the queue
            // even though the final token is the same.
            Ui.Run(() => { bridge.SetToken("pnx_other_0123456789abcdef"); bridge.SetToken(Stubs.Token); });
            Ui.Run(() => bridge.OnPage("events", "[{\"type\":\"message\",\"id\":\"while-down\"}]"));
            System.Threading.Thread.Sleep(1000);
            server = Stubs.Node("server", port, Stubs.Token, "Loja Teste", 5000000);
            Ui.Until(() => Stubs.Received(port).Contains("while-down"));
            Assert.DoesNotContain("old-store", Stubs.Received(port));
        }
    }
}
