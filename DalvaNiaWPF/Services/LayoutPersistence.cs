/*
 * Keeps window-layout settings as string key/value pairs in a text file under the user's
 * application data folder. The first Get or Set lazily reads the file into a shared in-memory
 * dictionary. Set changes only memory, and nothing reaches disk until Flush rewrites the whole
 * file from the dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DalvaNiaWPF.Services
{
    public static class LayoutPersistence
    {
        private static readonly string Dir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelsaTor");
        private static readonly string FilePath = Path.Combine(Dir, "layout.txt");

        private static readonly Dictionary<string, string> _cache =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static bool _loaded;

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before reading, so a failed or partial read is never retried and the cache keeps
            // whatever was parsed.
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                string[] lines = File.ReadAllLines(FilePath, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (string.IsNullOrWhiteSpace(line) || line[0] == '#') continue;
                    // Splits at the first '=': "a=b=c" gives key "a" and value "b=c". The key is
                    // trimmed but the value is kept verbatim, and a repeated key keeps its last
                    // value.
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    _cache[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
                }
            }
            catch { }
        }

        public static string Get(string key, string defaultValue = "")
        {
            EnsureLoaded();
            string v;
            return _cache.TryGetValue(key, out v) ? v : defaultValue;
        }

        public static void Set(string key, string value)
        {
            EnsureLoaded();
            _cache[key] = value ?? "";
        }

        public static void Flush()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var sb = new StringBuilder();
                sb.AppendLine("# PelsaTor WPF — saved window layout");
                foreach (var kv in _cache)
                {
                    sb.Append(kv.Key).Append('=').AppendLine(kv.Value);
                }
                // Written as UTF-8 without a byte order mark; any I/O failure is swallowed.
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
