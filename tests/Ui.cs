using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelnenex.Tests
{
    /// <summary>Runs a form on its own UI thread and reads it there, as a person would see it.</summary>
    internal static class Ui
    {
        // One UI thread for the whole run: Mono's WinForms keeps posting to the first one it saw.
        private static readonly Control Pump = StartPump();

        private static Control StartPump()
        {
            Control c = null;
            var ready = new ManualResetEventSlim();
            var t = new Thread(() => { c = new Control(); c.CreateControl(); ready.Set(); Application.Run(); });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            ready.Wait();
            return c;
        }

        public static T Show<T>(Func<T> make) where T : Form
        {
            return (T)Pump.Invoke(new Func<T>(() => { var f = make(); f.Show(); return f; }));
        }

        /// <summary>Runs on the UI thread, where MainForm runs the Bridge.</summary>
        public static void Run(Action a) { Pump.Invoke(a); }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>Reads on the UI thread through the pump: under Mono a form's own Invoke can wait there
        /// for a later event.</summary>
        public static T Read<T>(Func<T> f) { return (T)Pump.Invoke(f); }

        public static void Until(Func<bool> ok, int ms = 60000, Func<string> why = null)
        {
            var sw = Stopwatch.StartNew();
            while (!ok())
            {
                Assert.True(sw.ElapsedMilliseconds < ms, "timed out" + (why == null ? "" : ": " + why()));
                Thread.Sleep(100);
            }
        }
    }
}
