using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace Pelnenex.Tests
{
    /// <summary>Starts the Node stand-ins of stubs/ on free loopback ports and talks to their control APIs.</summary>
    internal static class Stubs
    {
        public const string Token = "pnx_test_0123456789abcdef";
        /// <summary>
        /// For an assembly in X/tests/bin/Debug/net48 this gives X: net48, Debug, bin and tests are
        /// climbed in turn.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Stubs).Assembly.Location), "..", "..", "..", ".."));

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>Runs stubs/NAME.js with the arguments and waits until it listens on the first port.</summary>
        public static Process Node(string name, params object[] args)
        {
            // Each argument is wrapped in double quotes. Run from Root, so the script path
            // "stubs/NAME.js" resolves.
            var p = Process.Start(new ProcessStartInfo("node", "stubs/" + name + ".js \"" + string.Join("\" \"", args) + "\"")
            {
                WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true
            });
            // Polls a TCP connect to the first argument as port, for up to 20 seconds.
            Ui.Until(() => { try { new TcpClient("127.0.0.1", Convert.ToInt32(args[0])).Close(); return true; } catch (SocketException) { return false; } }, 20000);
            return p;
        }

        public static Dictionary<string, object> Call(string url, object body = null)
        {
            using (var c = new WebClient { Encoding = Encoding.UTF8 })
            {
                c.Headers[HttpRequestHeader.ContentType] = "application/json";
                // With no body this is a GET; with one, a POST of the body as JSON. The reply must
                // be a JSON object.
                string text = body == null ? c.DownloadString(url) : c.UploadString(url, new JavaScriptSerializer().Serialize(body));
                return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
            }
        }

        /// <summary>
        /// The whole received log, as text for Contains checks.
        /// </summary>
        public static string Received(int port)
        {
            using (var c = new WebClient { Encoding = Encoding.UTF8 })
                return c.DownloadString("http://127.0.0.1:" + port + "/control/received");
        }
    }
}
