/*
 * Exposes the static Info configuration store through IConfigRepository. The constructor relays
 * Info's file-path-changed event as this instance's FilePathChanged. Settings and PortConfigs
 * build new objects from Info.InfoList and Info.PortInfoList on every read. A key that is missing,
 * or an integer that fails to parse, leaves that AppSettings property at its default. Nothing done
 * to the returned objects is written back to Info.
 */
using DalvaNia.Core.Interfaces;
using DalvaNia.Core.Models;
using Infos;
using System;
using System.Collections.Generic;
using System.Xml;

namespace DalvaNia.Bootstrap.Adapters
{
    public class ConfigRepositoryAdapter : IConfigRepository
    {
        public ConfigRepositoryAdapter()
        {
            // Info is static, so its event keeps a reference to this adapter for as long as the
            // handler stays attached.
            Info.InfoFilePathChanged += OnInfoFilePathChanged;
        }

        public string FilePath => Info.InfoFilePath;
        /// <summary>
        /// After Reset, InfoXml is a new empty document whose OuterXml is "", so IsLoaded turns
        /// false even while FilePath still holds a path.
        /// </summary>
        public bool IsLoaded => !string.IsNullOrEmpty(Info.InfoFilePath) && Info.InfoXml != null && Info.InfoXml.OuterXml != "";
        /// <summary>
        /// Unlike Settings.Workspace, which keeps the AppSettings default when the key is absent,
        /// this property falls back to "NewWorkspace".
        /// </summary>
        public string Workspace => Info.InfoList.TryGetValue("workspace", out var v) ? v : "NewWorkspace";

        public void RecallFilePath() => Info.RecallInfoFileName();
        public void ChooseFilePath() => Info.LoadInfoFileName();
        public void Reset() => Info.InfoXml = new XmlDocument();

        public AppSettings Settings
        {
            get
            {
                var settings = new AppSettings();
                TryGet("workspace", v => settings.Workspace = v);
                TryGet("_workspace", v => settings.WorkspaceId = v);
                // A value such as "250" sets 250, while "abc" fails int.TryParse and leaves the
                // default.
                TryGetInt("resultpoints", v => settings.ResultPoints = v);
                TryGetInt("chartpoints", v => settings.ChartPoints = v);
                // Only "true" in any letter case gives true; a present key with "1" or "yes" sets
                // false explicitly.
                TryGet("isonline", v => settings.IsOnline = string.Equals(v, "true", StringComparison.OrdinalIgnoreCase));
                TryGet("notebook", v => settings.NoteBook = v);
                TryGet("notetime", v => settings.NoteTime = v);
                TryGet("driverpath", v => settings.DriverPath = v);
                TryGet("privilege", v => settings.Privilege = v);
                return settings;
            }
        }

        public IReadOnlyDictionary<string, PortConfig> PortConfigs
        {
            get
            {
                // Entries are keyed by p.port_name rather than by the source key, so two entries
                // with the same port_name leave only the one enumerated last.
                var result = new Dictionary<string, PortConfig>();
                foreach (var kvp in Info.PortInfoList)
                {
                    var p = kvp.Value;
                    result[p.port_name] = new PortConfig
                    {
                        PortName = p.port_name,
                        PortTypeName = p.port_type,
                        IsEnabled = p.enable,
                        ComName = p.com_name,
                        BaudRate = p.baud_rate,
                        IP = p.ip,
                        Port = p.port,
                        ReceiveAddress = p.receiveaddr,
                        RequestMethod = p.request_method,
                        ReceiveData = p.receive_data,
                        GpibAddress = p.gpibaddress,
                        ClientName = p.clientname,
                        User = p.user,
                        IntervalReadMin = p.interval_read_min,
                        IntervalWriteMin = p.interval_write_min,
                        IntervalRead = p.interval_read,
                        IntervalWrite = p.interval_write
                    };
                }
                return result;
            }
        }

        public void Load(string path) => Info.Load(path);
        public void Reload() => Info.ReLoadFile();

        public event Action FilePathChanged;

        /// <summary>
        /// Raising with ?.Invoke means a path change with no subscribers does nothing.
        /// </summary>
        private void OnInfoFilePathChanged() => FilePathChanged?.Invoke();

        /// <summary>
        /// When the key is absent the setter is never called, so the target keeps its current
        /// value.
        /// </summary>
        private static void TryGet(string key, Action<string> setter)
        {
            if (Info.InfoList.TryGetValue(key, out var v))
                setter(v);
        }

        private static void TryGetInt(string key, Action<int> setter)
        {
            if (Info.InfoList.TryGetValue(key, out var v) && int.TryParse(v, out var i))
                setter(i);
        }
    }
}
