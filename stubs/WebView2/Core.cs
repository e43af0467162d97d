// Stand-in for Microsoft.Web.WebView2.Core (the Edge WebView2 runtime, Windows only): the members MainForm
// uses, handed on to Debian's Chromium (headless) through PuppeteerSharp. Events come on the UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using PuppeteerSharp;
using static Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
// The values MainForm may see, numbered as in WebView2.
public enum CoreWebView2WebErrorStatus
{
    Unknown, ServerUnreachable = 6, Timeout, ConnectionAborted = 9, ConnectionReset, Disconnected, CannotConnect,
    HostNameNotResolved, OperationCanceled
}

public class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
        string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false,
        List<object> customSchemeRegistrations = null)
    {
        AdditionalBrowserArguments = additionalBrowserArguments;
        Language = language;
    }
    public string AdditionalBrowserArguments { get; set; }
    public string Language { get; set; }
}

public class CoreWebView2ControllerOptions { public string ProfileName { get; set; } }

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled, AreHostObjectsAllowed, IsStatusBarEnabled, IsSwipeNavigationEnabled,
        IsPasswordAutosaveEnabled, AreDefaultContextMenusEnabled, IsZoomControlEnabled;
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; }
    public bool IsUserInitiated { get; internal set; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public bool IsSuccess { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string Source { get; internal set; }
    public string WebMessageAsJson { get; internal set; }
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; }
    public bool IsUserInitiated { get; internal set; }
    public bool Handled { get; set; }
}

public class CoreWebView2Environment
{
    IBrowser browser;
    readonly Dictionary<string, Task<IBrowserContext>> contexts = new Dictionary<string, Task<IBrowserContext>>();
    int views;
    bool closing;
    internal event Action Exited;

    // One Chromium for the environment; it writes DevToolsActivePort into the user data folder.
    public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
        string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
    {
        var a = new List<string> { "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
            "--disable-component-update", "--disable-sync" };
        if (options?.Language != null) a.AddRange(new[] { "--lang=" + options.Language, "--accept-lang=" + options.Language });
        a.AddRange(Split(options?.AdditionalBrowserArguments));
        a.AddRange(Split(Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")));
        var e = new CoreWebView2Environment();
        e.browser = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            ExecutablePath = Path.Combine(browserExecutableFolder ?? "/usr/bin", "chromium"),
            Headless = true, UserDataDir = userDataFolder, Args = a.ToArray(), DefaultViewport = null
        }).ConfigureAwait(false);
        e.browser.Disconnected += (s, x) => { if (!e.closing) e.Exited?.Invoke(); };
        AppDomain.CurrentDomain.ProcessExit += (s, x) => e.Close();
        return e;
    }

    public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new CoreWebView2ControllerOptions();

    // Command-line split: whitespace separates, double quotes keep a part together. The quotes stay, as
    // PuppeteerSharp joins the arguments into one command line.
    static IEnumerable<string> Split(string s) =>
        Regex.Matches(s ?? "", "(?:\"[^\"]*\"|[^\\s\"])+").Cast<Match>().Select(m => m.Value);

    // A browser context per profile; the first one asked for (WhatsApp) gets the persistent one.
    internal Task<IBrowserContext> Context(string profile)
    {
        lock (contexts)
        {
            if (!contexts.TryGetValue(profile, out var t))
                contexts[profile] = t = contexts.Count == 0
                    ? Task.FromResult(browser.DefaultContext) : browser.CreateBrowserContextAsync();
            views++;
            return t;
        }
    }

    // As with WebView2, the browser ends when its last view is closed.
    internal void Release() { if (--views == 0) Close(); }

    void Close()
    {
        if (closing) return;
        closing = true;
        try { Task.Run(() => browser.CloseAsync()).Wait(5000); } catch { }
    }
}

public class CoreWebView2
{
    const string Shim = "(()=>{const w=new EventTarget();w.postMessage=d=>window===top&&window.__wv2post(JSON.stringify(d));" +
        "Object.defineProperty(window,'__wv2recv',{value:d=>w.dispatchEvent(new MessageEvent('message',{data:d}))});" +
        "(window.chrome=window.chrome||{}).webview=w})()";
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly IPage page;
    readonly ICDPSession cdp;
    readonly SynchronizationContext ui;
    readonly CoreWebView2Environment env;
    readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    readonly object gate = new object();
    Task queue = Task.CompletedTask;
    bool user, closed;
    int status, shown;
    internal Action<byte[]> Frame;

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public string Source => page.Url;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

    CoreWebView2(CoreWebView2Environment e, IPage p, SynchronizationContext s)
    {
        env = e; page = p; cdp = p.Client; ui = s;
        p.Request += OnRequest;
        p.RequestFailed += (x, a) => { if (Main(a.Request)) Completed(false, Map(a.Request.FailureText)); };
        // An error page (chrome-error://) follows a failed navigation: already reported.
        p.Load += (x, a) => { if (!page.Url.StartsWith("chrome-error:")) Completed(status < 400, Unknown); };
        p.Error += (x, a) => Failed(CoreWebView2ProcessFailedKind.RenderProcessExited);
        e.Exited += () => Failed(CoreWebView2ProcessFailedKind.BrowserProcessExited);
        // New windows never show here: the request is reported and the popup closed.
        p.Popup += (x, a) => a.PopupPage.CloseAsync();
        cdp.MessageReceived += (x, a) =>
        {
            var d = a.MessageData;
            // Link clicks and form posts in the page count as the user's; Navigate and scripts do not.
            if (a.MessageID == "Page.frameRequestedNavigation" && d.GetProperty("frameId").GetString() == page.MainFrame.Id)
                user = d.GetProperty("reason").GetString() is string why && (why == "anchorClick" || why.StartsWith("formSubmission"));
            else if (a.MessageID == "Network.responseReceived" && d.GetProperty("type").GetString() == "Document" &&
                d.TryGetProperty("frameId", out var f) && f.GetString() == page.MainFrame.Id)
                status = d.GetProperty("response").GetProperty("status").GetInt32();
            else if (a.MessageID == "Page.windowOpen")
            {
                var n = new CoreWebView2NewWindowRequestedEventArgs { Uri = d.GetProperty("url").GetString(),
                    IsUserInitiated = d.GetProperty("userGesture").GetBoolean() };
                Ui(() => NewWindowRequested?.Invoke(this, n));
            }
            else if (a.MessageID == "Page.screencastFrame")
            {
                Send("Page.screencastFrameAck", new { sessionId = d.GetProperty("sessionId").GetInt32() });
                Frame?.Invoke(Convert.FromBase64String(d.GetProperty("data").GetString()));
            }
        };
    }

    internal static async Task<CoreWebView2> Create(CoreWebView2Environment env, string profile, SynchronizationContext ui)
    {
        var ctx = await env.Context(profile).ConfigureAwait(false);
        var w = new CoreWebView2(env, await ctx.NewPageAsync().ConfigureAwait(false), ui);
        await w.page.ExposeFunctionAsync<string, object>("__wv2post", w.OnPost).ConfigureAwait(false);
        await w.page.EvaluateExpressionOnNewDocumentAsync(Shim).ConfigureAwait(false);
        await w.page.SetRequestInterceptionAsync(true).ConfigureAwait(false);
        await w.page.EmulateFocusedPageAsync(true).ConfigureAwait(false);
        return w;
    }

    public void Navigate(string uri) => Send("Page.navigate", new { url = uri });

    public void Reload() => Send("Page.reload", null);

    // The completion value as JSON text, as WebView2 gives it: "null" for undefined or a thrown error.
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var r = (await cdp.SendAsync("Runtime.evaluate", new { expression = javaScript }).ConfigureAwait(false)).Value;
        if (r.TryGetProperty("exceptionDetails", out _)) return "null";
        var o = r.GetProperty("result");
        if (o.TryGetProperty("objectId", out var id))
        {
            var s = (await cdp.SendAsync("Runtime.callFunctionOn", new { objectId = id.GetString(),
                functionDeclaration = "function(){return JSON.stringify(this)}", returnByValue = true }).ConfigureAwait(false))
                .Value.GetProperty("result");
            Send("Runtime.releaseObject", new { objectId = id.GetString() });
            return s.TryGetProperty("value", out var j) ? j.GetString() : "null";
        }
        if (!o.TryGetProperty("value", out var v)) return "null";
        return v.ValueKind == JsonValueKind.String ? JsonSerializer.Serialize(v.GetString(), Json) : v.GetRawText();
    }

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
        (await page.EvaluateExpressionOnNewDocumentAsync(javaScript).ConfigureAwait(false)).Identifier;

    public void PostWebMessageAsJson(string webMessageAsJson) =>
        Send("Runtime.evaluate", new { expression = "window.__wv2recv&&__wv2recv(" + webMessageAsJson + ")" });

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
        hosts[hostName] = Path.GetFullPath(folderPath).TrimEnd('/') + "/";

    // CDP messages that need no answer go out one after another, in call order.
    internal Task Send(string method, object args)
    {
        lock (gate)
            return queue = queue.ContinueWith(t => cdp.SendAsync(method, args, false), TaskScheduler.Default).Unwrap();
    }

    // Page size, and screencast while the control is visible.
    internal void Show(bool visible, int w, int h)
    {
        int g = ++shown;
        if (w > 0 && h > 0)
            Send("Emulation.setDeviceMetricsOverride", new { width = w, height = h, deviceScaleFactor = 1, mobile = false });
        if (!visible)
        {
            Send("Page.stopScreencast", null);
            return;
        }
        // A page that does not change sends no screencast frame: a screenshot paints it first.
        Send("Page.startScreencast", new { format = "jpeg", quality = 85, maxWidth = w, maxHeight = h }).ContinueWith(async t =>
        {
            var r = await cdp.SendAsync("Page.captureScreenshot", new { format = "jpeg", quality = 85 }).ConfigureAwait(false);
            if (g == shown) Frame?.Invoke(Convert.FromBase64String(r.Value.GetProperty("data").GetString()));
        }, TaskScheduler.Default);
    }

    internal void Close()
    {
        closed = true;
        page.CloseAsync();
        env.Release();
    }

    static bool Main(IRequest r) => r.IsNavigationRequest && r.Frame?.ParentFrame == null;

    Task Ui(Action a)
    {
        var t = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        ui.Post(_ =>
        {
            try { if (!closed) a(); }
            finally { t.TrySetResult(true); }
        }, null);
        return t.Task;
    }

    async void OnRequest(object sender, RequestEventArgs e)
    {
        var r = e.Request;
        try
        {
            if (Main(r))
            {
                var a = new CoreWebView2NavigationStartingEventArgs { Uri = r.Url, IsUserInitiated = user };
                user = false;
                status = 0;
                await Ui(() => NavigationStarting?.Invoke(this, a)).ConfigureAwait(false);
                if (a.Cancel)
                {
                    await r.AbortAsync(RequestAbortErrorCode.Aborted).ConfigureAwait(false);
                    return;
                }
            }
            var u = new Uri(r.Url);
            if (u.Scheme == "https" && hosts.TryGetValue(u.Host, out var dir))
            {
                var f = Path.GetFullPath(dir + Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
                await r.RespondAsync(f.StartsWith(dir) && File.Exists(f)
                    ? new ResponseData { Status = HttpStatusCode.OK, ContentType = Mime(f), BodyData = File.ReadAllBytes(f) }
                    : new ResponseData { Status = HttpStatusCode.NotFound }).ConfigureAwait(false);
            }
            else await r.ContinueAsync().ConfigureAwait(false);
        }
        catch { }
    }

    object OnPost(string json)
    {
        var a = new CoreWebView2WebMessageReceivedEventArgs { Source = page.Url, WebMessageAsJson = json };
        Ui(() => WebMessageReceived?.Invoke(this, a));
        return null;
    }

    void Completed(bool ok, CoreWebView2WebErrorStatus s)
    {
        var a = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok, WebErrorStatus = s };
        Ui(() => NavigationCompleted?.Invoke(this, a));
    }

    void Failed(CoreWebView2ProcessFailedKind k)
    {
        var a = new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = k };
        Ui(() => ProcessFailed?.Invoke(this, a));
    }

    static string Mime(string f)
    {
        var m = MimeMapping.GetMimeMapping(f);
        return m.StartsWith("text/") || m.EndsWith("javascript") ? m + "; charset=utf-8" : m;
    }

    static CoreWebView2WebErrorStatus Map(string text)
    {
        switch ((text ?? "").Replace("net::ERR_", ""))
        {
            case "NAME_NOT_RESOLVED": return HostNameNotResolved;
            case "CONNECTION_REFUSED": case "CONNECTION_FAILED": return CannotConnect;
            case "ADDRESS_UNREACHABLE": return ServerUnreachable;
            case "CONNECTION_ABORTED": case "CONNECTION_CLOSED": return ConnectionAborted;
            case "CONNECTION_RESET": return ConnectionReset;
            case "TIMED_OUT": case "CONNECTION_TIMED_OUT": return CoreWebView2WebErrorStatus.Timeout;
            case "INTERNET_DISCONNECTED": return Disconnected;
            case "ABORTED": return OperationCanceled;
        }
        return Unknown;
    }
}
