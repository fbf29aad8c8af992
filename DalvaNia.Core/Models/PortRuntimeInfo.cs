/*
 * Carries a port's name, enabled flag, interval array and primary device list as settable
 * properties.
 */
using System.Collections.Generic;

namespace DalvaNia.Core.Models
{
    public class PortRuntimeInfo
    {
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public int[] Intervals { get; set; }
        public IReadOnlyList<DeviceRuntimeInfo> PrimaryDevices { get; set; }
    }
}
