// Stand-in for a YouRen (USR-N5x0) serial gateway, the device that DalvaNia.Core's YouRenGatewayHelper talks to:
// it answers the "WWW.USR.CN" search on UDP 48899 with "ip,mac,model", then, from a sender that searched, the login
// (user + password) and the AT commands AT+UARTn[=baud,data,stop,parity,flow], AT+SOCKAn, AT+WANN[=STATIC,ip,mask,gw]
// and AT+Z (save and restart: a new WANN address is taken then). UART n is served as a TCP server (TCPS) on
// TCPPORT+n-1, its bytes passed to and from a serial device (e.g. one end of a socat pty pair) at the UART's settings.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace YouRenGateway
{
    public static class Program
    {
        private static string ip, mask = "255.255.255.0", gateway, wann, mac, model, user = "admin", password = "admin";
        private static string[] uarts;
        private static int tcpPort;
        private static readonly HashSet<string> atMode = new HashSet<string>();

        /// <summary>YouRenGateway.exe ADDRESS [MODEL [TCPPORT [DEVICE ...]]]: ADDRESS is the gateway's own address (127.0.0.1 or a
        /// network namespace's), MODEL e.g. USR-N520, TCPPORT the TCP port of UART 1 (23), DEVICE the serial line of UART 1, 2, ...</summary>
        public static void Main(string[] args)
        {
            ip = args[0];
            model = args.Length > 1 ? args[1] : "USR-N580";
            tcpPort = args.Length > 2 ? int.Parse(args[2]) : 23;
            gateway = ip.Substring(0, ip.LastIndexOf('.')) + ".1";
            byte[] a = IPAddress.Parse(ip).GetAddressBytes();
            mac = "D4AD20" + BitConverter.ToString(a, 1).Replace("-", "");
            int count = model.Contains("N510") ? 1 : model.Contains("N520") ? 2 : model.Contains("N540") ? 4 : 8;
            uarts = new string[count];
            for (int n = 0; n < count; n++)
            {
                uarts[n] = "115200,8,1,NONE,NFC";
                if (args.Length > 3 + n) Serve(n, args[3 + n]);
            }
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 48899)) { EnableBroadcast = true };
            Console.WriteLine("YouRen gateway " + model + " at " + ip + ", UDP 48899");
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                string text = Encoding.ASCII.GetString(udp.Receive(ref from)).Trim('\r', '\n', ' ', '\0');
                string reply = Answer(from.ToString(), text);
                if (reply != null)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(reply);
                    udp.Send(bytes, bytes.Length, from);
                }
            }
        }

        private static string Answer(string sender, string text)
        {
            if (text == "WWW.USR.CN")
            {
                atMode.Add(sender);
                return ip + "," + mac + "," + model;
            }
            if (!atMode.Contains(sender)) return null;
            if (!text.StartsWith("AT", StringComparison.OrdinalIgnoreCase))
                return text == user + password ? "+ok" : "+ERR=-3";
            string command = text.ToUpperInvariant(), value = null;
            int eq = text.IndexOf('=');
            if (eq >= 0) { command = text.Substring(0, eq).ToUpperInvariant(); value = text.Substring(eq + 1); }
            if (command == "AT+Z")
            {
                if (wann != null) { string[] w = wann.Split(','); ip = w[1]; mask = w[2]; gateway = w[3]; wann = null; }
                return "+OK";
            }
            if (command == "AT+WANN")
            {
                if (value == null) return "+OK=STATIC," + ip + "," + mask + "," + gateway;
                string[] w = value.Split(',');
                if (w.Length != 4 || !IPAddress.TryParse(w[1], out _) || !IPAddress.TryParse(w[2], out _) || !IPAddress.TryParse(w[3], out _)) return "+ERR=-4";
                wann = value;
                return "+OK";
            }
            int n;
            if (command.StartsWith("AT+UART") && int.TryParse(command.Substring(7), out n) && n >= 1 && n <= uarts.Length)
            {
                if (value == null) return "+OK=" + uarts[n - 1];
                string[] f = value.Split(',');
                if (f.Length != 5 || !int.TryParse(f[0], out _) || !int.TryParse(f[1], out _)) return "+ERR=-4";
                uarts[n - 1] = value.ToUpperInvariant();
                return "+OK";
            }
            if (command.StartsWith("AT+SOCKA") && value == null && int.TryParse(command.Substring(8), out n) && n >= 1 && n <= uarts.Length)
                return "+OK=TCPS,0.0.0.0," + (tcpPort + n - 1);
            return "+ERR=-2";
        }

        /// <summary>UART n (from 0) as a TCP server: each client's bytes go to the serial line and the line's bytes to the client.</summary>
        private static void Serve(int n, string device)
        {
            var listener = new TcpListener(IPAddress.Any, tcpPort + n);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    string[] f = uarts[n].Split(',');
                    var serial = new SerialPort(device, int.Parse(f[0]), (Parity)Enum.Parse(typeof(Parity), f[3], true), int.Parse(f[1]),
                                                f[2] == "2" ? StopBits.Two : StopBits.One);
                    serial.Open();
                    NetworkStream stream = client.GetStream();
                    new Thread(() => Copy(serial.BaseStream, stream)) { IsBackground = true }.Start();
                    Copy(stream, serial.BaseStream);
                    serial.Close();
                    client.Close();
                }
            }) { IsBackground = true }.Start();
        }

        private static void Copy(System.IO.Stream from, System.IO.Stream to)
        {
            var buffer = new byte[1024];
            try
            {
                int read;
                while ((read = from.Read(buffer, 0, buffer.Length)) > 0) to.Write(buffer, 0, read);
            }
            catch (Exception) { }
        }
    }
}
