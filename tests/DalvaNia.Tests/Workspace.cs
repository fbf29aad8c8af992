using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Infos;
using PortWrapper;
using Xunit;

namespace DalvaNia.Tests
{
    /// <summary>Loads a workspace as the program does (Info.Load, Port.Load) and closes it again.</summary>
    public sealed class Workspace : IDisposable
    {
        public const string Intervals = "<Interval_read_min>20</Interval_read_min><Interval_write_min>20</Interval_write_min>" +
                                        "<Interval_read>150</Interval_read><Interval_write>150</Interval_write>";

        public Workspace(string ports, string devices, string info = "")
        {
            string path = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, "<SysInfo><Info><Workspace>Test</Workspace><_Workspace>0123456789ABCDEF</_Workspace>" + info +
                                    "</Info><PortInfo>" + ports + "</PortInfo><DeviceInfo>" + devices + "</DeviceInfo></SysInfo>");
            Info.Load(path);
            try
            {
                Port.Load();
            }
            catch
            {
                Dispose();  // a port that failed to load leaves the ones before it
                throw;
            }
        }

        public void Open()
        {
            Port.open().Wait();
        }

        public void Dispose()
        {
            foreach (Port port in Port.PortList.Values)
                port.poll_abort();
            Port.close();
            Port.Dispose();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Waits for a condition; the limit only ends a wait that would never end (a busy machine is slow). On a
        /// time-out, detail tells what was seen.</summary>
        public static void WaitFor(Func<bool> condition, string what, Func<string> detail = null)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 90000, "timed out waiting for " + what + (watch.ElapsedMilliseconds < 90000 ? "" : detail?.Invoke()));
                Thread.Sleep(50);
            }
        }
    }
}
