/*
 * Connects a UdpClient to IP and port, so each Write sends one datagram. A background thread
 * queues every datagram received as one byte[] reply. Close and Dispose both close the client,
 * which ends the thread through the caught exception.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Interface
{
    /// <summary>Datagrams to and from IP:port; each datagram received is one reply.</summary>
    public class UdpPort : PortBase
    {
        public string IP;
        public string port;
        private UdpClient client;

        public override bool IsOpen
        {
            get { return client != null; }
        }

        public void Open()
        {
            client = new UdpClient();
            client.Connect(IP, int.Parse(port));
            // The thread keeps this local, so Close clearing the field does not affect it.
            UdpClient opened = client;
            new Thread(() =>
            {
                try
                {
                    // Receive overwrites this with each sender's endpoint.
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    while (true)
                        Receive(opened.Receive(ref from));
                }
                catch (SocketException) { }
                catch (System.ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            // The slice is copied because Send(byte[], int) sends from the start of the array.
            var datagram = new byte[count];
            System.Array.Copy(buffer, offset, datagram, 0, count);
            // Before Open, or after Close, the datagram is dropped.
            client?.Send(datagram, count);
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Write(bytes, 0, bytes.Length);
        }

        public void Close()
        {
            client?.Close();
            client = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
