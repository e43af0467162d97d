using System;
using System.Drawing;
using System.Windows.Forms;

namespace Pelnenex
{
    internal static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(17, 20, 24);
        public static readonly Color Text = Color.FromArgb(230, 233, 237);
        public static readonly Color Muted = Color.FromArgb(139, 148, 158);
        public static readonly Color Red = Color.FromArgb(248, 81, 73);
        public static readonly Color Amber = Color.FromArgb(210, 153, 34);
        public static readonly Color Green = Color.FromArgb(63, 185, 80);

        /// <summary>An image carried in the exe, such as "logo.png"; null when there is none.</summary>
        public static Image Resource(string name)
        {
            using (var s = typeof(Theme).Assembly.GetManifestResourceStream(name))
                return s == null ? null : new Bitmap(Image.FromStream(s));
        }

        /// <summary>Asks for the dark title bar; older Windows ignores it.</summary>
        public static void DarkTitle(Form f)
        {
            // 20 is DWMWA_USE_IMMERSIVE_DARK_MODE.
            int on = 1;
            try { Win32.DwmSetWindowAttribute(f.Handle, 20, ref on, sizeof(int)); }
            catch (Exception) { }
        }
    }
}
