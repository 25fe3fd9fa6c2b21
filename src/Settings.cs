/*
 * Loads the key=value pairs once, when the class is first used, and rewrites the whole file from
 * the in-memory dictionary on every Set. Typed properties wrap Get and Set with their defaults.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalneDex
{
    // configurações em launcher.ini (chave=valor) na pasta do jogo, gravadas a cada Set
    internal static class Settings
    {
        // o launcher fica na pasta do jogo
        public static readonly string Dir = Path.GetDirectoryName(typeof(Settings).Assembly.Location);
        /// <summary>
        /// Static fields initialize in textual order, so IniFile must stay above Values or Load
        /// would run with a null path.
        /// </summary>
        static readonly string IniFile = Path.Combine(Dir, "launcher.ini");
        static readonly Dictionary<string, string> Values = Load();

        static Dictionary<string, string> Load()
        {
            var values = new Dictionary<string, string>();
            if (File.Exists(IniFile))
            {
                foreach (string line in File.ReadAllLines(IniFile))
                {
                    int eq = line.IndexOf('=');
                    // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c"; lines
                    // with no '=' or starting with it are skipped, and a later duplicate key wins.
                    if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            }
            return values;
        }

        public static string Get(string key, string def)
        {
            string value;
            return Values.TryGetValue(key, out value) ? value : def;
        }

        public static void Set(string key, string value)
        {
            Values[key] = value;
            // Only parsed pairs are written back, so skipped lines from the old file are lost on
            // the first Set.
            File.WriteAllLines(IniFile, Values.Select(p => p.Key + "=" + p.Value));
        }

        public static bool RememberId
        {
            // A missing key counts as on; any stored value other than "1" counts as off.
            get { return Get("RememberId", "1") == "1"; }
            set { Set("RememberId", value ? "1" : "0"); }
        }

        public static string DisplayMode
        {
            // The default is the key of Modes[3], the sharp upscaler mode.
            get { return Get("DisplayMode", Upscaler.Modes[3][0]); }
            set { Set("DisplayMode", value); }
        }

        public static string SiteUrl
        {
            // There is no setter; other code changes the address through Set("SiteUrl", ...).
            get { return Get("SiteUrl", "http://localhost:8080"); }
        }
    }
}
