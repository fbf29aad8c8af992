/*
 * Exposes the PortWrapper.Port singleton and the static Infos.Info indexes through IPortManager. A
 * device can be listed under several ports. Infos.Info.Device_Port_Index maps a device id to its
 * port names, and the first name is treated as the primary port. Value reads, expression writes
 * and exports all go through that primary port, so each device is reported once. Lookup failures,
 * and thrown exceptions in the try-wrapped methods, yield null, an empty list or a silent return.
 * MessageReceived only fires for ports that were in PortList when Load ran.
 */
using DalvaNia.Core.Interfaces;
using DalvaNia.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalvaNia.Bootstrap.Adapters
{
    public class PortManagerAdapter : IPortManager
    {
        /// <summary>
        /// The names are copied at call time, so later changes to PortList do not show up in the
        /// returned list.
        /// </summary>
        public IReadOnlyList<string> PortNames => new List<string>(PortWrapper.Port.PortList.Keys);

        public bool IsAllOpen => PortWrapper.Port.Is_Open();

        /// <summary>
        /// Only ports whose enable flag is set but which are not open are returned, so disabled
        /// ports never count as disconnected.
        /// </summary>
        public IReadOnlyList<string> GetDisconnectedEnabledPorts()
        {
            var list = new List<string>();
            foreach (var kv in PortWrapper.Port.PortList)
            {
                var port = kv.Value;
                if (port.enable && !port.IsOpen)
                    list.Add(kv.Key);
            }
            return list;
        }
        public long StartTime => PortWrapper.Port.Start_time;

        public void Load()
        {
            PortWrapper.Port.Load();
            // Handlers are attached after PortWrapper.Port.Load, so they reach the ports that
            // loading placed in PortList.
            WireUpMessages();
        }

        public void Unload() => PortWrapper.Port.Dispose();

        public Task OpenAllAsync() => PortWrapper.Port.open();

        public void CloseAll() => PortWrapper.Port.close();

        public void ResetStartTime() => PortWrapper.Port.ResetStartTime();

        public void StepInitial(List<int> loopIndex) => PortWrapper.Port.StepInitial(loopIndex);

        public object GetLastValue(string deviceId, string control)
        {
            try
            {
                // The lookup runs device index, then primary port name, then port, then device,
                // then result list. A miss at any step, or an exception, returns null, so null
                // does not say which step failed.
                if (!Infos.Info.Device_Port_Index.TryGetValue(deviceId, out var ports) || ports.Count == 0)
                    return null;
                var portName = ports[0];
                if (!PortWrapper.Port.PortList.TryGetValue(portName, out var port))
                    return null;
                if (!port.DeviceList.TryGetValue(deviceId, out var device))
                    return null;
                if (!device.ResultList.TryGetValue(control, out var results))
                    return null;
                return results.LastValue();
            }
            catch { return null; }
        }

        public void SetExpression(string deviceId, string control, object value)
        {
            try
            {
                if (!Infos.Info.Device_Port_Index.TryGetValue(deviceId, out var ports) || ports.Count == 0)
                    return;
                var portName = ports[0];
                if (!PortWrapper.Port.PortList.TryGetValue(portName, out var port))
                    return;
                if (!port.DeviceList.TryGetValue(deviceId, out var device))
                    return;

                // The value is always stored. The name is appended to modify_flag only when the
                // value's trimmed text is non-empty. With control "volt" and an empty flag, the
                // flag becomes "\volt/". Setting "volt" again appends a second "\volt/". A null or
                // blank value changes the expression but not the flag.
                device.ExpressionList[control] = value;
                if ((device.ExpressionList[control]?.ToString()?.Trim() ?? "") != "")
                    device.modify_flag = device.modify_flag + "\\" + control + "/";
            }
            catch { }
        }

        public void PollAbortAll()
        {
            foreach (var port in PortWrapper.Port.PortList.Values)
                port.poll_abort();
        }

        public IReadOnlyList<PortRuntimeInfo> GetPortInfos()
        {
            var list = new List<PortRuntimeInfo>();
            foreach (var kv in PortWrapper.Port.PortList)
            {
                var port = kv.Value;
                var devices = new List<DeviceRuntimeInfo>();
                foreach (var dkv in port.DeviceList)
                {
                    // 只顯示首次加入的設備（主埠）
                    if (Infos.Info.Device_Port_Index.TryGetValue(dkv.Key, out var devicePorts)
                        && devicePorts.Count > 0
                        && devicePorts[0] == kv.Key)
                    {
                        // Because only the primary port lists the device, a device indexed under
                        // two ports appears in exactly one PortRuntimeInfo.
                        devices.Add(new DeviceRuntimeInfo
                        {
                            Name = dkv.Key,
                            PrimaryPortName = kv.Key,
                            IsEnabled = dkv.Value.IsEnable,
                            Group = dkv.Value.ParameterList.TryGetValue("group", out var g) ? g : "",
                            Class = dkv.Value.ParameterList.TryGetValue("class", out var c) ? c : "",
                            WriteControls = new List<string>(dkv.Value.WriteControlList),
                            ReadControls = new List<string>(dkv.Value.ReadControlList),
                            Parameters = new Dictionary<string, string>(dkv.Value.ParameterList)
                        });
                    }
                }

                list.Add(new PortRuntimeInfo
                {
                    Name = kv.Key,
                    IsEnabled = port.enable,
                    Intervals = (int[])port.Intervals.Clone(),
                    PrimaryDevices = devices  // 只放主埠的設備
                });
            }
            return list;
        }

        public IReadOnlyList<string> GetDeviceNames(string portName)
        {
            if (!PortWrapper.Port.PortList.TryGetValue(portName, out var port))
                return new List<string>();
            return new List<string>(port.DeviceList.Keys);
        }

        public async Task SetPortEnabledAsync(string portName, bool enabled)
        {
            // An unknown port name returns without error. Disabling only clears the flag and does
            // not close the port, while enabling also awaits Open.
            if (!PortWrapper.Port.PortList.TryGetValue(portName, out var port)) return;
            port.enable = enabled;
            if (enabled)
                await port.Open();
        }

        public void SetDeviceEnabled(string portName, string deviceName, bool enabled)
        {
            if (!PortWrapper.Port.PortList.TryGetValue(portName, out var port)) return;
            if (!port.DeviceList.TryGetValue(deviceName, out var device)) return;
            device.setEnable(enabled);
        }

        public void SetPortInterval(string portName, bool isRead, int intervalMs)
        {
            if (!PortWrapper.Port.PortList.TryGetValue(portName, out var port)) return;
            // Slot 2 holds the read interval and slot 3 the write interval. Other slots are
            // untouched, and poll_change runs only after the new value is in the array.
            port.Intervals[isRead ? 2 : 3] = intervalMs;
            port.poll_change();
        }

        public IReadOnlyList<string> GetGroupControls(string group)
        {
            // The group's control list is copied, so callers cannot change Infos.Info.GroupList
            // through the result.
            if (Infos.Info.GroupList.TryGetValue(group, out var controls))
                return new List<string>(controls);
            return new List<string>();
        }

        public double[] GetControlAllValues(string deviceId, string control)
        {
            try
            {
                if (!Infos.Info.Device_Port_Index.TryGetValue(deviceId, out var ports) || ports.Count == 0) return null;
                if (!PortWrapper.Port.PortList.TryGetValue(ports[0], out var port)) return null;
                if (!port.DeviceList.TryGetValue(deviceId, out var device)) return null;
                if (!device.ResultList.TryGetValue(control, out var results)) return null;
                return results.real.ToArray();
            }
            catch { return null; }
        }

        public ControlDelta GetControlNewValues(string deviceId, string control)
        {
            try
            {
                if (!Infos.Info.Device_Port_Index.TryGetValue(deviceId, out var ports) || ports.Count == 0) return null;
                if (!PortWrapper.Port.PortList.TryGetValue(ports[0], out var port)) return null;
                if (!port.DeviceList.TryGetValue(deviceId, out var device)) return null;
                if (!device.ResultList.TryGetValue(control, out var results)) return null;
                // LastReals and RemoveCount are read one after the other and packed into one
                // object. Null follows the same lookup chain as GetLastValue.
                return new ControlDelta { NewValues = results.LastReals(), RemoveCount = results.RemoveCount };
            }
            catch { return null; }
        }

        public string GetPrimaryPort(string deviceName)
        {
            var ok = Infos.Info.Device_Port_Index.TryGetValue(deviceName, out var ports);
            // Returns null when the device is not indexed or its port list is empty.
            return (ok && ports.Count > 0) ? ports[0] : null;
        }

        public IReadOnlyList<DeviceExportData> GetPrimaryDeviceExportData()
        {
            var list = new List<DeviceExportData>();
            foreach (var pkv in PortWrapper.Port.PortList)
            {
                var port = pkv.Value;
                foreach (var dkv in port.DeviceList)
                {
                    var deviceName = dkv.Key;
                    var device = dkv.Value;
                    var ok = Infos.Info.Device_Port_Index.TryGetValue(deviceName, out var primaryPorts);
                    // Entries on non-primary ports are skipped, so each device is exported once.
                    // Only read controls and time controls from its ResultList are included.
                    if (!ok || primaryPorts.Count == 0) continue;
                    if (primaryPorts[0] != pkv.Key) continue;

                    var controls = new List<ControlExportData>();
                    foreach (var ctrlKv in device.ResultList)
                    {
                        var ctrl = ctrlKv.Key;
                        var results = ctrlKv.Value;
                        if (device.IsReadControl(ctrl) || device.IsTime(ctrl))
                        {
                            controls.Add(new ControlExportData
                            {
                                ControlName = ctrl,
                                Count = results.Count,
                                Values = results.real.ToArray()
                            });
                        }
                    }
                    list.Add(new DeviceExportData { DeviceName = deviceName, Controls = controls });
                }
            }
            return list;
        }
        public event Action<string> MessageReceived;

        private void WireUpMessages()
        {
            foreach (var port in PortWrapper.Port.PortList.Values)
            {
                // The message is turned into text with ToString; a null message is passed on as
                // null.
                port.ShowMsg += msg => MessageReceived?.Invoke(msg?.ToString());
            }
        }
    }
}
