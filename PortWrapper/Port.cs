/*
 * Builds and runs the communication ports described in the loaded configuration. Each port wraps
 * one transport object, chosen by port type, plus the devices that talk through it. Load creates
 * one Port per configured entry and stores it in the static PortList. Each constructor either
 * reuses a device already built by an earlier port or creates a new one, and wires the driver's
 * outgoing data to SendData and the transport's incoming data to receiver. open then resets device
 * results, opens each enabled port and starts two timers that write and read device values using
 * milliseconds elapsed since the shared Start_time, with every transport call made by reflection
 * on member names.
 */
using System;
using System.Reflection;
using System.Xml;
using Interface;
using Infos;
using BasicTool;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Devices;
using static Infos.Info;

namespace PortWrapper {
    public class Port {
        /// <summary>
        /// Loaded once per process; device classes are looked up in it by the name "Devices." plus
        /// the configured type.
        /// </summary>
        private static Assembly devices = Assembly.Load("Devices");
        /// <summary>
        /// Keyed by port name and filled by Load in configuration order, which matters because each
        /// constructor looks here for devices already built by earlier ports.
        /// </summary>
        public static Dictionary<string, Port> PortList = new Dictionary<string, Port>();
        public event ShowMsgHandle ShowMsg;
        public string PortName = "";
        /// <summary>
        /// The transport object; it is only reached by reflection on its Open, Close, Dispose,
        /// Write, Read and IsOpen members, so any type placed here needs members with those names.
        /// </summary>
        public object entity;
        public string PortType;
        public bool enable;
        /// <summary>
        /// Values are in milliseconds: index 0 is the minimum read interval, 1 the minimum write
        /// interval (also the pause between device operations), 2 the read polling period and 3 the
        /// write polling period. The same array object is handed to devices created by this port,
        /// so later changes are seen by them.
        /// </summary>
        public int[] Intervals = new int[] { 1000, 1000, 1000, 1000 };
        public Dictionary<string, Device> DeviceList = new Dictionary<string, Device>();
        private System.Threading.Timer pollset;
        private System.Threading.Timer pollget;
        public int readControlCount;
        public int writeControlCount;
        public bool IsOpen {
            get { return (bool)entity.GetType().GetProperty("IsOpen").GetValue(entity); }
        }
        /// <summary>
        /// Set by a poll callback while its pass runs, so an overlapping timer tick returns at once
        /// instead of starting a second pass; pollLock makes the check-and-set atomic.
        /// </summary>
        private bool PollSet_Occupied;
        private bool PollGet_Occupied;
        private readonly object pollLock = new object();

        /// <summary>
        /// Milliseconds since 1601 UTC, shared by all ports, so every poll_start and ResetStartTime
        /// overwrites it for every port.
        /// </summary>
        public static long Start_time { get; private set; }

        public Port(Info.PortInfo portinfo) {
            switch (portinfo.port_type) {
                case "SerialPort":
                    entity = new Interface.SerialPort {
                        PortName = portinfo.com_name,
                        BaudRate = portinfo.baud_rate,
                        Parity = portinfo.parity,
                        DataBits = portinfo.data_bits,
                        StopBits = portinfo.stop_bits
                    };
                    break;
                case "SocketPort":
                    entity = new Interface.SocketPort {
                        IP = portinfo.ip,
                        port = portinfo.port
                    };
                    break;
                case "WebSocketPort":
                    entity = new Interface.WebSocketPort {
                        IP = portinfo.ip,
                        port = portinfo.port
                    };
                    break;
                case "LabElfPort":
                    entity = new Interface.LabElfPort {
                        clientName = portinfo.clientname,
                        user = portinfo.user
                    };
                    break;
                case "YouRenPort": // a YouRen gateway's UART: a TCP server passing the bytes to its serial line
                case "TcpPort":
                    entity = new Interface.TcpPort {
                        IP = portinfo.ip,
                        port = portinfo.port
                    };
                    break;
                case "UdpPort":
                    entity = new Interface.UdpPort {
                        IP = portinfo.ip,
                        port = portinfo.port
                    };
                    break;
                case "GPIB-USB":
                    // Only the text from the fifth character up to the first space is parsed,
                    // split on "::" into board, primary and secondary address. For "ABCD0::12::3
                    // X", idx1 is 12 and idx2 is 5, giving "0::12::3" and addresses 0, 12 and 3.
                    // Without a space after the first "::", a default GPIB_USB is used.
                    int idx1 = portinfo.gpibaddress.IndexOf(' ');
                    int idx2 = portinfo.gpibaddress.IndexOf("::");
                    if (idx1 > idx2 && idx2 > 0) {
                        string[] addresses = portinfo.gpibaddress.Substring(4, idx1 - 4).Split(new string[] { "::" }, StringSplitOptions.None);
                        entity = new Interface.GPIB_USB {
                            BoardAddress = int.Parse(addresses[0]),
                            PrimaryAddress = int.Parse(addresses[1]),
                            SecondaryAddress = int.Parse(addresses[2])
                        };
                    } else {
                        entity = new Interface.GPIB_USB();
                    }
                    break;
                case "SocketPort3":
                    entity = new Interface.SocketPort3 {
                        IP = portinfo.ip,
                        port = portinfo.port
                    };
                    break;
                case "WebrequestPort":
                    entity = new Interface.WebrequestPort {
                        IP = portinfo.ip,
                        port = portinfo.port,
                        ReceiveData = portinfo.receive_data,
                        RequestMethod = portinfo.request_method
                    };
                    break;
                case "DuplexWebrequest":
                    entity = new Interface.DuplexWebrequest {
                        IP = portinfo.ip,
                        port = portinfo.port,
                        ReceiveData = portinfo.receive_data,
                        RequestMethod = portinfo.request_method,
                        ReceiveAddr = portinfo.receiveaddr
                    };
                    break;
                case "VirtualPort":
                    entity = new Interface.VirtualPort();
                    break;

            }

            this.PortName = portinfo.port_name;
            this.PortType = portinfo.port_type;
            this.enable = portinfo.enable;
            Intervals[0] = portinfo.interval_read_min;
            Intervals[1] = portinfo.interval_write_min;
            Intervals[2] = portinfo.interval_read;
            Intervals[3] = portinfo.interval_write;
            // Routes the transport's DataReceive event to the private receiver method.
            entity.EventBinding("DataReceive", this, "receiver");
            foreach (XmlNode item in Info.DeviceInfoList[this.PortName].Values) {
                // 檢查是否已存在其他port的device與此重複,有則從list加入,否則新建
                Type deviceType = devices.GetType("Devices." + item[Info.KWs["type"]].InnerText);
                // A device may be listed under several ports. If an already-built port holds it,
                // the same instance is shared and its driver also sends through this port, but it
                // keeps the Intervals and message subscription it got when first created.
                foreach (string port in Info.Device_Port_Index[item.Name]) {
                    if (Port.PortList.ContainsKey(port) && Port.PortList[port].DeviceList.ContainsKey(item.Name)) {
                        DeviceList.Add(item.Name, Port.PortList[port].DeviceList[item.Name]);
                        this.DeviceList[item.Name].Driver.EventBinding("SendData", this, "SendData");
                        break;
                    }
                }
                if (!DeviceList.ContainsKey(item.Name)) {
                    Device d = (Device)Activator.CreateInstance(deviceType, item);
                    d.Driver.EventBinding("SendData", this, "SendData");

                    // Lets a driver read (CrossRef) or set (CrossCtrl) controls of other devices.
                    d.Driver.DelegateBinding("CrossRef", this, "CrossRef");
                    d.Driver.DelegateBinding("CrossCtrl", this, "CrossCtrl");
                    d.ShowMsg += _ShowMsg;
                    d.Intervals = this.Intervals;
                    DeviceList.Add(item.Name, d);
                }
            }
        }
        private void _ShowMsg(object msg) {
            ShowMsg?.Invoke(msg);
        }

        private void receiver(object sender) {
            // Read is called once on the event thread, and that single data object is handed to
            // every enabled driver on a thread-pool task, so the transport's event handler isn't
            // held up by parsing.
            object data = sender.GetType().GetMethod("Read", new Type[] { }).Invoke(sender, null);
            Task.Run(() => {
                foreach (Device d in this.DeviceList.Values) {
                    if (d.IsEnable) {
                        d.Driver.GetType().GetMethod("receiver").Invoke(d.Driver, new object[] { data });
                    }
                }
            });
        }

        /// <summary>
        /// Disabled ports are ignored, so an empty PortList, or one holding only disabled ports,
        /// returns true.
        /// </summary>
        public static bool Is_Open() {
            bool allOpen = true;
            foreach (KeyValuePair<string, Port> item in Port.PortList) {
                if (!item.Value.IsOpen && item.Value.enable) allOpen = false;
            }
            return allOpen;
        }

        public static void Load() {

            foreach (PortInfo port in Info.PortInfoList.Values) {
                // Dictionary.Add throws if two entries share a port name.
                PortList.Add(port.port_name, new Port(port));
            }
        }

        /// <summary>
        /// Only empties the list; it neither closes transports nor stops timers, so close should
        /// come first.
        /// </summary>
        public static void Dispose() {
            PortList.Clear();
        }

        public async static Task open() {
            // Ports are opened one after another. Result lists are reset on every port's devices,
            // including disabled ports, and a device shared by several ports is reset once per
            // port.
            foreach (Port port in PortList.Values) {
                // 初始化設備結果
                foreach (Device device in port.DeviceList.Values) {
                    device.ResultList_initial();
                }
                if (port.enable && !port.IsOpen) {
                    await port.Open();
                    port.poll_start();
                }
            }
        }

        public static void close() {
            foreach (Port port in PortList.Values) {
                try {
                    port.Close();
                } catch (Exception ex) {
                    // A failure in one port is reported through that port's ShowMsg, and the loop
                    // continues with the rest.
                    port.ShowMsg?.Invoke("Port.close: "+ ex.Message);
                }
            }

            if (WebTool.NetConfigChanged) {
                WebTool.ResetNetConfig();
            }

        }

        public static void StepInitial(List<int> LoopIndex) {
            foreach (Port port in Port.PortList.Values) {
                port.stepInitial(LoopIndex);
            }
        }

        public static void ResetStartTime() {
            // ToFileTimeUtc counts 100 ns ticks, so dividing by TicksPerMillisecond (10000) yields
            // milliseconds.
            Start_time = DateTime.Now.ToFileTimeUtc() / TimeSpan.TicksPerMillisecond;
        }

        public async Task Open() {
            try {
                if (!this.enable)
                    return;
                if (!IsOpen) {
                    // The transport's Open may be synchronous or return a Task; its return type
                    // decides whether it is awaited.
                    if (this.entity.GetType().GetMethod("Open").ReturnType.ToString() == "System.Threading.Tasks.Task") {
                        await (Task)this.entity.GetType().GetMethod("Open").Invoke(entity, null);
                    } else {
                        this.entity.GetType().GetMethod("Open").Invoke(entity, null);
                    } 
                    if ((bool)this.entity.GetType().GetProperty("IsOpen").GetValue(entity, null)) {
                        foreach (KeyValuePair<string, Device> device in DeviceList) {
                            // Only the first port listed for a device initializes it (and ends it
                            // in Close), so a shared device isn't initialized twice. Each
                            // initialization is followed by a pause of Intervals[1] ms.
                            if (Info.Device_Port_Index[device.Key].IndexOf(this.PortName) == 0 && device.Value.IsEnable) {
                                device.Value.initial();
                                Thread.Sleep(Intervals[1]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                this.ShowMsg?.Invoke("port_open: " + this.PortName + " " + ex.Message);
            }
        }

        public void Close() {
            if (this.IsOpen) {
                foreach (KeyValuePair<string, Device> device in DeviceList) {
                    // The pause before each end spaces consecutive writes by the minimum write
                    // interval. A device failure is reported and doesn't stop the other devices
                    // from ending or the transport from closing.
                    if (Info.Device_Port_Index[device.Key].IndexOf(this.PortName) == 0 && device.Value.IsEnable) {
                        Thread.Sleep(Intervals[1]);
                        try { device.Value.end(); }
                        catch (Exception ex) {
                            ShowMsg?.Invoke(device.Key + " end() " + ex.Message);
                        }
                    }
                }
                // Close then Dispose, with short pauses after each.
                this.entity.GetType().GetMethod("Close").Invoke(entity, null);
                Thread.Sleep(10);
                this.entity.GetType().GetMethod("Dispose").Invoke(entity, null);
                Thread.Sleep(10);
            }
        }

        public void SendData(object data) {
            // Only a serial port drops writes while closed; other transports are attempted, and
            // any failure goes to the catch.
            if (this.PortType == "SerialPort" && !this.IsOpen) return;
            try {
                // Byte arrays are written whole with Write(byte[], 0, length) and strings with
                // Write(string); data of any other type is silently dropped.
                switch (data.GetType().ToString()) {
                    case "System.Byte[]":
                        this.entity.GetType().GetMethod("Write", new Type[] { typeof(byte[]), typeof(int), typeof(int) }).Invoke(entity, new object[] { (byte[])data, 0, ((byte[])data).Length });
                        break;
                    case "System.String":
                        this.entity.GetType().GetMethod("Write", new Type[] { typeof(string) }).Invoke(entity, new object[] { (string)data });
                        break;
                }
            } catch (Exception ex) {
                this.ShowMsg?.Invoke("Port_SendData: " + ex.Message);
                // After a failed write the transport is closed and disposed, so later IsOpen
                // checks see it as closed.
                this.entity.GetType().GetMethod("Close").Invoke(entity, null);
                Thread.Sleep(10);
                this.entity.GetType().GetMethod("Dispose").Invoke(entity, null);
                Thread.Sleep(10);
            }
        }
        /// <summary>
        /// Reads the last result of another device's control through that device's first listed
        /// port. Any lookup failure, such as an unknown device, port or control, yields null.
        /// </summary>
        public object CrossRef(string device, string control) {
            try {
                return Port.PortList[Info.Device_Port_Index[device][0]].DeviceList[device].ResultList[control].LastValue();
            } catch {
                return null;
            }
        } 
        /// <summary>
        /// Stores the new expression on the target device. If it isn't blank, a marker such as
        /// "\Volt/" for control Volt is appended to modify_flag so the device knows that control
        /// changed.
        /// </summary>
        public void CrossCtrl(string device, string control,object value) {
            Device d = Port.PortList[Info.Device_Port_Index[device][0]].DeviceList[device];
            d.ExpressionList[control] = value;
            if (d.ExpressionList[control].ToString().Trim() != "")
                d.modify_flag += "\\" + control + "/";
        }
        public void stepInitial(List<int> LoopIndex) {
            foreach (Device d in DeviceList.Values) {
                d.stepInitial(Start_time, LoopIndex);
            }
        }
        public void poll_start() {
            // Resets the shared start time for all ports and clears device step state before the
            // timers fire. Both timers have due time 0, so the first set and get passes run
            // immediately.
            Start_time = DateTime.Now.ToFileTimeUtc() / TimeSpan.TicksPerMillisecond;
            stepInitial(new List<int>());
            pollset = new System.Threading.Timer(new System.Threading.TimerCallback(PollSetCallback), null, 0, Intervals[3]);
            pollget = new System.Threading.Timer(new System.Threading.TimerCallback(PollGetCallback), null, 0, Intervals[2]);
        }
        public void poll_change() {
            // New periods take effect after one full period rather than at once.
            pollset?.Change(Intervals[3], Intervals[3]);
            pollget?.Change(Intervals[2], Intervals[2]);
        }
        public void poll_abort() {
            pollset?.Dispose();
            pollget?.Dispose();
            pollset = null;
            pollget = null;
            // Resets the busy flags so the timers created by the next poll_start begin their
            // passes even if an earlier pass had left a flag set.
            PollSet_Occupied = false;
            PollGet_Occupied = false;
        }
        private void PollSetCallback(object state) {
            // Set and get passes use separate flags, so a set pass and a get pass can run at the
            // same time on different timer threads.
            lock (pollLock) {
                if (PollSet_Occupied) return;
                PollSet_Occupied = true;
            }
            // The time is taken once per pass, so every device gets the same elapsed milliseconds.
            // Each SetValue is followed by an Intervals[1] pause, so a pass over n enabled devices
            // lasts at least n times that pause.
            long time = DateTime.Now.ToFileTimeUtc() / TimeSpan.TicksPerMillisecond;
            foreach (Device device in DeviceList.Values) {
                if (device.IsEnable) {
                    try {
                        device.SetValue(time - Start_time);
                        Thread.Sleep(Intervals[1]);
                    } catch (Exception ex) {
                        ShowMsg?.Invoke("Port_PollSet: " + ex.Message);
                    }
                }
            }
            // Cleared without the lock; ticks that arrived during the pass have already returned,
            // so no pass is queued behind this one.
            PollSet_Occupied = false;
        }

        private void PollGetCallback(object state) {
            lock (pollLock) {
                if (PollGet_Occupied) return;
                PollGet_Occupied = true;
            }
            long time = DateTime.Now.ToFileTimeUtc() / TimeSpan.TicksPerMillisecond;
            foreach (Device device in DeviceList.Values) {
                if (device.IsEnable) {
                    try {
                        // Unlike the set pass, devices are read back-to-back with no pause.
                        device.GetValue(time - Start_time);
                    } catch (Exception ex) {
                        ShowMsg?.Invoke("Port_PollGet: " + ex.Message);
                    }
                }
            }
            PollGet_Occupied = false;
        }
    }
    /// <summary>
    /// Signature shared by Port.ShowMsg and the device message events forwarded to it.
    /// </summary>
    public delegate void ShowMsgHandle(object ex);
}
