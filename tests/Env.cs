using System;
using System.IO;

namespace Pelnenex.Tests
{
    /// <summary>Points the program's per-user folders at a scratch home before App is first read.</summary>
    internal static class Env
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "pelnenex-tests-" + Guid.NewGuid().ToString("N"));

        public static void Init()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        }
    }
}
