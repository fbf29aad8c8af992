/*
 * Finds USR serial gateways on the local network and sends them AT commands over UDP port 48899.
 * DiscoverAsync sends the magic string as a limited broadcast, to each active NIC's directed
 * broadcast and to a hint IP, collects replies for a fixed time and parses them with
 * ParseGatewayResponse. It then OR-merges the results into a static, lock-guarded cache and raises
 * ScanCacheUpdated. SendAtCommandAsync logs in with the same magic string, sends one
 * CRLF-terminated command and turns the reply into data, an empty OK or null. The UART,
 * socket-port, WAN and reboot methods are built on it. The EnsureSubnetAsync hook, if set, is
 * awaited before discovery and before each such command, and its failure never stops them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DalvaNia.Core.Services
{
    /// <summary>
    /// Helper for managing YouRen USR-N5x0/N510 serial gateways via UDP broadcast discovery.
    /// - Discovery: broadcast "WWW.USR.CN" to UDP 48899
    /// - Change IP: send AT+WANN=STATIC,newIP,255.255.255.0,gateway
    /// </summary>
    public static class YouRenGatewayHelper
    {
        /// <summary>
        /// One port serves both discovery and the AT login/command exchange.
        /// </summary>
        private const int UDP_PORT = 48899;
        /// <summary>
        /// Sent both as the discovery probe and as the AT-mode login; a received packet equal to it
        /// is ignored as an echo.
        /// </summary>
        private const string MAGIC = "WWW.USR.CN";

        /// <summary>
        /// 在扫描 / 发送 AT 命令前，请求 UI 层确保本机有网卡处于目标 IP 所在的子网。
        /// Helper 不能反向依赖 UI，所以通过 delegate 由 UI 层注入。
        /// </summary>
        public static Func<string, Task> EnsureSubnetAsync;

        // Windows 上关闭 UDP Socket 的 WSAECONNRESET 报告（SIO_UDP_CONNRESET = false），
        // 避免发往不可达网关的包导致后续接收抛出 ConnectionReset。
        private const int SIO_UDP_CONNRESET = unchecked((int)0x9800000C);

        /// <summary>
        /// Guards every read and write of _scanCache, which is shared by all callers and threads.
        /// </summary>
        private static readonly object _scanCacheLock = new object();
        /// <summary>
        /// Keyed by IP, case-insensitive; entries persist across scans and are only added or
        /// updated, never removed.
        /// </summary>
        private static Dictionary<string, GatewayInfo> _scanCache =
            new Dictionary<string, GatewayInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>扫描缓存被更新时触发（UI 用来刷新 IP 下拉）。在后台线程触发，注意跨线程 Invoke。</summary>
        public static event Action ScanCacheUpdated;

        /// <summary>返回最近一次扫描得到的全部网关。</summary>
        public static List<GatewayInfo> GetCachedGateways()
        {
            lock (_scanCacheLock)
            {
                // The list is a new snapshot, but its elements are the cached objects themselves,
                // so a later merge can change Model or MAC on objects a caller already holds.
                return new List<GatewayInfo>(_scanCache.Values);
            }
        }

        /// <summary>OR-merge 一批结果并广播 ScanCacheUpdated。</summary>
        private static void MergeIntoScanCache(IEnumerable<GatewayInfo> gateways)
        {
            // Set when any entry is added or gains a different non-empty field, so the event fires
            // once per batch at most.
            bool changed = false;
            lock (_scanCacheLock)
            {
                foreach (var gw in gateways)
                {
                    // Null entries and ones without an IP are skipped because the IP is the cache
                    // key.
                    if (gw == null || string.IsNullOrWhiteSpace(gw.IP)) continue;
                    if (_scanCache.TryGetValue(gw.IP, out var cached))
                    {
                        // OR 合并：现有 model/MAC 不被空白覆盖
                        bool entryChanged = false;
                        // Example: cached Model "N510", MAC "" merged with Model "", MAC
                        // "AABBCCDDEEFF" keeps the model and fills in the MAC.
                        if (!string.IsNullOrEmpty(gw.Model) && cached.Model != gw.Model) { cached.Model = gw.Model; entryChanged = true; }
                        if (!string.IsNullOrEmpty(gw.MAC)   && cached.MAC   != gw.MAC)   { cached.MAC = gw.MAC;   entryChanged = true; }
                        changed |= entryChanged;
                    }
                    else
                    {
                        // Inserts a copy, so later changes to the caller's object do not reach the
                        // cache; null Model or MAC becomes "".
                        _scanCache[gw.IP] = new GatewayInfo
                        {
                            IP = gw.IP,
                            Model = gw.Model ?? "",
                            MAC = gw.MAC ?? "",
                        };
                        changed = true;
                    }
                }
            }
            // Raised after the lock is released, so handlers never run while the cache lock is
            // held.
            if (changed) ScanCacheUpdated?.Invoke();
        }

        /// <summary>
        /// 异步扫描局域网中所有 USR 网关。
        /// 向「每张网卡的子网定向广播」、「255.255.255.255 广播」以及可选的提示 IP 发 MAGIC，
        /// 同时绑定 0.0.0.0 监听，只要任意一张网卡能收到应答即可。
        /// 结果自动合并到 GetCachedGateways()。扫描前先请求 UI 层把提示 IP 纳入子网。
        /// </summary>
        public static async Task<List<GatewayInfo>> DiscoverAsync(int timeoutMs = 3000, string defaultGatewayIP = "192.168.0.7")
        {
            // Exceptions from the hook are swallowed and the scan goes ahead with the current NIC
            // setup.
            if (EnsureSubnetAsync != null)
            {
                try { await EnsureSubnetAsync(defaultGatewayIP); } catch { }
            }

            // Deduplicates replies by IP for this scan only; the first reply for an IP is kept.
            var results = new Dictionary<string, GatewayInfo>(StringComparer.OrdinalIgnoreCase);
            var magicUdp = Encoding.ASCII.GetBytes(MAGIC);

            // Declared outside the try so the finally block can close it whatever fails.
            Socket sock = null;
            try
            {
                // bind to 0.0.0.0:0 — replies arrive on whichever NIC is routed to the gateway.
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Shared-address and broadcast options are needed before SendTo to broadcast
                // addresses can succeed.
                sock.ExclusiveAddressUse = false;
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                sock.EnableBroadcast = true;
                DisableUdpConnReset(sock);
                // A short per-call timeout lets the receive loop wake up and re-check the overall
                // deadline.
                sock.ReceiveTimeout = 500;
                // Port 0 gets an ephemeral port, and gateway replies come back to it.
                sock.Bind(new IPEndPoint(IPAddress.Any, 0));

                // Collect every UP unicast NIC's directed broadcast once.
                var directed = new List<IPAddress>();
                // A failure while listing NICs only drops the directed broadcasts; the limited
                // broadcast and hint unicast are still sent.
                try
                {
                    foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (nic.OperationalStatus != OperationalStatus.Up) continue;
                        if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                        foreach (var u in nic.GetIPProperties().UnicastAddresses)
                        {
                            if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                            // Null for non-IPv4 or missing masks; duplicates are not removed, so
                            // two NICs in one subnet send to the same address twice.
                            var b = ComputeDirectedBroadcast(u.Address, u.IPv4Mask);
                            if (b == null || b.Equals(IPAddress.Broadcast)) continue;
                            directed.Add(b);
                        }
                    }
                }
                catch { }

                // 发送两波（间隔约 150ms），覆盖可能出现的瞬时丢包。
                // 重复发送只会让设备多回一次响应，接收端已去重。
                for (int burst = 0; burst < 2; burst++)
                {
                    // 1) Fixed limited broadcast.
                    TrySendTo(sock, magicUdp, new IPEndPoint(IPAddress.Broadcast, UDP_PORT));

                    // 2) Each NIC's directed broadcast.
                    foreach (var b in directed)
                    {
                        // Each send is independent, so an unreachable interface does not stop the
                        // others.
                        TrySendTo(sock, magicUdp, new IPEndPoint(b, UDP_PORT));
                    }

                    // 3) Optional hint IP as additional unicast.
                    if (!string.IsNullOrWhiteSpace(defaultGatewayIP)
                        && IPAddress.TryParse(defaultGatewayIP, out var hintAddress))
                    {
                        // Unicast to the hint covers a gateway that broadcasts do not reach; an
                        // unparsable hint is skipped.
                        TrySendTo(sock, magicUdp, new IPEndPoint(hintAddress, UDP_PORT));
                    }

                    // The delay only separates the two bursts, with no wait after the last one.
                    if (burst == 0)
                    {
                        // First burst done — wait 150ms before the second wave fires.
                        await Task.Delay(150);
                    }
                }

                // 4) Receive loop on a worker thread. The loop runs until timeoutMs elapses
                //    or a socket error other than a receive timeout occurs.
                await Task.Run(() =>
                {
                    // The deadline starts only after both bursts and the 150 ms pause, so a scan
                    // lasts about timeoutMs plus that pause.
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                    var buf = new byte[2048];
                    while (DateTime.UtcNow < deadline)
                    {
                        try
                        {
                            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                            // Blocks for up to the 500 ms ReceiveTimeout; the endpoint is replaced
                            // with the sender's address.
                            int n = sock.ReceiveFrom(buf, ref from);
                            if (n <= 0) continue;
                            string resp = Encoding.ASCII.GetString(buf, 0, n).Trim();
                            // Skips empty payloads and the probe itself echoed back, for example
                            // through loopback of the broadcast.
                            if (resp.Length == 0 || resp == MAGIC) continue;
                            // A null result or one without an IP is dropped rather than stored.
                            var info = ParseGatewayResponse(resp, from);
                            if (info == null || string.IsNullOrEmpty(info.IP)) continue;
                            lock (results)
                            {
                                // Later replies from the same IP are ignored, even if they carry
                                // more fields.
                                if (!results.ContainsKey(info.IP))
                                    results[info.IP] = info;
                            }
                        }
                        catch (SocketException se)
                        {
                            // Timeout from ReceiveTimeout (500ms) is the steady state — keep spinning
                            // until the overall deadline. Any other socket error ends the scan.
                            if (se.SocketErrorCode == SocketError.TimedOut) continue;
                            // Any other socket error stops collecting, but replies already
                            // gathered are still returned.
                            break;
                        }
                    }
                });
            }
            catch { }
            finally
            {
                // Closing here also ends a pending receive; close errors are ignored.
                try { sock?.Close(); } catch { }
            }

            // Read only after the receive task has been awaited, so nothing is still writing to
            // results.
            var list = new List<GatewayInfo>(results.Values);
            if (list.Count > 0)
            {
                // An empty scan leaves the cache alone and raises no event.
                MergeIntoScanCache(list);
            }
            // Returns only this scan's gateways; earlier finds are available from
            // GetCachedGateways.
            return list;
        }

        /// <summary>
        /// Parse a single UDP response from a gateway.
        /// 处理三种可能格式:
        ///   "ip,mac,model"   — 完整
        ///   "ip,mac"         — 没有型号
        ///   "ip"             — 只有 IP
        ///   带空格：" ip, mac, model"
        /// </summary>
        private static GatewayInfo ParseGatewayResponse(string resp, EndPoint from)
        {
            // At most 4 pieces, so anything after the third comma stays together in a fourth
            // field, which is ignored.
            var fields = resp.Split(new[] { ',' }, 4);
            string ip = null;
            string model = "";
            string mac = "";

            // Split always returns at least one element, so ip is set here, though possibly empty.
            if (fields.Length >= 1) ip = fields[0].Trim();

            if (fields.Length >= 3)
            {
                // 第二字段若是 12 hex (AA:BB:CC:DD:EE:FF 或 AABBCCDDEEFF) 视为 MAC；
                // 否则视为型号。第三字段反过来。
                string f2 = fields[1].Trim();
                // Accepts six hex pairs joined by ':' or '-'; the plain 12-hex form is tested next
                // only when the length is 12.
                bool f2IsMac = Regex.IsMatch(
                    f2, "^[0-9A-Fa-f]{2}([:-][0-9A-Fa-f]{2}){5}$");
                if (!f2IsMac && f2.Length == 12)
                    f2IsMac = Regex.IsMatch(f2, "^[0-9A-Fa-f]{12}$");

                // Example: "ip,AABBCCDDEEFF,N510" gives MAC AABBCCDDEEFF and model N510;
                // "ip,N510,AABBCCDDEEFF" gives the same by the else branch, with no check on the
                // third field.
                if (f2IsMac)
                {
                    mac = f2;
                    model = fields[2].Trim();
                }
                else
                {
                    model = f2;
                    mac = fields[2].Trim();
                }
            }
            else if (fields.Length == 2)
            {
                // 仅 2 字段时按 model 来（UI 显示用）。
                model = fields[1].Trim();
            }

            // 第一字段不是合法 IP 时，在整个响应中抓取首个 IPv4 形态。
            if (!IPAddress.TryParse(ip, out _))
            {
                // Takes the first dotted-quad anywhere in the text; a match with parts above 255
                // is kept as is.
                var m = Regex.Match(resp, @"\b(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})\b");
                ip = m.Success ? m.Groups[1].Value : null;
            }

            // Fall back to the source address of the UDP packet.
            if (string.IsNullOrEmpty(ip))
            {
                // Example: an unparsable reply with no dotted-quad still yields the sender's
                // address.
                if (from is IPEndPoint srcEp) ip = srcEp.Address.ToString();
            }
            // Null only when no IP text was found and the endpoint is not an IPEndPoint.
            if (string.IsNullOrEmpty(ip)) return null;

            return new GatewayInfo { IP = ip, MAC = mac, Model = model };
        }

        /// <summary>Compute directed broadcast (host bits all 1) from a NIC's IP and subnet mask.</summary>
        private static IPAddress ComputeDirectedBroadcast(IPAddress source, IPAddress mask)
        {
            try
            {
                // A null source also returns null, because the comparison with the enum is then
                // false.
                if (source?.AddressFamily != AddressFamily.InterNetwork) return null;
                var src = source.GetAddressBytes();
                var m = mask?.GetAddressBytes();
                // NICs without an IPv4 mask return null and are skipped by the caller.
                if (m == null || m.Length != 4) return null;
                var bcast = new byte[4];
                for (int i = 0; i < 4; i++) bcast[i] = (byte)(src[i] | (byte)~m[i]);
                return new IPAddress(bcast);
            }
            catch { return null; }
        }

        /// <summary>
        /// Swallows every exception, so a failed probe never ends the scan.
        /// </summary>
        private static void TrySendTo(Socket sock, byte[] data, IPEndPoint target)
        {
            // Send failures on an unreachable subnet are normal (e.g. 169.254.x.x link-local)
            // — silently move on.
            try { sock.SendTo(data, target); }
            catch { }
        }

        /// <summary>A gateway found by discovery.</summary>
        public class GatewayInfo
        {
            public string IP { get; set; }
            public string MAC { get; set; }
            public string Model { get; set; }
            /// <summary>
            /// Returns the IP, so a list control showing the object shows its address.
            /// </summary>
            public override string ToString() => IP;
        }

        /// <summary>
        /// Change the IP address of a YouRen gateway.
        ///
        /// Sequence (UDP unicast to currentIP:48899):
        ///   1. send MAGIC to enter AT mode
        ///   2. send username + password
        ///   3. AT+WANN=STATIC,&lt;newIP&gt;,255.255.255.0,&lt;gatewayIP&gt;
        ///   4. AT+Z to save and reboot
        ///
        /// Returns true when the AT+WANN reply contains OK.
        /// </summary>
        public static async Task<bool> ChangeGatewayIPAsync(string currentIP, string newIP, string username = "admin", string password = "admin")
        {
            try
            {
                // Uses its own client and does not call EnsureSubnetAsync or check the login
                // reply, unlike SendAtCommandAsync.
                using (var udp = new UdpClient())
                {
                    udp.EnableBroadcast = true;
                    // Each TryReceive below can block the calling thread for up to 3 s when
                    // nothing arrives.
                    udp.Client.ReceiveTimeout = 3000;
                    udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

                    // Parse throws on a bad currentIP; the outer catch turns that into false.
                    var target = new IPEndPoint(IPAddress.Parse(currentIP), UDP_PORT);

                    // 单播 currentIP:48899 发送 MAGIC 进入 AT 模式。
                    var magicBytes = Encoding.ASCII.GetBytes(MAGIC);
                    await udp.SendAsync(magicBytes, magicBytes.Length, target);
                    await Task.Delay(300);
                    // The reply is read and discarded only so it is not mistaken for the AT+WANN
                    // answer later.
                    TryReceive(udp);   // drain possible login echo / welcome

                    // Credentials
                    var credPayload = username + password;
                    var credBytes = Encoding.ASCII.GetBytes(credPayload);
                    await udp.SendAsync(credBytes, credBytes.Length, target);
                    await Task.Delay(300);
                    TryReceive(udp);

                    // Build AT+WANN command for static IP
                    string gateway = GetGateway(newIP);
                    string atCmd = $"AT+WANN=STATIC,{newIP},255.255.255.0,{gateway}\r\n";
                    var cmdBytes = Encoding.ASCII.GetBytes(atCmd);

                    await udp.SendAsync(cmdBytes, cmdBytes.Length, target);
                    await Task.Delay(300);

                    // Try to receive response
                    string resp = TryReceive(udp);

                    // Save config (AT+Z) so it survives power cycle
                    var saveBytes = Encoding.ASCII.GetBytes("AT+Z\r\n");
                    // AT+Z is sent whether or not AT+WANN succeeded, and its own reply is not
                    // read.
                    await udp.SendAsync(saveBytes, saveBytes.Length, target);
                    await Task.Delay(300);

                    // Case-sensitive: "+OK" matches through "OK", and lower-case "+ok" is checked
                    // separately.
                    return resp.Contains("+ok") || resp.Contains("OK");
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>收一个 UDP 包，失败或超时返回 ""。</summary>
        private static string TryReceive(UdpClient udp)
        {
            // A blocking receive on the caller's thread, bounded by the client's ReceiveTimeout.
            try
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = udp.Receive(ref from);
                return Encoding.ASCII.GetString(data);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>取 IP 前三段，网关固定为 x.x.x.1。</summary>
        private static string GetGateway(string ip)
        {
            var parts = ip.Split('.');
            return parts[0] + "." + parts[1] + "." + parts[2] + ".1";
        }

        private static void DisableUdpConnReset(Socket sock)
        {
            // One zero byte is the false flag for this control code; platforms that reject it just
            // skip it.
            try { sock.IOControl(SIO_UDP_CONNRESET, new byte[1], null); }
            catch { }
        }

        // ------------------------------------------------------------------
        // AT command infrastructure — UDP 单播到网关 48899
        //
        // 协议流程：
        //   1. 发 MAGIC，等待登录应答（无应答则放弃）
        //   2. 发 AT 命令（CRLF 结尾）
        //   3. 收 "+OK" / "+OK=data" / "+ERR"，命令回显忽略
        //
        //   返回 "" （空串）→ 仅 OK；返回 "data" → 响应数据；null → 失败
        // ------------------------------------------------------------------

        public delegate void AtLog(string line);

        /// <summary>
        /// 底层 UDP AT 命令。返回 null = 失败，返回 "" = 仅 OK。
        /// </summary>
        private static async Task<string> SendAtCommandAsync(string ip, string command, int timeoutMs = 2000, AtLog log = null)
        {
            // null here means failure to callers, the same as an +ERR reply or a timeout.
            if (string.IsNullOrWhiteSpace(ip)) { log?.Invoke("ip 为空，跳过"); return null; }

            if (EnsureSubnetAsync != null)
            {
                // A hook failure is only logged; the command is still sent.
                try { await EnsureSubnetAsync(ip); } catch (Exception ex) { log?.Invoke("EnsureSubnet 异常: " + ex.Message); }
            }

            try
            {
                using (var udp = new UdpClient())
                {
                    udp.EnableBroadcast = true;
                    udp.Client.ReceiveTimeout = timeoutMs;
                    // Bound to an ephemeral port before the command is sent, so replies to it can
                    // be received.
                    udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                    DisableUdpConnReset(udp.Client);

                    // Validated after the socket is created; the using block still disposes it on
                    // this early return.
                    if (!IPAddress.TryParse(ip, out var ipAddr)) { log?.Invoke("ip 非法: " + ip); return null; }

                    var target = new IPEndPoint(ipAddr, UDP_PORT);
                    int localPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                    log?.Invoke($"本地端口 {localPort} → 网关 {target}");

                    // ---- 登录：发 MAGIC ----
                    var magic = Encoding.ASCII.GetBytes(MAGIC);
                    await udp.SendAsync(magic, magic.Length, target);
                    log?.Invoke($"→ MAGIC \"{MAGIC}\" ({magic.Length}B)");

                    // Any non-empty reply counts as a successful login; its content is not
                    // checked.
                    if (string.IsNullOrEmpty(await ReceiveOneAsync(udp, timeoutMs, log, "login")))
                    {
                        log?.Invoke("login 无响应 — 模块未进入 AT 模式，AT 命令不会有回复。放弃。");
                        return null;
                    }

                    // ---- 发 AT 命令 ----
                    string cmd = command;
                    // Normalizes the ending: "AT+Z" and "AT+Z\r" become "AT+Z\r\n", and a bare
                    // trailing "\n" is replaced by "\r\n".
                    if (!cmd.EndsWith("\r\n"))
                    {
                        if (cmd.EndsWith("\r")) cmd += "\n";
                        else if (cmd.EndsWith("\n")) cmd = cmd.Substring(0, cmd.Length - 1) + "\r\n";
                        else cmd += "\r\n";
                    }
                    var cmdBytes = Encoding.ASCII.GetBytes(cmd);
                    await udp.SendAsync(cmdBytes, cmdBytes.Length, target);
                    log?.Invoke($"→ {Sanitize(cmd)} ({cmdBytes.Length}B)");

                    // ---- 读取响应 ----
                    var sw = Stopwatch.StartNew();
                    // timeoutMs is one budget shared by all reply packets, not a per-packet wait.
                    while (sw.ElapsedMilliseconds < timeoutMs)
                    {
                        // Never below 50 ms, so the last wait can go slightly past the budget.
                        int remaining = (int)Math.Max(50L, timeoutMs - sw.ElapsedMilliseconds);
                        string packet = await ReceiveOneAsync(udp, remaining, log, "resp");
                        // A timeout or socket error ends the wait; the loop then logs a timeout
                        // and returns null.
                        if (string.IsNullOrEmpty(packet)) break;

                        // Removes CR, LF, spaces and NULs at both ends before matching.
                        packet = packet.Trim('\r', '\n', ' ', '\0');
                        if (packet.Length == 0) continue;

                        // 命令回显（AT+... 且不含 +OK / +ERR）
                        if (packet.StartsWith("AT+", StringComparison.OrdinalIgnoreCase)
                            && packet.IndexOf("+OK", StringComparison.OrdinalIgnoreCase) < 0
                            && packet.IndexOf("+ERR", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            log?.Invoke("  (命令回显，继续等响应)");
                            continue;
                        }

                        // "+OK=" is tested before plain "+OK" because the shorter prefix would
                        // also match it; e.g. "+OK=9600,8,1,NONE,NFC" returns "9600,8,1,NONE,NFC".
                        if (packet.StartsWith("+ERR", StringComparison.OrdinalIgnoreCase)) return null;
                        if (packet.StartsWith("+OK=", StringComparison.OrdinalIgnoreCase)) return packet.Substring(4);
                        if (packet.StartsWith("+OK", StringComparison.OrdinalIgnoreCase)) return "";

                        // Covers echo and reply in one packet, e.g. "AT+UART1\r\n+OK=..." returns
                        // the text after the first "+OK=".
                        int idx = packet.IndexOf("+OK=", StringComparison.OrdinalIgnoreCase);
                        if (idx >= 0) return packet.Substring(idx + 4);
                        // Checked before +ERR, so a packet containing both counts as success.
                        if (packet.IndexOf("+OK", StringComparison.OrdinalIgnoreCase) >= 0) return "";
                        if (packet.IndexOf("+ERR", StringComparison.OrdinalIgnoreCase) >= 0) return null;

                        log?.Invoke("  (无法识别的包，继续等)");
                    }

                    log?.Invoke("AT 响应超时");
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Covers failures outside the receive helper, such as SendAsync or socket setup.
                log?.Invoke("Socket 异常: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>在后台线程收一个 UDP 包；超时或异常返回 null。</summary>
        private static Task<string> ReceiveOneAsync(UdpClient udp, int timeoutMs, AtLog log, string label)
        {
            // The blocking Receive runs on a pool thread so awaiting callers are not blocked.
            return Task.Run(() =>
            {
                // Changes the socket-wide timeout on each call, so each call uses its own wait of
                // at least 50 ms.
                try { udp.Client.ReceiveTimeout = Math.Max(50, timeoutMs); } catch { }

                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = udp.Receive(ref from);
                    string text = Encoding.ASCII.GetString(data);
                    log?.Invoke($"← {label} from {from}: \"{Sanitize(text)}\" ({data.Length}B)");
                    return text;
                }
                catch (SocketException se)
                {
                    if (se.SocketErrorCode == SocketError.TimedOut)
                        log?.Invoke($"← {label} 超时 ({timeoutMs}ms 无响应)");
                    else
                        log?.Invoke($"← {label} SocketException: {se.SocketErrorCode} {se.Message}");
                    // null marks both a timeout and other socket errors; the caller treats both as
                    // no packet.
                    return null;
                }
                catch (Exception ex)
                {
                    log?.Invoke("← " + label + " 异常: " + ex.GetType().Name + ": " + ex.Message);
                    return null;
                }
            });
        }

        /// <summary>把 CR/LF 转义为 ASCII 用于日志。</summary>
        private static string Sanitize(string s)
        {
            // Null and empty both give "", so log lines never contain "null".
            if (string.IsNullOrEmpty(s)) return "";
            // Turns CR, LF and NUL into visible escapes so one packet logs on one line.
            s = s.Replace("\r", "\\r").Replace("\n", "\\n");
            s = s.Replace("\0", "\\0");
            return s;
        }

        /// <summary>
        /// 查询串口通道 UART 配置。返回 null = 失败，否则返回 UartConfig。
        /// 响应格式：\n+OK=9600,8,1,NONE,NFC\r\n
        /// </summary>
        public static async Task<UartConfig> QueryUartAsync(string ip, int portN, AtLog log = null)
        {
            // An empty result (OK with no data) is treated as failure here as well as null.
            string resp = await SendAtCommandAsync(ip, $"AT+UART{portN}", log: log);
            if (string.IsNullOrEmpty(resp)) return null;

            // Field order is baud rate, data bits, stop bits, parity, flow control; fields after
            // the fifth are ignored.
            var fields = resp.Split(',');
            if (fields.Length < 5) { log?.Invoke("UART 响应字段不足 5 个: " + resp); return null; }

            try
            {
                // A non-numeric baud or data-bits field throws here and is caught below, giving
                // null.
                return new UartConfig
                {
                    BaudRate = int.Parse(fields[0].Trim()),
                    DataBits = int.Parse(fields[1].Trim()),
                    StopBits = fields[2].Trim(),
                    Parity = fields[3].Trim().ToUpperInvariant(),
                    FlowCtrl = fields[4].Trim().ToUpperInvariant(),
                };
            }
            catch (Exception ex) { log?.Invoke("UART 解析异常: " + ex.Message + " payload=" + resp); return null; }
        }

        /// <summary>设置 UART 串口参数。返回 true = 成功。</summary>
        public static async Task<bool> SetUartAsync(string ip, int portN, UartConfig cfg, AtLog log = null)
        {
            if (cfg == null) return false;
            // Uses the same field order that QueryUartAsync parses, so a queried config can be
            // sent back unchanged.
            string cmd = $"AT+UART{portN}={cfg.BaudRate},{cfg.DataBits},{cfg.StopBits},{cfg.Parity},{cfg.FlowCtrl}";
            // Any non-null reply, including a bare OK, counts as success.
            return (await SendAtCommandAsync(ip, cmd, log: log)) != null;
        }

        /// <summary>
        /// 查询 Socket 配置，提取本地端口号。返回 null = 失败。
        /// "TCP Server / TCPS" 模式下返回 Port。
        /// </summary>
        public static async Task<int?> QuerySocketPortAsync(string ip, int portN, AtLog log = null)
        {
            // An empty reply or one with fewer than three fields gives null.
            string resp = await SendAtCommandAsync(ip, $"AT+SOCKA{portN}", log: log);
            if (string.IsNullOrEmpty(resp)) return null;

            // 第一字段为类型，第三字段为端口
            var fields = resp.Split(',');
            if (fields.Length < 3) { log?.Invoke("SOCKA 响应字段不足 3 个: " + resp); return null; }

            string type = fields[0].Trim().ToUpperInvariant();
            // Only TCPS mode yields a port; any other type returns null after logging it.
            if (type != "TCPS") { log?.Invoke($"SOCKA 当前是 {type}，不是 TCPS —— 不自动回填 Port"); return null; }

            // The port is the third field, e.g. "TCPS,x,8899" gives 8899.
            if (!int.TryParse(fields[2].Trim(), out int port)) { log?.Invoke("SOCKA 的 port 字段解析失败: " + fields[2]); return null; }
            return port;
        }

        /// <summary>设置网关静态 IP（AT+WANN），命令发往当前 IP。</summary>
        public static async Task<bool> SetWanStaticAsync(string currentIp, string newIp, string mask = "255.255.255.0", string gateway = null, AtLog log = null)
        {
            // A blank newIp returns false before anything is sent.
            if (string.IsNullOrWhiteSpace(newIp)) return false;
            // With no gateway given, the .1 address of the new IP's first three octets is used.
            if (string.IsNullOrEmpty(gateway)) gateway = GetGateway(newIp);
            // Sent to the current IP; the new address takes effect only after a save and reboot.
            return (await SendAtCommandAsync(currentIp, $"AT+WANN=STATIC,{newIp},{mask},{gateway}", log: log)) != null;
        }

        /// <summary>保存到 Flash 并立即重启模块。返回 true = 收到 OK。</summary>
        public static async Task<bool> SaveAndRebootAsync(string ip, AtLog log = null)
        {
            // Returns false whenever no +OK arrives within 1000 ms.
            return (await SendAtCommandAsync(ip, "AT+Z", timeoutMs: 1000, log: log)) != null;
        }

        public class UartConfig
        {
            /// <summary>
            /// Defaults match the sample reply 9600,8,1,NONE,NFC.
            /// </summary>
            public int BaudRate { get; set; } = 9600;
            public int DataBits { get; set; } = 8;
            public string StopBits { get; set; } = "1";
            public string Parity { get; set; } = "NONE";
            public string FlowCtrl { get; set; } = "NFC";
        }
        // ================================================================
        // 网关型号感知：N510 仅有 1 串口、N520 有 2 串口 等
        // ================================================================

        /// <summary>
        /// 把发现响应里的完整 model 字符串映射成端口个数。无法识别时
        /// 返回 8（常见默认），让 UI 显示全量端口并由用户手选。
        /// </summary>
        public static int PortCountFromModel(string model)
        {
            if (string.IsNullOrEmpty(model)) return 8;
            // Case-insensitive substring checks in order, e.g. "USR-N520" gives 2 and an unknown
            // model gives 8.
            string m = model.ToUpperInvariant();
            if (m.Contains("N510")) return 1;
            if (m.Contains("N520")) return 2;
            if (m.Contains("N540")) return 4;
            if (m.Contains("N580")) return 8;
            return 8;
        }

        /// <summary>支持的 COM 端口模式。N580 固定为 485 单模式。</summary>
        public static string[] AvailableSerialModes(string model)
        {
            // Each call returns a new array, so callers can change it freely; only models
            // containing N580 are limited to 485.
            if (string.IsNullOrEmpty(model)) return new[] { "485", "232", "422" };
            if (model.ToUpperInvariant().Contains("N580")) return new[] { "485" };
            return new[] { "485", "232", "422" };
        }
    }
}
