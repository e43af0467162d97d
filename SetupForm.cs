/*
 * Installer window for Pelnenex. The constructor builds the controls, and Place sizes and
 * positions them in pixels scaled to the current DPI; it runs again whenever the DPI changes. Go
 * runs Installer.Install on a worker thread and shows its progress in the note label. Two flags
 * link the steps: busy blocks closing and drops late progress messages while the install runs, and
 * done turns the next click on the main button into launching the installed program.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Pelnenex
{
    /// <summary>Tela curta do instalador: o que instala, atalhos, Instalar. Nada de termos de uso.</summary>
    internal sealed class SetupForm : Form
    {
        readonly PictureBox logo;
        readonly Label title, text, note;
        readonly CheckBox auto, desktop;
        readonly FlatButton go, cancel;
        /// <summary>
        /// busy is true only while the install task is running, and both OnFormClosing and the
        /// progress callback check it. done is set once after a successful install.
        /// </summary>
        bool busy, done;

        public SetupForm()
        {
            Text = "Instalar o Pelnenex";
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 10f);
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            logo = new PictureBox { Image = Theme.Resource("logo.png"), SizeMode = PictureBoxSizeMode.Zoom };
            title = new Label { Text = "Pelnenex para Windows", Font = new Font("Segoe UI Semibold", 16f), AutoSize = false };
            text = new Label
            {
                Text = "A IA atende o WhatsApp da loja por este computador, com a internet da loja. Sem extensão no navegador.",
                ForeColor = Theme.Muted
            };
            auto = Check("Iniciar com o Windows (recomendado)");
            desktop = Check("Criar atalho na área de trabalho");
            note = new Label { Text = "Instala só para o seu usuário, sem senha de administrador. Para remover: Configurações, Aplicativos.", ForeColor = Theme.Muted, Font = new Font("Segoe UI", 9f) };
            go = new FlatButton { Text = "Instalar", Primary = true, Font = new Font("Segoe UI Semibold", 10f) };
            cancel = new FlatButton { Text = "Cancelar", Font = new Font("Segoe UI Semibold", 10f) };
            // Go catches the install's exceptions itself, so this async handler only awaits it
            // while the UI thread stays responsive.
            go.Click += async (s, e) => await Go();
            cancel.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { logo, title, text, auto, desktop, note, cancel, go });
            // Tab order puts go before cancel, even though cancel is added to Controls first.
            auto.TabIndex = 0; desktop.TabIndex = 1; go.TabIndex = 2; cancel.TabIndex = 3;
            Place();
        }

        static CheckBox Check(string t)
        {
            return new CheckBox { Text = t, Checked = true, FlatStyle = FlatStyle.Standard, ForeColor = Theme.Text, AutoSize = false };
        }

        /// <summary>
        /// Converts a 96-DPI design value to device pixels, rounded; at 144 DPI, S(520) = 520 * 144
        /// / 96 = 780.
        /// </summary>
        int S(int v) { return (int)Math.Round(v * DeviceDpi / 96.0); }

        void Place()
        {
            // ClientSize must be set first, because w and the button positions below are taken
            // from ClientSize.Width; at 96 DPI, w = 520 - 64 = 456.
            ClientSize = new Size(S(520), S(392));
            int px = S(32), w = ClientSize.Width - S(64);
            logo.SetBounds(px, S(26), S(154), S(56));
            title.SetBounds(px - S(3), S(98), w, S(36));
            text.SetBounds(px, S(138), w, S(48));
            auto.SetBounds(px, S(198), w, S(28));
            desktop.SetBounds(px, S(230), w, S(28));
            note.SetBounds(px, S(272), w, S(40));
            // Right-aligns go 32 px from the edge (x = 520 - 32 - 132 = 356 at 96 DPI), and cancel
            // sits 12 px to its left (x = 356 - 12 - 112 = 232).
            go.SetBounds(ClientSize.Width - S(32) - S(132), S(326), S(132), S(42));
            cancel.SetBounds(go.Left - S(12) - S(112), S(326), S(112), S(42));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.DarkTitle(this);
        }
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            // The bounds were computed from the old DeviceDpi, so the layout is redone.
            Place();
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While the install runs, every close request is refused, including the title-bar
            // close.
            if (busy) e.Cancel = true;
            base.OnFormClosing(e);
        }

        async Task Go()
        {
            // After a successful install the button reads "Abrir agora", so this click starts the
            // installed program and closes the window instead of installing again.
            if (done) { Launch(); Close(); return; }
            busy = true;
            // Disabling the controls stops a second concurrent install and any change to the
            // options during the run.
            go.Enabled = cancel.Enabled = auto.Enabled = desktop.Enabled = false;
            go.Text = "Instalando…";
            // The checkbox values are read here on the UI thread, so the worker never touches the
            // controls.
            var o = new Options { Autostart = auto.Checked, Desktop = desktop.Checked };
            Exception err = null;
            // Progress arrives on the worker thread, so each message is marshalled to the UI
            // thread with BeginInvoke before touching the label. One that lands after the install
            // has ended (Mono does not keep it in order with the await) is dropped, so that it
            // does not replace the result.
            try { await Task.Run(delegate { Installer.Install(o, delegate(string s) { BeginInvoke(new Action(() => { if (!busy) return; note.ForeColor = Theme.Text; note.Text = s + "…"; })); }); }); }
            catch (Exception ex) { err = ex; }
            // Clearing busy before the result is shown makes any progress message still queued do
            // nothing, and lets the window close again.
            busy = false;
            cancel.Enabled = true;
            if (err != null)
            {
                // done stays false, so the next click reruns the whole install with whatever
                // options are checked.
                auto.Enabled = desktop.Enabled = true;
                go.Text = "Tentar de novo"; go.Enabled = true;
                note.ForeColor = Theme.Red;
                // UnauthorizedAccessException and IOException get a file-write prefix; any other
                // error shows only its message.
                note.Text = err is UnauthorizedAccessException || err is IOException ? "Não foi possível gravar os arquivos: " + err.Message : err.Message;
                return;
            }
            done = true;
            auto.Visible = desktop.Visible = false;
            title.Text = "Pronto, instalado";
            text.Text = "Agora abra o programa, conecte a sua loja e leia o QR code do WhatsApp. São três passos, na tela inicial.";
            // Removes the last progress message left in the label.
            note.Text = "";
            go.Text = "Abrir agora"; go.Enabled = true;
            cancel.Text = "Fechar";
            go.Focus();
        }

        static void Launch()
        {
            // A failure to start the program is ignored, and Go still closes the form afterwards.
            try { Process.Start(new ProcessStartInfo(Path.Combine(App.InstallDir, "Pelnenex.exe")) { UseShellExecute = true, WorkingDirectory = App.InstallDir }); } catch { }
        }
    }
}
