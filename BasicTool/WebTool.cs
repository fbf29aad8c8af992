using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BasicTool
{
    /// <summary>
    /// Puts this machine on a device's /24 subnet by adding an address to a network card, and
    /// takes the added addresses away again. It changes the machine's network settings.
    /// </summary>
    public static class WebTool
    {
        private static readonly List<KeyValuePair<string, string>> added = new List<KeyValuePair<string, string>>();

        public static bool NetConfigChanged
        {
            get { lock (added) return added.Count > 0; }
        }

        private static string Subnet(IPAddress ip)
        {
            byte[] b = ip.GetAddressBytes();
            return b[0] + "." + b[1] + "." + b[2] + ".";
        }

        private static IEnumerable<NetworkInterface> Cards()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }

        /// <summary>True when a card has an IPv4 address on ip's /24 subnet.</summary>
        public static bool SubNetAvailable(string ip)
        {
            string subnet = Subnet(IPAddress.Parse(ip));
            return Cards().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork && Subnet(a.Address) == subnet);
        }

        /// <summary>Adds an address on ip's subnet to the first card that is up; the host number comes from the workspace.</summary>
        public static async Task AddSubNet(string ip, string workspace)
        {
            IPAddress target = IPAddress.Parse(ip);
            int host = 100 + (int)((uint)workspace.GetHashCode() % 150);
            if (host == target.GetAddressBytes()[3]) host++;
            string address = Subnet(target) + host;
            string card = Cards().First().Name;
            await Task.Run(() => NetCommand(card, address, true));
            lock (added) added.Add(new KeyValuePair<string, string>(card, address));
        }

        public static void ResetNetConfig()
        {
            lock (added)
            {
                foreach (var item in added)
                    NetCommand(item.Key, item.Value, false);
                added.Clear();
            }
        }

        private static void NetCommand(string card, string address, bool add)
        {
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            string verb = add ? "add" : "delete";
            var start = windows
                ? new ProcessStartInfo("netsh", "interface ip " + verb + " address \"" + card + "\" " + address + (add ? " 255.255.255.0" : ""))
                : new ProcessStartInfo("ip", "addr " + (add ? "add" : "del") + " " + address + "/24 dev " + card);
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            using (Process p = Process.Start(start))
            {
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("Could not " + verb + " " + address + " on " + card);
            }
        }
    }
}
