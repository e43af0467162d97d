using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Pelnenex
{
    /// <summary>The user's settings: a plain key=value file in App.DataDir.</summary>
    internal sealed class Settings
    {
        public string Token;
        public bool TrayHintShown;
        // On by default: the shop PC must stay up to answer.
        public bool KeepAwake = true;

        private static string FilePath { get { return Path.Combine(App.DataDir, "settings.txt"); } }

        public static Settings Load()
        {
            var s = new Settings();
            if (!File.Exists(FilePath)) return s;
            try
            {
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    int i = line.IndexOf('=');
                    if (i < 0) continue;
                    string k = line.Substring(0, i), v = line.Substring(i + 1);
                    if (k == "token") s.Token = ValidToken(v) ? v : null;
                    else if (k == "trayHintShown") s.TrayHintShown = v == "1";
                    else if (k == "keepAwake") s.KeepAwake = v == "1";
                }
            }
            catch (Exception e) { Log.Write("configurações: " + e.GetType().Name); }
            return s;
        }

        /// <summary>Throws when the file cannot be written.</summary>
        public void Save()
        {
            Directory.CreateDirectory(App.DataDir);
            File.WriteAllText(FilePath, "token=" + Token + "\ntrayHintShown=" + (TrayHintShown ? "1" : "0") +
                "\nkeepAwake=" + (KeepAwake ? "1" : "0") + "\n");
        }

        /// <summary>A bearer token as RFC 6750 b64token, of a sane length.</summary>
        public static bool ValidToken(string token)
        {
            return token != null && token.Length >= 16 && token.Length <= 4096 &&
                   Regex.IsMatch(token, @"\A[A-Za-z0-9\-._~+/]+=*\z");
        }
    }
}
