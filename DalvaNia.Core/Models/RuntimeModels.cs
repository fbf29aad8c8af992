/*
 * Plain data classes with no behaviour: application settings, a port configuration that covers
 * serial, network, GPIB and client-style fields, device runtime info, per-control export data and
 * a value delta. String properties in AppSettings and PortConfig start as empty strings or fixed
 * defaults rather than null. Every property in DeviceRuntimeInfo, ControlExportData,
 * DeviceExportData and ControlDelta starts as null or zero, so readers must check them.
 */
using System.Collections.Generic;

namespace DalvaNia.Core.Models
{
    public class AppSettings
    {
        public string Workspace { get; set; } = "NewWorkspace";
        public string WorkspaceId { get; set; } = "";
        /// <summary>
        /// Defaults to 1000, while ChartPoints has no initializer and starts at 0.
        /// </summary>
        public int ResultPoints { get; set; } = 1000;
        public int ChartPoints { get; set; }
        public string NoteBook { get; set; } = "";
        public string NoteTime { get; set; } = "";
        public string DriverPath { get; set; } = "";
        public bool IsOnline { get; set; }
        public string Privilege { get; set; } = "";
    }

    public class PortConfig
    {
        /// <summary>
        /// Empty rather than null by default, so string comparisons on a new instance need no null
        /// check.
        /// </summary>
        public string PortName { get; set; } = "";
        public bool IsEnabled { get; set; }
        public string PortTypeName { get; set; } = "";

        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public string Parity { get; set; } = "";
        public string StopBits { get; set; } = "";
        public string ComName { get; set; } = "";

        public string IP { get; set; } = "";
        public string Port { get; set; } = "";
        public string ReceiveAddress { get; set; } = "";
        /// <summary>
        /// Defaults to "GET" and ReceiveData defaults to true; every other flag in this class
        /// starts false.
        /// </summary>
        public string RequestMethod { get; set; } = "GET";
        public bool ReceiveData { get; set; } = true;

        public string GpibAddress { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string User { get; set; } = "";

        /// <summary>
        /// The minimum and current read/write intervals are plain ints; nothing here keeps
        /// IntervalRead at or above IntervalReadMin.
        /// </summary>
        public int IntervalReadMin { get; set; }
        public int IntervalWriteMin { get; set; }
        public int IntervalRead { get; set; }
        public int IntervalWrite { get; set; }
    }

    public class DeviceRuntimeInfo
    {
        /// <summary>
        /// No initializers here, so Name, the lists and the dictionary are null until assigned.
        /// </summary>
        public string Name { get; set; }
        public string PrimaryPortName { get; set; }
        public bool IsEnabled { get; set; }
        public string Group { get; set; }
        public string Class { get; set; }
        public IReadOnlyList<string> WriteControls { get; set; }
        public IReadOnlyList<string> ReadControls { get; set; }
        public IReadOnlyDictionary<string, string> Parameters { get; set; }
    }

    public class ControlExportData
    {
        public string ControlName { get; set; }
        /// <summary>
        /// Kept separately from Values, so nothing here ties Count to Values.Length.
        /// </summary>
        public int Count { get; set; }
        public double[] Values { get; set; }
    }

    public class DeviceExportData
    {
        public string DeviceName { get; set; }
        public IReadOnlyList<ControlExportData> Controls { get; set; }
    }

    public class ControlDelta
    {
        /// <summary>
        /// A count of values to remove plus a new array to add; both default to 0 and null.
        /// </summary>
        public int RemoveCount { get; set; }
        public double[] NewValues { get; set; }
    }
}
