/*
 * Declares native Windows functions used elsewhere in the program. They cover registering and
 * posting window messages, bringing a window to the foreground, setting a DWM window attribute,
 * and setting the thread execution state.
 */
using System;
using System.Runtime.InteropServices;

namespace Pelnenex
{
    internal static class Win32
    {
        /// <summary>PostMessage to this window handle reaches every top-level window.</summary>
        public static readonly IntPtr HwndBroadcast = (IntPtr)0xffff;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string s);
        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int pid);
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int v, int size);
        [DllImport("kernel32.dll")]
        public static extern uint SetThreadExecutionState(uint f);
    }
}
