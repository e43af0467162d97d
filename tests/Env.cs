using System;
using System.IO;
using System.Reflection;

namespace Pelnenex.Tests
{
    /// <summary>Points the program's per-user folders (data, install, registry, desktop) at a scratch home.</summary>
    internal static class Env
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "pelnenex-tests-" + Guid.NewGuid().ToString("N"));

        public static void Init()
        {
            // The test host is not in this folder, so Mono would take its own System.Windows.Forms from
            // the GAC: the copy with the DPI members (stubs/winforms-dpi) is loaded first.
            if (Type.GetType("Mono.Runtime") != null)
                Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(Env).Assembly.Location), "System.Windows.Forms.dll"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        }
    }
}
