/*
 * Connects a TcpClient to IP and port and feeds its network stream to the StreamPort reader.
 * SocketPort and SocketPort3 add nothing to it.
 */
using System.Net.Sockets;

namespace Interface
{
    /// <summary>A TCP client to IP:port.</summary>
    public class TcpPort : StreamPort
    {
        public string IP;
        public string port;
        private TcpClient client;

        public override bool IsOpen
        {
            get { return client != null && client.Connected; }
        }

        protected override bool DataWaiting
        {
            // Available counts bytes received but not yet read, so the read loop can join a burst
            // into one reply.
            get { return client.Available > 0; }
        }

        public void Open()
        {
            client = new TcpClient();
            // A port string that is not a number throws here.
            client.Connect(IP, int.Parse(port));
            StartReading(client.GetStream());
        }

        public void Close()
        {
            client?.Close();
        }

        public void Dispose()
        {
            client?.Dispose();
            client = null;
        }
    }

    public class SocketPort : TcpPort
    {
    }

    public class SocketPort3 : TcpPort
    {
    }
}
