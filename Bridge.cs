/*
 * Relays work between the WhatsApp Web page and a server API. Run long-polls the server for
 * commands and posts each one to the page through PostToPage, then waits for the page's matching
 * "result" message in OnPage and sends that reply back through Send. Page "state" messages update
 * the WhatsApp status and trigger a hello call that refreshes the store info, while page "events"
 * are forwarded unchanged. Every server call goes through Api, which keeps the Online/LastError
 * status the window shows and marks a call as Dropped if the token changed while it ran. Failed
 * deliveries are queued in waiting and retried by Flush; Dispose cancels stop, which ends Run,
 * Flush and every pause.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Pelnenex {

/// Ponte entre o WhatsApp Web (página) e o servidor do Pelnenex.
///
/// Pergunta comandos ao servidor, repassa-os à página e devolve resultados
/// e eventos, mantendo a sessão da loja ligada.
sealed class Bridge : IDisposable {
    // Tempo máximo de espera pela resposta da página a um comando.
    const int CommandTimeoutMs = 120000;

    readonly string apiBase;
    /// <summary>
    /// One client shared by Api and Avatar, so per-call time limits come from linked cancellation
    /// tokens.
    /// </summary>
    readonly HttpClient http;
    /// <summary>
    /// Cancelled only by Dispose; it is linked into every request and pause, so one Cancel winds
    /// down all loops.
    /// </summary>
    readonly CancellationTokenSource stop = new CancellationTokenSource();
    /// <summary>
    /// Maps a command id to its waiter. OnPage "result" or PageGone completes it, and Execute
    /// removes it when it times out.
    /// </summary>
    readonly Dictionary<string, TaskCompletionSource<string>> pending =
        new Dictionary<string, TaskCompletionSource<string>>();
    /// <summary>
    /// Deliveries that failed and are worth retrying, as (path, json) pairs, capped at 500 with the
    /// oldest dropped first.
    /// </summary>
    readonly List<KeyValuePair<string, string>> waiting =
        new List<KeyValuePair<string, string>>();
    /// <summary>
    /// True while a Flush loop runs, so Deliver does not start another one.
    /// </summary>
    bool flushing;
    // Both are locked (waiting also guards flushing): without a window thread, the continuations
    // of deliveries and commands resume on pool threads at the same time.

    string token;                // null = este computador não é conectado

    /// <summary>
    /// Set by the host; receives JSON strings meant for the page. AskState does nothing while it is
    /// null, and Execute answers with an error.
    /// </summary>
    public Action<string> PostToPage;
    /// Dispara em qualquer mudança que a janela precisa mostrar. É chamado
    /// de threads de fundo; quem liga isto encaminha para a thread da janela.
    public event Action Changed;

    // --- estado para a janela -----------------------------------------
    public bool Online { get; private set; }
    public DateTime? LastOk { get; private set; }
    /// <summary>
    /// LastStatus 0 means there was no HTTP response, or that SetToken reset it.
    /// </summary>
    public string LastError { get; private set; }
    public int LastStatus { get; private set; }

    public string WaState { get; private set; }   // qr, connected, loading
    public string Number { get; private set; }    // já normalizado: dígitos
    /// <summary>
    /// Null until the server reports it; Attending counts null as attending.
    /// </summary>
    public bool? Active { get; private set; }     // a loja ligada está atendendo?
    public string StoreName { get; private set; }
    public string ServerMessage { get; private set; }
    public bool PageReady { get; private set; }

    public bool Paired { get { return token != null; } }

    /// Umas perguntas de SIM/NÃO que o painel mais aperta.
    public bool Attending {
        // Active != false lets an unknown state count as attending, so only an explicit false from
        // the server turns it off.
        get { return Paired && Online && Active != false && WaState == "connected" && PageReady; }
    }

    public Bridge(string apiBase, string token) {
        this.apiBase = apiBase.TrimEnd('/');
        this.token = token;
        // permite várias conexões simultâneas ao mesmo host
        ServicePointManager.DefaultConnectionLimit = Math.Max(
            ServicePointManager.DefaultConnectionLimit, 64);
        // With redirects off, a 3xx reaches Api as a non-success status and is reported as a
        // failure with that code.
        http = new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = false,   // redirecionamentos não são seguidos
            UseCookies = false
        }) {
            Timeout = Timeout.InfiniteTimeSpan // cada chamada tem o seu próprio tempo
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PelnenexDesktop/" + App.Version);
    }

    /// <summary>
    /// Clears everything learned from the previous store. Api calls still running compare their
    /// captured token and come back Dropped. If the page is ready, AskState prompts a "state"
    /// reply, and OnPage answers that with a hello for the new token.
    /// </summary>
    public void SetToken(string t) {
        token = t;
        Online = false;
        LastError = null;
        LastStatus = 0;
        Active = null;
        StoreName = null;
        ServerMessage = null;
        lock (waiting) waiting.Clear();       // a fila é da loja anterior
        Raise();
        if (t != null && PageReady) AskState();
    }

    void Raise() {
        // Copies the delegate to a local so an unsubscribe between the check and the call cannot
        // make it null.
        var c = Changed;
        if (c != null) c();
    }

    static JavaScriptSerializer Json() {
        // A fresh serializer each time; the 64 MB limit lets event batches that carry base64
        // photos parse.
        return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 64 };
    }

    // --- API do servidor ----------------------------------------------
    sealed class ApiResult {
        /// <summary>
        /// Ok is true only for a 2xx whose body is a JSON object; Status 0 means no response
        /// arrived.
        /// </summary>
        public bool Ok;
        public int Status;
        public string Error;
        public Dictionary<string, object> Body;
        public bool Dropped;     // a loja mudou no meio da chamada
    }

    static object Get(Dictionary<string, object> d, string k) {
        object v;
        return d.TryGetValue(k, out v) ? v : null;
    }

    /// <summary>
    /// Captures the token first, so a response that returns after SetToken is ignored and does not
    /// change any status. An unpaired call returns Dropped at once without touching the network.
    /// Example: a 404 with {"error":{"message":"x"}} calls Fail("x", 404, false), so Online stays
    /// as it was.
    /// </summary>
    async Task<ApiResult> Api(HttpMethod method, string path, string json, int timeoutMs) {
        var token = this.token;
        if (token == null) return new ApiResult { Dropped = true, Error = "Este computador ainda não está conectado a uma loja" };
        try {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
            using (var req = new HttpRequestMessage(method, apiBase + "/api/v1" + path)) {
                // A timeout surfaces as OperationCanceledException in the catch below, where it
                // counts as no connection unless stop fired or the token changed.
                cts.CancelAfter(timeoutMs);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (json != null)
                    req.Content = new StringContent(json, new UTF8Encoding(false), "application/json");
                using (var res = await http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token)) {
                    var text = await res.Content.ReadAsStringAsync();
                    Dictionary<string, object> body = null;
                    // Bad JSON, or a value that is not an object (such as an array), leaves body
                    // null.
                    try { body = Json().DeserializeObject(text) as Dictionary<string, object>; }
                    catch { /* resposta inválida */ }

                    // a loja foi trocada (ou o computador desconectado): não usa nem registra
                    if (token != this.token)
                        return new ApiResult { Dropped = true, Error = "loja trocada" };

                    if (!res.IsSuccessStatusCode || body == null) {
                        string msg = null;
                        var err = body == null ? null : Get(body, "error") as Dictionary<string, object>;
                        if (err != null) msg = Get(err, "message") as string;
                        // A 2xx with an unusable body is reported as 502. Only 401 and 5xx mark
                        // the app offline; other 4xx errors do not.
                        int status = res.IsSuccessStatusCode ? (int)HttpStatusCode.BadGateway : (int)res.StatusCode;
                        Fail(msg ?? ("O servidor respondeu " + (int)res.StatusCode),
                             status, status == 401 || status >= 500);
                        return new ApiResult { Status = status, Error = LastError };
                    }

                    Online = true; LastOk = DateTime.Now; LastError = null; LastStatus = (int)res.StatusCode;
                    Raise();
                    return new ApiResult { Ok = true, Status = (int)res.StatusCode, Body = body };
                }
            }
        } catch (Exception x) {
            // Shutdown or a store change returns Dropped, so callers neither retry nor log.
            if (stop.IsCancellationRequested || token != this.token)
                return new ApiResult { Dropped = true, Error = "encerrado" };
            Fail("Sem conexão com o servidor do Pelnenex", 0, true);
            // Cancellations and HTTP errors are already summed up by the Fail message; only other
            // exception types are logged, by type name.
            if (!(x is OperationCanceledException) && !(x is HttpRequestException))
                Log.Write("ponte: " + x.GetType().Name);
            return new ApiResult { Error = LastError };
        }
    }

    void Fail(string msg, int status, bool offline) {
        // Logs only when the message differs from the last one, so a loop that keeps failing
        // writes one line.
        if (LastError != msg) Log.Write("servidor: " + (status == 0 ? "" : status + " ") + msg);
        LastError = msg; LastStatus = status;
        if (offline) Online = false;
        Raise();
    }

    // --- WhatsApp Web ---------------------------------------------------
    public void PageGone() {
        // Completes every waiting command with an error reply, so Execute returns it and Run still
        // posts a result for that id. It iterates over a copy and then clears the map.
        PageReady = false;
        WaState = null;
        lock (pending) {
            foreach (var kv in new List<KeyValuePair<string, TaskCompletionSource<string>>>(pending))
                kv.Value.TrySetResult(Err(kv.Key, "o WhatsApp Web recarregou"));
            pending.Clear();
        }
        Raise();
    }

    public void AskState() {
        // The page is expected to answer with a "state" message, which OnPage handles.
        if (PostToPage != null) PostToPage("{\"type\":\"state?\"}");
    }

    /// <summary>
    /// Message types other than state, events and result are ignored, as is a null payload.
    /// </summary>
    public void OnPage(string type, string json) {
        if (json == null) return;
        if (type == "state") {
            Dictionary<string, object> d;
            try { d = Json().DeserializeObject(json) as Dictionary<string, object>; }
            catch { return; }
            if (d == null) return;
            string w = Get(d, "waState") as string;
            string n = Get(d, "number") as string;
            // Normalised to three values; any other or missing state becomes "loading".
            w = w == "connected" ? "connected" : w == "qr" ? "qr" : "loading";
            if (w != WaState) Log.Write("WhatsApp Web: " + w);
            PageReady = true;
            WaState = w;
            // Keeps digits only: "+55 (11) 9999-0000" becomes "551199990000".
            Number = n == null ? null : Regex.Replace(n, @"\D", "");
            Raise();
            // Every state message while paired sends a hello, which is not awaited.
            if (Paired) Hello();
        } else if (type == "events") {
            // The payload is inserted raw, so it must already be valid JSON (the events list).
            Send("/bridge/events", "{\"events\":" + json + "}");
        } else if (type == "result") {
            Dictionary<string, object> d;
            try { d = Json().DeserializeObject(json) as Dictionary<string, object>; }
            catch { return; }
            string id = d == null ? null : Get(d, "id") as string;
            lock (pending) {
                // Results with an unknown id, or one already removed after a timeout, are
                // discarded.
                if (id != null && pending.TryGetValue(id, out var tcs)) {
                    pending.Remove(id);
                    tcs.TrySetResult(json);
                }
            }
        }
    }

    /// <summary>
    /// On failure Active, StoreName and ServerMessage keep their old values. A non-bool "active"
    /// becomes null.
    /// </summary>
    async Task Hello() {
        var info = new Dictionary<string, object> {
            { "waState", WaState }, { "number", Number }, { "version", App.Version + " Windows" }
        };
        var r = await Api(HttpMethod.Post, "/bridge/hello", Json().Serialize(info), 20000);
        if (!r.Ok) return;
        Active = Get(r.Body, "active") as bool?;
        StoreName = Get(r.Body, "store") as string;
        ServerMessage = Get(r.Body, "message") as string;
        Raise();
    }

    // --- envio de resultados/eventos ---------------------------------------
    void Send(string path, string json) {
        // Output produced while unpaired is discarded, not queued.
        if (!Paired) return;
        Deliver(new KeyValuePair<string, string>(path, json));
    }

    async Task Deliver(KeyValuePair<string, string> item) {
        // A five-minute limit leaves room for large event batches.
        var r = await Api(HttpMethod.Post, item.Key, item.Value, 300000);
        if (r.Ok || r.Dropped || !Paired) return;
        // A 413 on events is retried once with the photos removed. If there was nothing to remove,
        // the item is dropped.
        if (r.Status == 413 && item.Key == "/bridge/events") {
            var smaller = WithoutPhotos(item.Value);
            if (smaller != null) Send(item.Key, smaller);
            return;
        }
        // Only "no response" (0), 429 and 5xx are queued: a 400 is dropped, a 503 is kept.
        if (r.Status != 0 && r.Status != 429 && r.Status < 500) return; // demais erros 4xx: não adianta repetir
        lock (waiting) {
            while (waiting.Count >= 500) waiting.RemoveAt(0);
            waiting.Add(item);
            if (!flushing) Flush();
        }
    }

    /// <summary>
    /// The pause starts at 3 s and doubles after each pass, up to 30 s (3, 6, 12, 24, 30…). While
    /// offline it keeps waiting 3 s without sending, and Online only comes back through another
    /// successful Api call such as Run's poll. Each pass takes the whole queue and resends items
    /// 200 ms apart without awaiting them; failures re-enter the queue through Deliver.
    /// </summary>
    async Task Flush() {
        flushing = true;
        try {
            int wait = 3000;
            while (waiting.Count > 0 && !stop.IsCancellationRequested) {
                await Pause(wait);
                if (!Online) continue;
                wait = Math.Min(wait * 2, 30000);
                KeyValuePair<string, string>[] batch;
                lock (waiting) { batch = waiting.ToArray(); waiting.Clear(); }
                foreach (var item in batch) {
                    Deliver(item);
                    await Pause(200);
                }
            }
        } finally {
            // An item queued while the loop was ending would otherwise wait for the next failure.
            lock (waiting) { flushing = false; if (waiting.Count > 0 && !stop.IsCancellationRequested) Flush(); }
        }
    }

    /// <summary>
    /// Removes "base64" from each event's "image" object. Returns null when nothing changed or when
    /// the JSON lacks an "events" list, which ends the retry.
    /// </summary>
    static string WithoutPhotos(string json) {
        try {
            var m = (Dictionary<string, object>)Json().DeserializeObject(json);
            bool changed = false;
            foreach (var o in (System.Collections.IEnumerable)m["events"]) {
                var e = o as Dictionary<string, object>;
                var img = e == null ? null : Get(e, "image") as Dictionary<string, object>;
                if (img != null && img.Remove("base64")) changed = true;
            }
            return changed ? Json().Serialize(m) : null;
        }
        catch { return null; }
    }

    async Task Pause(int ms) {
        // Returns early on shutdown instead of throwing; callers check stop themselves.
        try { await Task.Delay(ms, stop.Token); } catch (OperationCanceledException) { }
    }

    // --- o loop principal ------------------------------------------------
    static string Err(string id, string msg) {
        // The same {"id","ok","error"} shape the page uses in its replies, so Run can forward it
        // unchanged.
        var o = new Dictionary<string, object>();
        o["id"] = id; o["ok"] = false; o["error"] = msg;
        return Json().Serialize(o);
    }

    /// <summary>
    /// The waiter is registered before the command is posted, so an immediate reply from the page
    /// still finds it.
    /// </summary>
    async Task<string> Execute(Dictionary<string, object> cmd, string id) {
        if (!PageReady || PostToPage == null) return Err(id, "o WhatsApp Web não está pronto");
        var tcs = new TaskCompletionSource<string>();
        lock (pending) pending[id] = tcs;
        var o = new Dictionary<string, object>();
        o["type"] = "command"; o["cmd"] = cmd;
        PostToPage(Json().Serialize(o));
        // On shutdown the cancelled delay finishes first, which also yields the timeout error.
        var t = await Task.WhenAny(tcs.Task, Task.Delay(CommandTimeoutMs, stop.Token));
        // Result does not block here because the task has already completed.
        if (t == tcs.Task) return tcs.Task.Result;
        lock (pending) pending.Remove(id);
        return Err(id, "o WhatsApp Web não respondeu a tempo");
    }

    /// Busca e executa comandos até ser encerrado.
    /// O servidor segura cada pergunta por até 25 s e responde na hora que
    /// tiver um comando. A resposta do comando vem por outra requisição.
    public async Task Run() {
        while (!stop.IsCancellationRequested) {
            // sem loja ligada ou página pronta: nem pergunta
            if (!(Paired && PageReady)) {
                await Pause(1000);
                continue;
            }

            // Times the poll so a quick, empty answer can be spotted below.
            var since = Stopwatch.StartNew();
            // The client limit of 45 s sits above the 25 s the server may hold the request.
            var r = await Api(HttpMethod.Get, "/bridge/commands?wait=25", null, 45000);
            if (!r.Ok) {
                // 401/403: espera mais antes de tentar de novo
                await Pause(r.Status == 401 || r.Status == 403 ? 30000 : 5000);
                continue;
            }

            // o servidor informa se a loja está atendendo — se mudou, revisar já
            var act = Get(r.Body, "active") as bool?;
            // The hello is not awaited, so polling goes on while store info refreshes.
            if (act != Active) { Active = act; Raise(); Hello(); }

            // Commands run one at a time, in order, and each result is posted on its own. An empty
            // answer in under 1.5 s adds a 5 s pause.
            var cmds = Get(r.Body, "commands") as System.Collections.IEnumerable;
            bool any = false;
            if (cmds != null) {
                foreach (var o in cmds) {
                    var cmd = o as Dictionary<string, object>;
                    var id = cmd == null ? null : Get(cmd, "id") as string;
                    if (id == null) continue;
                    any = true;
                    var reply = await Execute(cmd, id);
                    // Avatar replies are post-processed to carry the image itself.
                    if (Get(cmd, "type") as string == "avatar")
                        reply = await Avatar(id, reply);
                    // The reply is inserted raw into the array and must be a JSON object.
                    Send("/bridge/results", "{\"results\":[" + reply + "]}");
                }
            }

            // resposta rápida sem comandos: espera um pouco para não girar em falso
            if (!any && since.ElapsedMilliseconds < 1500)
                await Pause(5000);
        }
    }

    // --- foto de perfil ---------------------------------------------------
    async Task<string> Avatar(string id, string res) {
        // The default reply is success with null data. It is returned when the URL is rejected,
        // the download fails or the response is not an image.
        var none = new Dictionary<string, object>();
        none["id"] = id; none["ok"] = true; none["data"] = null;
        try {
            var m = Json().DeserializeObject(res) as Dictionary<string, object>;
            var data = m == null ? null : Get(m, "data") as Dictionary<string, object>;
            var url = data == null ? null : Get(data, "url") as string;
            // A reply without a URL, including an error reply, passes through unchanged.
            if (url == null) return res;
            Uri uri;
            // só o CDN do WhatsApp — baixar Uri pedida pelo servidor seria SSRF
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
                !uri.IsDefaultPort || !Regex.IsMatch(uri.Host, @"(^|\.)whatsapp\.net\z"))
                return Json().Serialize(none);
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
                cts.CancelAfter(20000);
                using (var r = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cts.Token)) {
                    var ct = r.Content.Headers.ContentType;
                    // A missing Content-Type is accepted and reported as image/jpeg.
                    if (r.IsSuccessStatusCode && (ct == null || ct.MediaType.StartsWith("image/"))) {
                        // Throws once the body exceeds 2,000,000 bytes; the catch below then
                        // answers with no photo.
                        await r.Content.LoadIntoBufferAsync(2000000);
                        var info = new Dictionary<string, object>();
                        info.Add("mime", ct == null ? "image/jpeg" : ct.MediaType);
                        info.Add("base64", Convert.ToBase64String(await r.Content.ReadAsByteArrayAsync()));
                        none["data"] = info;
                    }
                }
            }
        }
        catch { /* sem foto */ }
        return Json().Serialize(none);
    }

    public void Dispose() {
        // Cancels first, so loops and pending requests stop before the client is disposed.
        stop.Cancel();
        http.Dispose();
    }
}
}
