/*
 * Hosts three WebView2 views in one window: a local home page, WhatsApp Web, and a remote panel
 * that is created only when first needed. Closing the window with the X hides it to the tray
 * instead. Boot creates one shared WebView2 environment, initializes the WhatsApp and home views
 * in parallel, and then starts the watchdog and home timers, the Bridge and the update loop.
 * Scripts are injected once into each WhatsApp page load, and that page's messages are forwarded
 * to the Bridge. Each Bridge Changed event recomputes one Status, which drives the header, the
 * tray tooltip, the keep-awake request and the home page. Every view cancels navigation outside
 * its own origin and hands it to App.OpenExternal; the WhatsApp view does this only for
 * user-initiated navigation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Pelnenex
{
    // A janela. Três telas: Início (o que está acontecendo e o que fazer),
    // WhatsApp e Painel. O WhatsApp fica no ar o tempo todo; cada tela é uma
    // vista separada na mesma janela, para a troca ser instantânea.
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Host name the home page is served under. InitHome maps it to the local web folder, and
        /// the home navigation and message checks compare origins against it.
        /// </summary>
        private const string HomeHost = "pelnenex.example";

        /// <summary>
        /// The panel view may only navigate within this origin and accepts messages only from it.
        /// It is also substituted for __PANEL__ in the panel script.
        /// </summary>
        private readonly string panelOrigin;
        private readonly Settings settings;
        private readonly Bridge bridge;
        private readonly Header header;
        private readonly Panel body;
        private readonly NotifyIcon tray;
        /// <summary>
        /// When true, the first request to show the window is turned into a hidden start, so the
        /// program comes up directly in the tray.
        /// </summary>
        private readonly bool startHidden;

        private CoreWebView2Environment env;
        private WebView2 home, wa, panel;
        /// <summary>
        /// Memoized InitPanel task. It stays null until the panel is first wanted, and is reset to
        /// null when that start fails so the next request tries again.
        /// </summary>
        private Task panelInit;
        /// <summary>
        /// Go can be called before Boot finishes. Boot ends with Go(view), which shows whatever
        /// view was picked while WebView2 was still starting.
        /// </summary>
        private View view = View.Home;

        /// <summary>
        /// Set by Quit or by any non-user close. Most handlers and async continuations return early
        /// once it is set.
        /// </summary>
        private bool quitting;
        private bool shownOnce;
        /// <summary>
        /// Set as soon as injection begins on a WhatsApp page. It is cleared when the next
        /// navigation starts or when injection throws, so each page load gets the scripts once.
        /// </summary>
        private bool waInjected;
        /// <summary>
        /// Every 30 seconds Watchdog checks whether the WhatsApp page has gone silent.
        /// </summary>
        private readonly Timer watch = new Timer { Interval = 30000 };
        /// <summary>
        /// Retry delay for failed WhatsApp loads. It doubles after each failure up to 60 s and
        /// returns to 5 s after a successful load.
        /// </summary>
        private int waRetryMs = 5000;
        /// <summary>
        /// Time of the last successful WhatsApp load; WaSlow measures its 90 seconds from here.
        /// </summary>
        private DateTime waLoadedAt = DateTime.MinValue;
        /// <summary>
        /// Last sign of life from the page: a state message, a successful load or a resume from
        /// sleep. Watchdog reloads once this is over four minutes old.
        /// </summary>
        private DateTime lastState = DateTime.MinValue;
        /// <summary>
        /// MinValue means no reload has happened yet, so the first reload is never throttled.
        /// </summary>
        private DateTime lastReload = DateTime.MinValue;

        private readonly Timer homeTick = new Timer { Interval = 1000 };
        /// <summary>
        /// homeReady is set when the home page reports "ready" and gates every post to it.
        /// homeDirty records that state changed while the home view was off screen.
        /// </summary>
        private bool homeReady, homeDirty;
        private ToolStripMenuItem miAuto, miAwake, miUnpair, miStatus;
        /// <summary>
        /// Newer version found by CheckUpdates. It is shown on the home page, and the tray balloon
        /// fires once per distinct value.
        /// </summary>
        private string newVersion;

        public MainForm(string panelOrigin, bool startHidden)
        {
            this.panelOrigin = panelOrigin;
            this.startHidden = startHidden;
            settings = Settings.Load();
            // The Bridge starts with the stored token, so Settings must be loaded first.
            bridge = new Bridge(panelOrigin, settings.Token);
            // This handler is subscribed before the header and tray exist; OnBridgeChanged returns
            // early until the tray is created.
            bridge.Changed += OnBridgeChanged;

            Text = "Pelnenex";
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 9.5f);
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            // A janela abre grande: o WhatsApp precisa de altura.
            // Nunca maior que a tela do usuário.
            var area = Screen.PrimaryScreen.WorkingArea;
            // Example at 96 DPI on a 1366×728 working area: width is min(1240, 1306) = 1240 and
            // height is min(800, 648) = 648.
            ClientSize = new Size(
                Math.Min(S(1240), area.Width - S(60)),
                Math.Min(S(800), area.Height - S(80)));
            // The minimum is clamped to the working area so it can never force the window off a
            // small screen.
            MinimumSize = new Size(Math.Min(S(820), area.Width), Math.Min(S(560), area.Height));

            header = new Header();
            header.Pick += v => Go(v);

            body = new Panel { BackColor = Theme.Bg };
            Controls.Add(body);
            Controls.Add(header);

            tray = new NotifyIcon
            {
                Icon = Icon,
                Text = "Pelnenex",
                Visible = true,
                ContextMenuStrip = TrayMenu()
            };
            // Only the left button reveals the window; the right button is left to the context
            // menu.
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Reveal(); };
            tray.BalloonTipClicked += (s, e) => Reveal();

            watch.Tick += (s, e) => Watchdog();
            // While the home view is on screen its state is refreshed every second. When another
            // view is on screen, the home page is pushed only if something changed. Nothing is
            // sent while the window is hidden.
            homeTick.Tick += (s, e) =>
            {
                if (Visible && view == View.Home) PushHome();
                else if (homeDirty && Visible) PushHome();
            };
            // This is a static event, so it is removed again in OnFormClosed; otherwise it would
            // keep the form referenced.
            SystemEvents.PowerModeChanged += OnPower;

            Relayout();
        }

        /// <summary>
        /// Converts a 96-DPI pixel size to the form's current DPI with rounding. For example, S(56)
        /// is 70 at 120 DPI and 84 at 144 DPI.
        /// </summary>
        private int S(int v) => (int)Math.Round(v * DeviceDpi / 96.0);

        private void Relayout()
        {
            // Setting ClientSize in the constructor raises OnClientSizeChanged before the header
            // exists. The constructor calls Relayout itself once everything is built.
            if (header == null) return;
            int h = S(56);
            header.SetBounds(0, 0, ClientSize.Width, h);
            // The body fills the space under the header and is clamped to zero height when the
            // window is shorter than the header.
            body.SetBounds(0, h, ClientSize.Width, Math.Max(0, ClientSize.Height - h));
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            Relayout();
        }

        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            Relayout();
            header.Invalidate();
        }

        protected override void SetVisibleCore(bool value)
        {
            // The first attempt to show the window is swallowed when starting hidden. The handle
            // is still created so that WndProc can receive the show and quit messages and
            // OnHandleCreated can start Boot.
            if (startHidden && !shownOnce && value)
            {
                shownOnce = true;
                if (!IsHandleCreated) CreateHandle();
                base.SetVisibleCore(false);
                return;
            }
            // After that first call, every visibility request passes through unchanged.
            shownOnce = true;
            base.SetVisibleCore(value);
        }

        private bool booted;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.DarkTitle(this);
            // Uma vez só: este evento pode vir de novo, e de cada vez o programa
            // tentaria abrir as páginas outra vez.
            if (booted) return;
            booted = true;
            // Depois que a tela abriu: as páginas locais aparecem em milissegundos,
            // e a rede (versão) vem depois sem segurar nada.
            BeginInvoke((Action)(async () => await Boot()));
        }

        protected override void WndProc(ref Message m)
        {
            // A zero message id is treated as unset, so an ordinary message 0 is never taken as a
            // command.
            if (m.Msg == App.MsgShow && App.MsgShow != 0) { Reveal(); return; }
            if (m.Msg == App.MsgQuit && App.MsgQuit != 0) { Quit(); return; }
            base.WndProc(ref m);
        }

        private void Reveal()
        {
            // Brings the window back from the tray or from the minimized state. It then pushes
            // state because the home tick does not send anything while the window is hidden.
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Win32.SetForegroundWindow(Handle);
            Activate();
            PushHome();
        }

        private void Quit()
        {
            // Repeated calls are ignored. Setting quitting first lets OnFormClosing allow the
            // close through.
            if (quitting) return;
            quitting = true;
            Log.Write("encerrado");
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close without Quit is cancelled. Quit, system shutdown and other close
            // reasons continue below.
            if (!quitting && e.CloseReason == CloseReason.UserClosing)
            {
                // No X fica na bandeja: o WhatsApp continua respondendo.
                e.Cancel = true;
                Hide();
                // The hint is saved as shown, so it appears once ever rather than once per run.
                if (!settings.TrayHintShown)
                {
                    settings.TrayHintShown = true;
                    SaveSettings();
                    tray.ShowBalloonTip(6000, "O Pelnenex continua aberto",
                        "Ele segue atendendo aqui na bandeja. Para fechar de vez: botão direito no ícone, Sair.",
                        ToolTipIcon.None);
                }
                return;
            }
            // Marks the form as quitting so pending async work and timers stop acting while the
            // form closes.
            quitting = true;
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            watch.Stop();
            homeTick.Stop();
            SystemEvents.PowerModeChanged -= OnPower;
            // Passing ES_CONTINUOUS alone clears any keep-awake request made in OnBridgeChanged.
            Win32.SetThreadExecutionState(0x80000000u);
            tray.Visible = false;
            tray.Dispose();
            bridge.Dispose();
            if (wa != null) wa.Dispose();
            if (panel != null) panel.Dispose();
            if (home != null) home.Dispose();
            base.OnFormClosed(e);
        }

        // ------------------------------------------------------------- inicio ----

        private async Task Boot()
        {
            Log.Write("iniciado " + App.Version + " · Windows " + Environment.OSVersion.Version);
            // Runs once up front so the header and tray show a status before WebView2 is ready.
            OnBridgeChanged();

            try
            {
                // The background-throttling switches keep the WhatsApp page's timers and rendering
                // running while the window is hidden or covered.
                var opt = new CoreWebView2EnvironmentOptions(null, null, null, false, null)
                {
                    Language = "pt-BR",
                    AdditionalBrowserArguments =
                        "--disable-background-timer-throttling " +
                        "--disable-renderer-backgrounding " +
                        "--disable-backgrounding-occluded-windows"
                };
                // O perfil do WebView2 fica na pasta de dados do usuário.
                env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(App.DataDir, "WebView"), opt);
                wa = NewView();
                home = NewView();
                // Both views are added hidden and initialized in parallel. A failure in either one
                // lands in the catch below and is treated as a missing runtime.
                await Task.WhenAll(InitWa(), InitHome());
            }
            catch (Exception ex)
            {
                // A failure caused by the program closing gets no dialog.
                if (quitting) return;
                Log.Write("WebView2: " + ex.GetType().Name + " " + ex.Message);
                var r = MessageBox.Show(this,
                    "Este computador está sem o componente que abre o WhatsApp Web (Microsoft Edge WebView2).\n\n" +
                    "Abrir a página da Microsoft para instalar? Depois é só abrir o Pelnenex de novo.",
                    "Pelnenex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r == DialogResult.Yes) App.OpenExternal(
                    "https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                // The program quits whichever button is chosen, because nothing works without the
                // runtime.
                Quit();
                return;
            }

            // Earlier Go calls ran with null views and showed nothing; this call makes the chosen
            // view visible.
            Go(view);
            watch.Start();
            homeTick.Start();
            bridge.Run();
            // CheckUpdates loops every 12 hours until quitting is set.
            CheckUpdates();
        }

        private WebView2 NewView()
        {
            // All views are docked in the body on top of each other, and Go makes exactly one of
            // them visible.
            var v = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Theme.Bg,
                Visible = false
            };
            body.Controls.Add(v);
            return v;
        }

        /// <summary>
        /// Each view gets its own profile name within the shared environment, so cookies and
        /// storage stay separate between the views.
        /// </summary>
        private async Task InitView(WebView2 w, string profile)
        {
            var o = env.CreateCoreWebView2ControllerOptions();
            o.ProfileName = profile;
            await w.EnsureCoreWebView2Async(env, o);
            var s = w.CoreWebView2.Settings;
            s.AreDevToolsEnabled = false;
            s.AreHostObjectsAllowed = false;
            s.IsStatusBarEnabled = false;
            s.IsSwipeNavigationEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            // Pages can never open new windows. User-initiated popups go to the default browser
            // and script-initiated ones are dropped.
            w.CoreWebView2.NewWindowRequested += (x, e) =>
            {
                e.Handled = true;
                if (e.IsUserInitiated) App.OpenExternal(e.Uri);
            };
        }

        /// <summary>
        /// Only scheme, host and port are compared; the path and query are ignored, and any string
        /// that does not parse gives false. For example, the WhatsApp origin plus "/abc" matches
        /// the WhatsApp origin, but the same host with http does not match https.
        /// </summary>
        private static bool SameOrigin(string uri, string origin)
        {
            Uri a, b;
            return Uri.TryCreate(uri, UriKind.Absolute, out a) &&
                   Uri.TryCreate(origin, UriKind.Absolute, out b) &&
                   a.Scheme == b.Scheme && a.Host == b.Host && a.Port == b.Port;
        }

        private static string Web(string name)
        {
            // The file is read from the web folder next to the executable each time it is needed.
            // A missing file throws to the caller.
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", name), System.Text.Encoding.UTF8);
        }

        // ---------------------------------------------------------- whatsapp ----

        private async Task InitWa()
        {
            await InitView(wa, "whatsapp");
            var core = wa.CoreWebView2;
            // From here on, messages from the Bridge reach the page through PostToWaPage.
            bridge.PostToPage = PostToWaPage;

            core.NavigationStarting += OnWaNavigating;
            core.NavigationCompleted += OnWaNavigated;
            core.WebMessageReceived += OnWaMessage;
            core.ProcessFailed += OnWaProcessFailed;

            core.Navigate("https://web.whatsapp.com/");
        }

        /// <summary>
        /// Retries failed loads with backoff, and on success injects the scripts into a WhatsApp
        /// page that has not received them yet.
        /// </summary>
        private async Task OnWaLoaded(CoreWebView2NavigationCompletedEventArgs e)
        {
            if (quitting) return;
            if (!e.IsSuccess)
            {
                // A canceled operation means another navigation replaced this one, and that
                // navigation will report its own completion, so there is no retry.
                if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    // Sem internet ou fora do ar: espera aumentando e tenta sozinho.
                    Log.Write("WhatsApp Web não abriu: " + e.WebErrorStatus);
                    // Example backoff sequence: the waits are 5, 10, 20, 40 and 60 s, then 60 s
                    // for every further failure.
                    int wait = waRetryMs;
                    waRetryMs = Math.Min(waRetryMs * 2, 60000);
                    await Task.Delay(wait);
                    // The retry is skipped if the program is closing or a later load has already
                    // succeeded and begun injection.
                    if (!quitting && !waInjected)
                    {
                        try { wa.CoreWebView2.Navigate("https://web.whatsapp.com/"); } catch { }
                    }
                }
                return;
            }
            waRetryMs = 5000;
            waLoadedAt = DateTime.UtcNow;
            lastState = DateTime.UtcNow;
            // The flag is set before the awaits so that a second completion arriving while the
            // scripts run does not inject again.
            if (waInjected || !SameOrigin(wa.CoreWebView2.Source, "https://web.whatsapp.com")) return;
            waInjected = true;
            try
            {
                // Já injetado nesta página: não coloca o agente duas vezes.
                string seen = await wa.CoreWebView2.ExecuteScriptAsync("(window.__rfInjected ? 1 : (window.__rfInjected = true, 0))");
                if (seen == "0")
                {
                    // A ponte com a biblioteca do WhatsApp vai antes.
                    await wa.CoreWebView2.ExecuteScriptAsync(Web("wppconnect-wa.js") + "\n;0");
                    await wa.CoreWebView2.ExecuteScriptAsync(Web("wa-page.js") + "\n;0");
                    await wa.CoreWebView2.ExecuteScriptAsync(Web("wa-shim.js") + "\n;0");
                }
            }
            catch (Exception x)
            {
                Log.Write("injeção: " + x.GetType().Name);
                // Cleared so that the next successful load tries the injection again.
                waInjected = false;
            }
        }

        private void ReloadWa(string why)
        {
            // This 20-second throttle covers every caller: the watchdog, the home page, the tray
            // menu and crashed renderers.
            if ((DateTime.UtcNow - lastReload).TotalSeconds < 20) return;
            lastReload = DateTime.UtcNow;
            Log.Write("recarregando o WhatsApp Web: " + why);
            try { wa.CoreWebView2.Navigate("https://web.whatsapp.com/"); } catch (Exception x) { Log.Write("recarregar: " + x.GetType().Name); }
        }

        private void Restart()
        {
            if (quitting) return;
            Log.Write("reiniciando");
            // Program reads this flag after the form exits to start the program again.
            Program.RestartAfterExit = true;
            Quit();
        }

        private void Watchdog()
        {
            // Does nothing until the Bridge reports the page ready.
            if (quitting || !bridge.PageReady) return;
            var now = DateTime.UtcNow;
            // A página avisa o estado do WhatsApp de tempos em tempos.
            // Passando disso, ela foi parar em lugar nenhum.
            if ((now - lastState).TotalMinutes > 4 && (now - lastReload).TotalMinutes > 10)
                ReloadWa("sem sinal da página");
        }

        private void OnPower(object s, PowerModeChangedEventArgs e)
        {
            if (e.Mode != PowerModes.Resume) return;
            try
            {
                // The work is moved to the UI thread. Resetting lastState stops the time asleep
                // from counting as silence, and AskState requests fresh state. The catch covers
                // BeginInvoke failing once the handle is gone.
                BeginInvoke((Action)(() => { lastState = DateTime.UtcNow; bridge.AskState(); }));
            }
            catch { }
        }

        /// <summary>
        /// True when scripts were injected but the page has not reported ready within 90 s of
        /// loading. For example, injection at load plus 100 s with no ready signal makes it true.
        /// </summary>
        private bool WaSlow
        {
            get
            {
                return waInjected && !bridge.PageReady &&
                       (DateTime.UtcNow - waLoadedAt).TotalSeconds > 90;
            }
        }

        // --------------------------------------------------------- painel web ----

        private Task EnsurePanel()
        {
            // Concurrent callers share the same task, so the panel is created only once.
            if (panelInit == null) panelInit = InitPanel();
            return panelInit;
        }

        private async Task InitPanel()
        {
            panel = NewView();
            await InitView(panel, "painel");
            var core = panel.CoreWebView2;
            // The shim runs in every document the panel loads, before the page's own scripts, with
            // both placeholders filled in.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                Web("panel-shim.js").Replace("__PANEL__", panelOrigin).Replace("__VERSION__", App.Version + " para Windows"));
            core.NavigationStarting += OnPanelNavigating;
            core.WebMessageReceived += (s, e) =>
            {
                // For "pair", the message's json field is the token, and the result is posted back
                // to the panel.
                if (!SameOrigin(e.Source, panelOrigin)) return;
                string t, json;
                if (!Parse(e, out t, out json)) return;
                if (t == "pair")
                    core.PostWebMessageAsJson(Pair(json) ? "{\"type\":\"paired\"}" : "{\"type\":\"pair-failed\"}");
                else if (t == "open-wa")
                    Go(View.WhatsApp);
            };
            // Only a crashed renderer triggers a reload here; other failure kinds are ignored for
            // the panel.
            core.ProcessFailed += (s, e) =>
            {
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                    try { core.Reload(); } catch { }
            };
            core.Navigate(panelOrigin + "/app");
        }

        /// <summary>
        /// Switches first so the tab change is immediate even while the panel is still starting. A
        /// null hash leaves the panel on its current page.
        /// </summary>
        private async void OpenPanel(string hash)
        {
            Go(View.Panel);
            try
            {
                await EnsurePanel();
                if (hash != null) panel.CoreWebView2.Navigate(panelOrigin + "/app" + hash);
            }
            catch (Exception x) { Log.Write("painel: " + x.GetType().Name); }
        }

        // ------------------------------------------------------------ ponte ----

        private static bool Parse(CoreWebView2WebMessageReceivedEventArgs e, out string t, out string json)
        {
            // Cleared up front, so callers get nulls whenever this returns false.
            t = null; json = null;
            try
            {
                // 64 << 20 is 67,108,864 characters. The message must be a JSON object with a
                // string "t". "json" is optional and becomes null when it is absent or not a
                // string.
                var d = new JavaScriptSerializer { MaxJsonLength = 64 << 20 }
                    .DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
                if (d == null) return false;
                object o;
                t = d.TryGetValue("t", out o) ? o as string : null;
                json = d.TryGetValue("json", out o) ? o as string : null;
                return t != null;
            }
            catch { return false; }
        }

        private bool Pair(string token)
        {
            // Order matters: validate, store, save, and only then hand the token to the Bridge.
            if (!Settings.ValidToken(token)) return false;
            settings.Token = token;
            if (!SaveSettings()) return false; // sem gravar, o programa cairia desconectado
            Log.Write("conectado a uma loja");
            bridge.SetToken(token);
            return true;
        }

        private void Unpair()
        {
            // Does nothing when not paired or when the user cancels the confirmation.
            if (!bridge.Paired) return;
            if (MessageBox.Show(this, "Desconectar este computador da loja?\n\n" +
                "A IA para de responder por aqui. O WhatsApp continua ligado neste programa.",
                "Pelnenex", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            settings.Token = null;
            SaveSettings();
            bridge.SetToken(null);
            Log.Write("desconectado da loja");
        }

        private bool SaveSettings()
        {
            // A failed save is logged and reported as false instead of throwing.
            try { settings.Save(); return true; }
            catch (Exception e) { Log.Write("salvar: " + e.GetType().Name); return false; }
        }

        // -------------------------------------------------------- estado ----

        internal struct Status
        {
            public Color Color;
            public string Kind;     // ok | warn | err | load
            public string Title;
            public string Detail;
        }

        /// <summary>
        /// The first matching rule wins: unpaired, connection error, 403, inactive, connected, QR,
        /// slow, loading. For example, a paired and online store with WaState "qr" gets the amber
        /// QR message.
        /// </summary>
        private Status Now()
        {
            if (!bridge.Paired) return St(Theme.Amber, "warn", "Conecte a sua loja",
                "Abra o painel, entre na sua conta e siga os passos abaixo.");
            // Errors are shown only while the Bridge is offline.
            if (bridge.LastError != null && !bridge.Online)
            {
                // 401 é inequívoco: o servidor descartou o vínculo.
                if (bridge.LastStatus == 401)
                    return St(Theme.Red, "err", "Conecte a loja de novo", bridge.LastError);
                return St(Theme.Red, "err", "Sem contato com o Pelnenex", bridge.LastError + ". Tentando de novo sozinho.");
            }
            // A 403 is reported even while the Bridge is online.
            if (bridge.LastStatus == 403)
                return St(Theme.Red, "err", "Loja sem acesso", bridge.LastError ?? "");

            if (bridge.Active == false)
                return St(Theme.Amber, "warn", "Em espera",
                    "A loja está usando o WhatsApp no servidor. No painel, em Configuração, escolha \"No navegador da loja\".");

            if (bridge.WaState == "connected")
                return St(Theme.Green, "ok", "Atendendo",
                    "A IA responde por este computador, com a internet da loja. Pode fechar a janela: ele fica na bandeja.");
            if (bridge.WaState == "qr")
                return St(Theme.Amber, "warn", "Leia o QR code do WhatsApp",
                    "No celular da loja: Aparelhos conectados, Conectar um aparelho. O código está na aba WhatsApp.");
            if (WaSlow)
                return St(Theme.Amber, "warn", "O WhatsApp Web está demorando",
                    "Se continuar assim, clique em Recarregar WhatsApp ou veja se há versão nova do programa.");
            return St(Theme.Muted, "load", "Abrindo o WhatsApp", "Leva alguns segundos.");
        }

        private static Status St(Color c, string k, string t, string d)
        {
            return new Status { Color = c, Kind = k, Title = t, Detail = d };
        }

        private void OnBridgeChanged()
        {
            if (quitting || tray == null) return;
            var st = Now();
            // The store name is appended only while attending and when it is known.
            header.SetStatus(st.Color, bridge.Attending && bridge.StoreName != null
                ? st.Title + " · " + bridge.StoreName : st.Title);
            string tip = "Pelnenex · " + st.Title;
            // NotifyIcon.Text is limited to 63 characters and throws when longer, so the text is
            // cut.
            tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
            // Keep-awake is requested only while the setting is on and the Bridge is attending;
            // otherwise any earlier request is cleared.
            Win32.SetThreadExecutionState(settings.KeepAwake && bridge.Attending
                ? 0x80000001u : 0x80000000u);
            // The home tick pushes the new state on its next second if the window is visible.
            homeDirty = true;
        }

        // ----------------------------------------------------------- início ----

        private async Task InitHome()
        {
            await InitView(home, "inicio");
            var core = home.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            // With Deny, other origins cannot load resources from this host; the home page itself
            // is served from it.
            core.SetVirtualHostNameToFolderMapping(HomeHost,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web"),
                CoreWebView2HostResourceAccessKind.Deny);
            core.NavigationStarting += OnHomeNavigating;
            core.WebMessageReceived += OnHomeMessage;
            core.Navigate("https://" + HomeHost + "/inicio.html");
        }

        /// <summary>
        /// Handles commands from the home page. Its arg is never null, because OnHomeMessage passes
        /// "" instead.
        /// </summary>
        private void OnHome(string t, string arg)
        {
            switch (t)
            {
                case "ready": homeReady = true; PushHome(); break;
                case "whatsapp": Go(View.WhatsApp); break;
                // "config" opens the panel at its configuration route; any other value opens the
                // panel without moving it.
                case "panel": OpenPanel(arg == "config" ? "#/config" : null); break;
                case "reload": ReloadWa("pedido na tela"); Go(View.WhatsApp); break;
                case "code":
                {
                    // Sends the outcome back so the home page can report whether pairing worked.
                    bool ok = Pair(arg.Trim());
                    home.CoreWebView2.PostWebMessageAsJson(
                        "{\"t\":\"code\",\"ok\":" + (ok ? "true" : "false") + "}");
                    break;
                }
                case "unpair": Unpair(); break;
                case "autostart": SetAutostart(arg == "1"); break;
                case "awake":
                    settings.KeepAwake = arg == "1";
                    SaveSettings();
                    // Reapplies the keep-awake request with the new setting.
                    OnBridgeChanged();
                    break;
                case "update": App.OpenExternal("https://pelnenex.example/#baixar"); break;
            }
            // Pushes after every message, including unknown ones, so the page always reflects the
            // result.
            PushHome();
        }

        private void PushHome()
        {
            // Cleared even when nothing is sent, because the "ready" handler pushes the full state
            // anyway.
            homeDirty = false;
            if (!homeReady || quitting || home == null || home.CoreWebView2 == null) return;
            var st = Now();
            var d = new Dictionary<string, object>();
            d["t"] = "state";
            d["version"] = App.Version;
            d["kind"] = st.Kind;
            d["title"] = st.Title;
            d["detail"] = st.Detail;
            d["paired"] = bridge.Paired;
            d["active"] = bridge.Active;
            d["waState"] = bridge.WaState;
            d["attending"] = bridge.Attending;
            d["store"] = bridge.StoreName;
            d["number"] = bridge.Number;
            // Seconds since the Bridge's last success, or null if there was none. For example, 90
            // seconds ago becomes 90.
            d["lastOk"] = bridge.LastOk == null ? (object)null : (int)(DateTime.Now - bridge.LastOk.Value).TotalSeconds;
            d["autostart"] = App.Autostart;
            d["awake"] = settings.KeepAwake;
            d["update"] = newVersion;
            d["message"] = bridge.ServerMessage;
            // Post failures are ignored; the next push sends full state again.
            try { home.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(d)); }
            catch { }
        }

        // ------------------------------------------------------------- vistas ----

        private void Go(View v)
        {
            // The header tab follows the view even when the matching WebView2 does not exist yet.
            view = v;
            header.SetView(v);
            // O painel é o mais pesado: só abre quando alguém pede.
            if (v == View.Panel && panelInit == null) OpenPanelQuiet();
            // Views that are still null are skipped.
            if (home != null) home.Visible = v == View.Home;
            if (wa != null) wa.Visible = v == View.WhatsApp;
            if (panel != null) panel.Visible = v == View.Panel;
            if (v == View.Home) PushHome();
        }

        private async Task OpenPanelQuiet()
        {
            // Go is called again after the panel view exists, because the first Go ran while panel
            // was still null and could not make it visible. A view that failed to start is dropped, so
            // it does not stay in the window, over the others, when the next try adds a new one.
            try { await EnsurePanel(); Go(view); }
            catch (Exception x) { Log.Write("painel: " + x.GetType().Name); panelInit = null; panel.Dispose(); panel = null; }
        }

        private void SetAutostart(bool on)
        {
            // Failures are logged only; the tray checkmark and home page read App.Autostart again,
            // so they show the real state.
            try { App.Autostart = on; }
            catch (Exception e) { Log.Write("iniciar com o Windows: " + e.GetType().Name); }
        }

        // ------------------------------------------------------- bandeja ----

        private ContextMenuStrip TrayMenu()
        {
            // Items kept in fields are refreshed each time the menu opens.
            var m = new ContextMenuStrip();
            miStatus = new ToolStripMenuItem("Pelnenex") { Enabled = false };
            miAuto = new ToolStripMenuItem("Iniciar com o Windows", null,
                (s, e) => { SetAutostart(!App.Autostart); PushHome(); });
            miAwake = new ToolStripMenuItem("Manter o computador acordado", null,
                (s, e) => { settings.KeepAwake = !settings.KeepAwake; SaveSettings(); OnBridgeChanged(); PushHome(); });
            miUnpair = new ToolStripMenuItem("Desconectar desta loja…", null, (s, e) => { Reveal(); Unpair(); });
            m.Items.Add(miStatus);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Abrir", null, (s, e) => Reveal());
            m.Items.Add("WhatsApp", null, (s, e) => { Go(View.WhatsApp); Reveal(); });
            m.Items.Add("Painel", null, (s, e) => { Go(View.Panel); Reveal(); });
            // Ignored until the WhatsApp view has been initialized.
            m.Items.Add("Recarregar WhatsApp", null, (s, e) => { if (wa != null && wa.CoreWebView2 != null) ReloadWa("pedido na bandeja"); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(miAuto);
            m.Items.Add(miAwake);
            m.Items.Add(miUnpair);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Sair", null, (s, e) => Quit());
            m.Opening += (s, e) =>
            {
                miStatus.Text = Now().Title;
                miAuto.Checked = App.Autostart;
                miAwake.Checked = settings.KeepAwake;
                miUnpair.Enabled = bridge.Paired;
            };
            return m;
        }

        // ------------------------------------------------------- atualização ----

        private async Task CheckUpdates()
        {
            // Checks at startup and then every 12 hours until the program quits.
            while (!quitting)
            {
                try
                {
                    // A new client with a 20-second timeout is used for each check. Any failure is
                    // swallowed, and the next try comes 12 hours later.
                    using (var c = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                    {
                        string txt = await c.GetStringAsync("https://pelnenex.example/downloads/versao.json");
                        var d = new JavaScriptSerializer().DeserializeObject(txt) as Dictionary<string, object>;
                        object v;
                        Version remote, local;
                        // Both versions must parse. For example, remote "1.4.0" against local
                        // "1.3.2" counts as newer, and the same "1.4.0" found again later does not
                        // notify twice.
                        if (d != null && d.TryGetValue("versao", out v) &&
                            Version.TryParse(v as string, out remote) &&
                            Version.TryParse(App.Version, out local) && remote > local && newVersion != remote.ToString())
                        {
                            newVersion = remote.ToString();
                            homeDirty = true;
                            tray.ShowBalloonTip(8000, "Nova versão do Pelnenex",
                                "A versão " + newVersion + " está na página de download.", ToolTipIcon.None);
                        }
                    }
                }
                catch { }
                await Task.Delay(TimeSpan.FromHours(12));
            }
        }

        // ------------------------------------------------- página do WhatsApp ----

        private void PostToWaPage(string json)
        {
            try
            {
                // Messages are posted only while the view is on the WhatsApp origin. Failures are
                // logged and the message is dropped.
                if (wa.CoreWebView2 != null && SameOrigin(wa.CoreWebView2.Source, "https://web.whatsapp.com"))
                    wa.CoreWebView2.PostWebMessageAsJson(json);
            }
            catch (Exception e) { Log.Write("página: " + e.GetType().Name); }
        }

        // Página do WhatsApp -------------------------------------------------

        private void OnWaNavigating(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            // Navigation off the WhatsApp origin is cancelled. Only user-initiated navigation is
            // sent to the browser.
            if (!SameOrigin(e.Uri, "https://web.whatsapp.com"))
            {
                e.Cancel = true;
                if (e.IsUserInitiated) App.OpenExternal(e.Uri);
                return;
            }
            // A new document starts without the scripts, so injection is re-armed and the Bridge
            // is told the page is gone until it reports again.
            waInjected = false;
            bridge.PageGone();
        }

        private async void OnWaNavigated(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            // async void adapter; OnWaLoaded handles its own failures.
            await OnWaLoaded(e);
        }

        private void OnWaMessage(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!SameOrigin(e.Source, "https://web.whatsapp.com")) return;
            string t, json;
            if (!Parse(e, out t, out json)) return;
            // Any state message counts as a sign of life for Watchdog before the message goes to
            // the Bridge.
            if (t == "state") lastState = DateTime.UtcNow;
            bridge.OnPage(t, json);
        }

        private void OnWaProcessFailed(object s, CoreWebView2ProcessFailedEventArgs e)
        {
            Log.Write("WebView: " + e.ProcessFailedKind);
            // Navegador principal caiu: reabre reiniciando o programa.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) Restart();
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                     e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                bridge.PageGone();
                ReloadWa("página travada");
            }
        }

        // Painel web ---------------------------------------------------------

        private void OnPanelNavigating(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            // Every off-origin navigation leaves the panel, including navigation the user did not
            // start.
            if (!SameOrigin(e.Uri, panelOrigin)) { e.Cancel = true; App.OpenExternal(e.Uri); }
        }

        // Início ----------------------------------------------------------

        private static void OnHomeNavigating(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            // Só a própria Início roda dentro do programa. O resto sai pelo navegador.
            if (!SameOrigin(e.Uri, "https://" + HomeHost)) { e.Cancel = true; App.OpenExternal(e.Uri); }
        }

        private void OnHomeMessage(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only the home host's messages are accepted. The json field becomes the command
            // argument.
            if (!SameOrigin(e.Source, "https://" + HomeHost)) return;
            string t, arg;
            if (!Parse(e, out t, out arg)) return;
            OnHome(t, arg ?? "");
        }
    }
}
