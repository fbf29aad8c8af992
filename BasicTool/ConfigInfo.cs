using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BasicTool
{
    /// <summary>
    /// Per-user settings kept on disk, in the same per-user folder as the WPF side's layout
    /// file. Every read goes to the file, so what one window or a restart wrote is what the
    /// next read sees.
    /// </summary>
    public static class ConfigInfo
    {
        private static readonly object fileLock = new object();

        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelsaTor", "config.xml"); }
        }

        private static Dictionary<string, string> Read()
        {
            if (!File.Exists(FilePath))
                return new Dictionary<string, string>();
            return XDocument.Load(FilePath).Root.Elements("item").ToDictionary(e => (string)e.Attribute("key"), e => e.Value);
        }

        public static string GetConfigValue(string key)
        {
            lock (fileLock)
            {
                return Read().TryGetValue(key, out string value) ? value : "";
            }
        }

        public static void SetConfigValue(string key, string value)
        {
            lock (fileLock)
            {
                Dictionary<string, string> values = Read();
                values[key] = value ?? "";
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                new XElement("settings", values.Select(kv => new XElement("item", new XAttribute("key", kv.Key), kv.Value))).Save(FilePath);
            }
        }
    }
}
