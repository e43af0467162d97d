// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (Windows only): shows its Chromium page (screencast
// frames, page sized to the control) and passes clicks, wheel and typing on to it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    /// <summary>
    /// Only these eight keys reach the page as key events; keys such as Escape, Home or PageUp
    /// never reach it, unlike the real control, whose native window receives every key.
    /// </summary>
    static readonly Dictionary<Keys, string> Named = new Dictionary<Keys, string>
    {
        [Keys.Enter] = "Enter", [Keys.Back] = "Backspace", [Keys.Tab] = "Tab", [Keys.Delete] = "Delete",
        [Keys.Left] = "ArrowLeft", [Keys.Right] = "ArrowRight", [Keys.Up] = "ArrowUp", [Keys.Down] = "ArrowDown"
    };
    readonly SynchronizationContext ui;
    Image frame;
    bool syncing;

    public WebView2()
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);
        ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
    }

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions)
    {
        if (CoreWebView2 != null) return;
        var c = await CoreWebView2.Create(environment, controllerOptions?.ProfileName ?? "", ui);
        var b = BackColor;
        c.Send("Emulation.setDefaultBackgroundColorOverride", new { color = new { r = b.R, g = b.G, b = b.B, a = 1 } });
        c.Frame = OnFrame;
        CoreWebView2 = c;
        Sync();
    }

    // Deferred, so that the passing sizes of one layout (Mono shows a docked control at 1x1 first) are skipped.
    void Sync()
    {
        if (syncing) return;
        syncing = true;
        ui.Post(_ =>
        {
            syncing = false;
            CoreWebView2?.Show(Visible && Width > 0 && Height > 0, Width, Height);
        }, null);
    }

    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); Sync(); }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Sync(); }

    // Runs on PuppeteerSharp's thread: decode there, swap on the UI thread.
    void OnFrame(byte[] jpeg)
    {
        Image img;
        using (var i = Image.FromStream(new MemoryStream(jpeg)))
            img = new Bitmap(i); // a 32-bit copy: Mono paints the decoded JPEG itself as nothing
        ui.Post(_ =>
        {
            if (IsDisposed) { img.Dispose(); return; }
            frame?.Dispose();
            frame = img;
            Invalidate();
        }, null);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (frame != null) e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
    }

    void Input(string method, object args) => CoreWebView2?.Send(method, args);

    /// <summary>
    /// Any button but right is sent as left, unlike the real control, which passes middle clicks as
    /// middle.
    /// </summary>
    void Mouse(string type, MouseEventArgs e) => Input("Input.dispatchMouseEvent", new
    {
        type, x = e.X, y = e.Y, clickCount = type == "mouseMoved" ? 0 : Math.Max(1, e.Clicks),
        button = type == "mouseMoved" ? "none" : e.Button == MouseButtons.Right ? "right" : "left"
    });

    protected override void OnMouseDown(MouseEventArgs e) { Focus(); Mouse("mousePressed", e); }
    protected override void OnMouseUp(MouseEventArgs e) => Mouse("mouseReleased", e);
    protected override void OnMouseMove(MouseEventArgs e) => Mouse("mouseMoved", e);
    /// <summary>
    /// Only vertical wheel steps are sent; deltaX stays 0, unlike the real control, which also
    /// scrolls sideways.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) =>
        Input("Input.dispatchMouseEvent", new { type = "mouseWheel", x = e.X, y = e.Y, deltaX = 0, deltaY = -e.Delta });

    protected override bool IsInputKey(Keys k) => Named.ContainsKey(k & Keys.KeyCode) || base.IsInputKey(k);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (!Named.TryGetValue(e.KeyCode, out var n)) return;
        int m = (e.Alt ? 1 : 0) | (e.Control ? 2 : 0) | (e.Shift ? 8 : 0), vk = (int)e.KeyCode;
        string text = e.KeyCode == Keys.Enter ? "\r" : "";
        Input("Input.dispatchKeyEvent", new { type = text == "" ? "rawKeyDown" : "keyDown", modifiers = m, key = n, code = n, windowsVirtualKeyCode = vk, text });
        Input("Input.dispatchKeyEvent", new { type = "keyUp", modifiers = m, key = n, code = n, windowsVirtualKeyCode = vk, text });
        e.Handled = true;
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        if (!char.IsControl(e.KeyChar)) Input("Input.insertText", new { text = e.KeyChar.ToString() });
    }

    // Closes its page; the browser ends with the last view.
    protected override void Dispose(bool disposing)
    {
        if (disposing && CoreWebView2 != null)
        {
            CoreWebView2.Close();
            CoreWebView2 = null;
        }
        base.Dispose(disposing);
    }
}
