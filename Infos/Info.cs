/*
 * Reads a workspace configuration XML rooted at SysInfo and turns it into static lookup tables for
 * global settings, ports, devices, device classes, groups and driver source text. The file path is
 * set through Load, LoadInfoFileName, RecallInfoFileName or SetInfoFileName, and only the last
 * three raise InfoFilePathChanged. ReLoadFile then parses the file into InfoXml, and RefreshLists
 * clears every table and rebuilds it from that document. Element names are found through KWs,
 * which the static constructor fills before any member of Info is first used. All state is shared
 * and static, so a rebuild replaces the tables that every reader sees.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using BasicTool;
using DalvaNia.Core.Models.ConfigEditor;
using System.IO.Ports;

namespace Infos
{
    /// <summary>
    /// Signature of the handlers raised after InfoFilePath is changed by the file dialog, the
    /// recalled setting or SetInfoFileName; Load changes the path without raising it.
    /// </summary>
    public delegate void InfoFilePathChangedHandle();
    /// <summary>
    /// Holds every loaded table as static state, so two workspaces cannot be loaded side by side.
    /// </summary>
    public class Info
    {
        /// <summary>
        /// Prefix for every XPath query, so sections are read as "SysInfo/Info", "SysInfo/PortInfo"
        /// and "SysInfo/DeviceInfo" from the document node.
        /// </summary>
        public static readonly string root = "SysInfo/";   
        /// <summary>The product's name, as the WPF front end's window title starts.</summary>
        public static readonly string ProductName = "DalvaNia";
        /// <summary>
        /// The one parsed document. ReLoadFile replaces its content, RefreshLists reads it, and
        /// RefreshLists may add a _Workspace element and write the document back to disk.
        /// </summary>
        public static XmlDocument InfoXml = new XmlDocument();
        /// <summary>
        /// Only the methods in this class set it. It starts empty until a path is loaded, recalled
        /// or chosen.
        /// </summary>
        public static string InfoFilePath { get; private set; } = "";
        /// <summary>The file InfoXml is read from and saved to: the workspace file, or the config.xml of a .lab where ConfigDocument extracts it.</summary>
        public static string InfoXmlPath
        {
            // Recomputed on every read, so ExtractLab runs each time the path is asked for. The
            // suffix test ignores case: "a.LAB" is extracted, while "a.xml" is returned as it is.
            get { return InfoFilePath.EndsWith(".lab", StringComparison.OrdinalIgnoreCase) ? ConfigDocument.ExtractLab(InfoFilePath) : InfoFilePath; }
        }

        /// <summary>
        /// Raised only after the path is stored. No handler is called when the dialog is cancelled.
        /// </summary>
        public static event InfoFilePathChangedHandle InfoFilePathChanged;

        //系统信息
        public static Dictionary<string, string> KWs { get; private set; } = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the lowercased names of the Info children. After RefreshLists it holds
        /// "workspace" and "_workspace".
        /// </summary>
        public static Dictionary<string, string> InfoList = new Dictionary<string, string>();
        //需要连接的共享设备端口对应的索引 索引关系在下面获得
        public static Dictionary<string, List<string>> Device_Port_Index = new Dictionary<string, List<string>>();

        //端口信息
        public struct PortInfo
        {
            //串口参数
            public string port_name;//串口名称                 
            /// <summary>
            /// Decides which of the fields below RefreshLists fills. The fields belonging to other
            /// port types keep their default values.
            /// </summary>
            public string port_type;//端口类型

            public bool enable;//设备是否可用
            public string ip;//端口号对应ip
            public string port;//端口号对应地址
            /// <summary>
            /// Filled only for DuplexWebrequest ports.
            /// </summary>
            public string receiveaddr;
            public string gpibaddress;//gpib地址
            public string request_method;//webrequest方法
            public bool receive_data;//webrequest是否解析数据
            //串口
            public string com_name;//串口名称
            public int baud_rate;//波特率
            public Parity parity;//校验位设置
            public int data_bits;//数据位
            public StopBits stop_bits;//停止位
            //服务器特性
            public string clientname;
            public string user;//用户名
            /// <summary>
            /// The four interval fields are parsed for every port type, so each must be present as
            /// an integer element.
            /// </summary>
            public int interval_read_min;//自动刷新时间间隔
            public int interval_write_min;//自动刷新时间间隔
            public int interval_read;//自动刷新时间间隔
            public int interval_write;//自动刷新时间间隔

        }

        //各端口信息
        public static Dictionary<string, PortInfo> PortInfoList = new Dictionary<string, PortInfo>();

        //各共享设备信息
        public static Dictionary<string, Dictionary<string, XmlNode>> DeviceInfoList = new Dictionary<string, Dictionary<string, XmlNode>>();

        //各组设备信息
        public static Dictionary<string, string[]> GroupList = new Dictionary<string, string[]>();

        //各类设备信息
        public static Dictionary<string, List<string>> ClassList = new Dictionary<string, List<string>>();

        //各个设备驱动
        public static Dictionary<string, string> CodeList = new Dictionary<string, string>();


        //*************************************************************
        //以下部分是读取信息过程

        public static bool chart_flag= false;
        /// <summary>
        /// 初始化模式的函数，指定调用ConfigFile的函数
        /// </summary>
        public static void Load(string path)
        {
            // Steps run in a set order: store the path, parse it, then rebuild the tables.
            // ReLoadFile handles its own errors by loading an empty SysInfo, and RefreshLists then
            // throws on the missing Info node, so this catch shows the message box. Tables cleared
            // or partly filled before that throw stay as they are.
            try
            {
                InfoFilePath = path;
                ReLoadFile();
                RefreshLists();
            }
            catch
            {
                MessageBox.Show("ConfigFile loading error!");
            }
        }


        /// <summary>
        /// Only records the chosen path and notifies listeners. Nothing is parsed until Load or
        /// ReLoadFile runs. On cancel it returns false and leaves the path unchanged.
        /// </summary>
        public static bool LoadInfoFileName()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Open ConfigFile";
            ofd.Filter = "Xml (*.xml)|*.xml|TextBook (*.txt)|*.txt";
            ofd.RestoreDirectory = true;
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                InfoFilePath = ofd.FileName;
                InfoFilePathChanged?.Invoke();
                return true;
            }
            return false;
        }
       

        public static void RecallInfoFileName()
        {
            // Restores the path stored by SetInfoFileName through ConfigInfo, so the last
            // workspace can be reopened.
            InfoFilePath = ConfigInfo.GetConfigValue("InfoFilePath");
            InfoFilePathChanged?.Invoke();
        }

        public static void SetInfoFileName(string name)
        {
            // Sets the path in memory and stores it in ConfigInfo, so RecallInfoFileName can later
            // return it.
            InfoFilePath = name;
            ConfigInfo.SetConfigValue("InfoFilePath", name);
            InfoFilePathChanged?.Invoke();
        }


        /// <summary>
        /// 读取配置信息文件
        /// </summary>
        public static void ReLoadFile()
        {
            try
            {
                // Reads InfoXmlPath once, so a .lab is extracted only once per load. The captured
                // path is then compared with InfoFilePath to tell whether extraction happened.
                string xmlPath = InfoXmlPath;
                // For an extracted .lab, each Script or PyDriver text under a device is rewritten
                // in memory to the extracted driver path, or kept as it was when
                // ExtractedDriverPath returns null. RefreshLists therefore reads the rewritten
                // paths.
                InfoXml.Load(xmlPath);
                // A driver packed in a .lab runs from where the .lab is extracted.
                if (xmlPath != InfoFilePath)
                    foreach (XmlNode script in InfoXml.SelectNodes(root + "DeviceInfo/*/" + KWs["script"] + "|" + root + "DeviceInfo/*/" + KWs["pydriver"]))
                        script.InnerText = ConfigDocument.ExtractedDriverPath(InfoFilePath, script.InnerText) ?? script.InnerText;
            }
            catch
            {
                // On any load failure the document becomes an empty SysInfo, so InfoXml is never
                // left half-loaded.
                InfoXml.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                                            "<SysInfo>\r\n" +
                                            "</SysInfo>\r\n");
            }
        }
        public static void RefreshLists()
        {
            
            //先要清空已经保存的列表
            InfoList.Clear();
            // Seeds the default name, so "workspace" exists even when the Info section names none.
            InfoList.Add("workspace", "NewWorkspace");
            PortInfoList.Clear();
            DeviceInfoList.Clear();
            ClassList.Clear();
            GroupList.Clear();
            CodeList.Clear();
            Device_Port_Index.Clear();

            //先更新全局设置信息
            foreach (XmlNode tempxn in InfoXml.SelectSingleNode(root + "Info").ChildNodes)
            {
                // Both client_name and workspace fill the same key, so the one that comes later in
                // the file wins.
                if (tempxn.Name.ToLower() == "client_name" || tempxn.Name.ToLower() == "workspace")
                {
                    InfoList["workspace"] = tempxn.InnerText;
                    ConfigInfo.SetConfigValue("workspace", tempxn.InnerText);
                }
                else
                {
                    // Add throws on repeated names after lowercasing, for example DriverPath and
                    // driverpath. The exception is not caught here and reaches the caller.
                    InfoList.Add(tempxn.Name.ToLower(), tempxn.InnerText);
                    ConfigInfo.SetConfigValue(tempxn.Name.ToLower(), tempxn.InnerText);
                }

            }
            // The first load of a file without a _Workspace element creates one. Its value is
            // MD5Encrypt16 of the workspace name joined to the current UTC time, for example
            // "Lab1" plus the time string. The element is saved, so later loads find "_workspace"
            // among the lowercased Info names and keep the same id.
            if (!InfoList.ContainsKey("_workspace"))
            {
                XmlNode infoNode = InfoXml.SelectSingleNode(root + "Info");
                XmlNode workspaceId = InfoXml.CreateNode(XmlNodeType.Element, KWs["_workspace"], "");
                workspaceId.InnerText = Encryption.MD5Encrypt16(InfoList["workspace"] + DateTime.UtcNow.ToString());
                infoNode.AppendChild(workspaceId);
                InfoList.Add("_workspace", workspaceId.InnerText);
                // Writes to InfoXmlPath, so for a .lab the extracted config.xml receives the new
                // id.
                InfoXml.Save(InfoXmlPath);
            }

            //再读取端口信息
            foreach (XmlNode tempxn in InfoXml.SelectSingleNode(root + "PortInfo").ChildNodes)
            {
                // Type, Enable and the four intervals are required. A missing element gives a null
                // reference, and bad text makes the parse throw. Either one ends the whole
                // rebuild. bool.Parse accepts "true" or "True".
                PortInfo tempinfo = new PortInfo
                {
                    port_name = tempxn.Name,//端口名称    
                    port_type = tempxn[KWs["type"]].InnerText,//驱动类型
                    enable = bool.Parse(tempxn[KWs["enable"]].InnerText),//设备是否可用
                                                                         //通用特性
                    interval_read_min = int.Parse(tempxn[KWs["interval_read_min"]].InnerText),
                    interval_write_min = int.Parse(tempxn[KWs["interval_write_min"]].InnerText),
                    interval_read = int.Parse(tempxn[KWs["interval_read"]].InnerText),
                    interval_write = int.Parse(tempxn[KWs["interval_write"]].InnerText)
                };
                // Types not listed below, such as VirtualPort, keep only the common fields.
                switch (tempinfo.port_type)
                {
                    case "SerialPort":
                        {
                            tempinfo.com_name = tempxn[KWs["portname"]].InnerText;//端口号
                            tempinfo.baud_rate = int.Parse(tempxn[KWs["baudrate"]].InnerText);//波特率
                            string setting = tempxn[KWs["parity"]].InnerText;
                            switch (setting)
                            {
                                // Each named parity is accepted in two spellings only. Other text
                                // falls to the numeric default.
                                case "mark":
                                case "Mark":
                                    tempinfo.parity = Parity.Mark;
                                    break;
                                case "Odd":
                                case "odd":
                                    tempinfo.parity = Parity.Odd;
                                    break;
                                case "Even":
                                case "even":
                                    tempinfo.parity = Parity.Even;
                                    break;
                                case "None":
                                case "none":
                                    tempinfo.parity = Parity.None;
                                    break;
                                case "Space":
                                case "space":
                                    tempinfo.parity = Parity.Space;
                                    break;
                                default:
                                    // Numeric text is cast to the enum, for example "2" gives
                                    // Parity.Even. Text like "EVEN" throws FormatException.
                                    tempinfo.parity = (Parity)int.Parse(tempxn[KWs["parity"]].InnerText);
                                    break;
                            }
                            tempinfo.data_bits = int.Parse(tempxn[KWs["databits"]].InnerText);//数据位
                            setting = tempxn[KWs["stopbits"]].InnerText;
                            switch (setting)
                            {
                                case "none":
                                case "None":
                                    tempinfo.stop_bits = StopBits.None;
                                    break;
                                case "one":
                                case "One":
                                    tempinfo.stop_bits = StopBits.One;
                                    break;
                                case "two":
                                case "Two":
                                    tempinfo.stop_bits = StopBits.Two;
                                    break;
                                case "onepointfive":
                                case "OnePointFive":
                                    tempinfo.stop_bits = StopBits.OnePointFive;
                                    break;

                                default:
                                    // Numeric fallback for stop bits, for example "1" gives
                                    // StopBits.One. Non-numeric text throws.
                                    tempinfo.stop_bits = (StopBits)int.Parse(tempxn[KWs["stopbits"]].InnerText);
                                    break;
                            }
                            break;
                        }
                    case "GPIB-USB":
                        {
                            tempinfo.gpibaddress = tempxn[KWs["gpibaddress"]].InnerText;

                            break;
                        }
                    case "SocketPort"://IP地址
                    case "WebSocketPort"://IP地址
                    case "TcpPort"://IP地址
                    case "YouRenPort"://the gateway's IP and its UART's TCP port
                    case "UdpPort"://IP地址
                    case "SocketPort3":
                        {
                            // The address and port are kept as raw strings, and nothing here
                            // checks their format.
                            tempinfo.ip = tempxn[KWs["ip"]].InnerText;//IP地址
                            tempinfo.port = tempxn[KWs["port"]].InnerText;//端口号
                            break;
                        }
                    case "WebrequestPort":
                        {
                            tempinfo.ip = tempxn[KWs["ip"]].InnerText;//IP地址
                            tempinfo.port = tempxn[KWs["port"]].InnerText;//端口号
                            // Both elements are optional. If either one is missing or bad, both
                            // defaults apply, so ReceiveData false with no RequestMethod still
                            // ends as receive_data true.
                            try
                            {
                                tempinfo.receive_data = bool.Parse(tempxn[KWs["receivedata"]].InnerText);
                                tempinfo.request_method = tempxn[KWs["requestmethod"]].InnerText;
                            }
                            catch (Exception)
                            {
                                tempinfo.receive_data = true; //默认是接收
                                tempinfo.request_method = "GET";//默认是GET
                            }
                            break;
                        }
                    case "DuplexWebrequest":
                        {
                            tempinfo.ip = tempxn[KWs["ip"]].InnerText;//IP地址
                            tempinfo.port = tempxn[KWs["port"]].InnerText;//端口号
                            // ReceiveAddress sits outside the try, so it is required and a missing
                            // one stops the rebuild.
                            tempinfo.receiveaddr = tempxn[KWs["receiveaddress"]].InnerText;
                            try
                            {
                                tempinfo.receive_data = bool.Parse(tempxn[KWs["receivedata"]].InnerText);
                                tempinfo.request_method = tempxn[KWs["requestmethod"]].InnerText;
                            }
                            catch (Exception)
                            {
                                tempinfo.receive_data = true; //默认是接收
                                tempinfo.request_method = "GET";//默认是GET
                            }
                            break;
                        }
                    case "LabElfPort":
                        {
                            tempinfo.clientname = tempxn[KWs["clientname"]].InnerText;//客户端名称
                            tempinfo.user = tempxn[KWs["user"]].InnerText;
                            break;
                        }
                }
                // A repeated port element name throws here. Each port also gets an empty device
                // map, which the device pass fills.
                PortInfoList.Add(tempinfo.port_name, tempinfo);
                DeviceInfoList.Add(tempinfo.port_name, new Dictionary<string, XmlNode>());
            }
            //然后读取设备信息            
            foreach (XmlNode tempxn in InfoXml.SelectSingleNode(root + "DeviceInfo").ChildNodes)
            {
                //先 读取基本信息
                string name = tempxn.Name;
                // Port and Class are required for every device, and a missing one stops the
                // rebuild because it is outside the try.
                string ports = tempxn[KWs["port"]].InnerText;
                string deviceClass = tempxn[KWs["class"]].InnerText;
                //驱动提取
                try
                {
                    //脚本驱动路径
                    string scriptPath;
                    // Script is used in preference to PyDriver. Any failure in this driver block
                    // is swallowed, and the device then has no CodeList entry.
                    if (tempxn.SelectSingleNode(KWs["script"]) != null)
                    {
                        scriptPath = tempxn[KWs["script"]].InnerText;
                    }
                    else
                    {
                        scriptPath = tempxn[KWs["pydriver"]].InnerText;
                    }
                                        
                    
                    
                    
                    // Splits at the last backslash. "C:\drv\dev.py" gives the file "dev.py" in
                    // folder "C:\drv". "dev.py" and "\dev.py" both leave the folder empty.
                    string fileName = scriptPath.Substring(scriptPath.LastIndexOf('\\') + 1);
                    if (scriptPath.LastIndexOf('\\') > 0)
                        scriptPath = scriptPath.Substring(0, scriptPath.LastIndexOf('\\'));
                    else
                        scriptPath = "";
                    // When the folder does not exist, the Info DriverPath setting is used instead,
                    // if that directory exists.
                    if (!File.Exists(scriptPath) && !Directory.Exists(scriptPath))
                    {                                     
                        if(InfoList.ContainsKey("driverpath")&& Directory.Exists(InfoList["driverpath"]))
                        {
                            scriptPath = InfoList["driverpath"];
                        }                        
                    }

                    // Driver source is stored as text under the device name. A missing file or a
                    // repeated device name throws, and the catch below swallows it.
                    CodeList.Add(name, File.ReadAllText(scriptPath + "\\" + fileName));
                }
                catch
                {

                }


                //增加服务的类型
                if (!ClassList.ContainsKey(deviceClass) && deviceClass.Trim(' ') != "")
                    ClassList.Add(deviceClass, new List<string>());
                //找到输出服务 并加入相应类型队列
                List<string> readControls = new List<string>();
                string group = "";
                // A child with type="control" must have a Method element, or the rebuild fails. A
                // method containing 'W' adds "device_control" to the class list, and one
                // containing 'R' adds the control to readControls. "RW" does both.
                foreach (XmlNode child in tempxn.ChildNodes)
                {
                    string type = (child as XmlElement)?.GetAttribute("type");
                    if (child.Name == KWs["group"])
                    {
                        group = child.InnerText;
                    }

                    if (type == "control")
                    {
                        string method = child[KWs["method"]].InnerText;//服务方式
                        // The non-blank test keeps the indexer from being used on a class that was
                        // never added.
                        if (deviceClass.Trim(' ') != "" && method.IndexOf('W') >= 0)//输出服务
                            ClassList[deviceClass].Add(name + "_" + child.Name.ToLower());
                        if(method.IndexOf('R') >= 0)
                            readControls.Add(child.Name.ToLower());
                    }
                }
                // Only the first device naming a group sets its read controls. Later devices in
                // the same group are ignored.
                if(group.Trim(' ') != "" && !GroupList.ContainsKey(group))
                {
                    GroupList.Add(group, readControls.ToArray());
                }
                // A repeated device name throws here. This is outside the driver try, so it ends
                // the rebuild.
                Device_Port_Index.Add(name, new List<string>());
                //针对每一个端口
                foreach (string portName in ports.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (DeviceInfoList.ContainsKey(portName.Trim()))
                    {
                        DeviceInfoList[portName.Trim()].Add(name, tempxn);
                    }
                    else
                    {
                        // An undefined port only warns. Its name is still recorded in
                        // Device_Port_Index below.
                        MessageBox.Show("Port of " + name + " has not been defined!",
                                        "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    // The device's entry was just added above, so this test is true for each port.
                    if (Device_Port_Index.ContainsKey(name))
                    {
                        Device_Port_Index[name].Add(portName.Trim());
                    }
                }
            }
        }


        /// <summary>
        /// Maps each lowercase keyword to the element name used in the file, for example
        /// "interval_read_min" to "Interval_read_min". Lookups must use the lowercase key, and an
        /// unknown key throws KeyNotFoundException.
        /// </summary>
        static Info()
        {
            string temp_str = "Info";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "PortInfo";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "DeviceInfo";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Workspace";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "_Workspace";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "IsOnline";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "ResultPoints";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "ChartPoints";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "NoteBook";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "NoteTime";
            KWs.Add(temp_str.ToLower(), temp_str);            

            temp_str = "DriverPath";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Privilege";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Type";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Enable";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "TcpPort";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "SocketPort";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "WebSocketPort";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "SerialPort";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "WebrequestPort";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "LabElfPort";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "VirtualPort";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Port";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "IP";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "ReceiveAddress";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "RequestMethod";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "ReceiveData";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "BaudRate";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "PortName";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Parity";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "DataBits";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "StopBits";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "GPIBAddress";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "ClientName";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "User";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Interval_read_min";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Interval_write_min";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Interval_read";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Interval_write";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Class";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Group";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Driver";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Script";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "PyDriver";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "PyDriver37x64";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "MatLabDriver";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "CSharpDriver";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Notice";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Method";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "Expression";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "True";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "False";
            KWs.Add(temp_str.ToLower(), temp_str);

            temp_str = "IOGeneral";
            KWs.Add(temp_str.ToLower(), temp_str);
        }
    }
}
