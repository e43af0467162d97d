using System;
using System.IO;

namespace Pelnenex
{
    internal static class Log
    {
        private static readonly object Gate = new object();

        /// <summary>Appends a timestamped line to the log in App.DataDir; never throws.</summary>
        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(App.DataDir);
                    File.AppendAllText(Path.Combine(App.DataDir, "pelnenex.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
