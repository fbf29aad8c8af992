/*
 * Serves an Instrument on loopback TCP, UDP, WebSocket or HTTP, or on a serial line. Each accept
 * or read loop runs on a background thread that swallows its exceptions, so a failing client or
 * line only ends that thread and the process keeps serving.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Instruments
{
    /// <summary>Serves an instrument on 127.0.0.1 or a serial line, until the process ends.</summary>
    public static class Servers
    {
        private static void Background(Action run)
        {
            new Thread(() => { try { run(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        private static byte[] Ascii(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }

        public static void Tcp(Instrument instrument, int port)
        {
            Listen(port, stream => Serve(instrument, stream));
        }

        /// <summary>Accepts TCP clients on 127.0.0.1:port, each served on a thread of its own.</summary>
        private static void Listen(int port, Action<NetworkStream> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Background(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Background(() => serve(client.GetStream()));
                }
            });
        }

        /// <summary>
        /// A byte stream: a binary instrument gets each chunk as it arrives; for a text one, whole lines are
        /// handled as they arrive, the rest waits for its end.
        /// </summary>
        private static void Serve(Instrument instrument, Stream stream)
        {
            var buffer = new byte[4096];
            string pending = "";
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                byte[] reply;
                if (instrument.Binary)
                {
                    reply = instrument.Handle(buffer.Take(n).ToArray());
                }
                else
                {
                    pending += Encoding.ASCII.GetString(buffer, 0, n);
                    int end = pending.LastIndexOfAny(new[] { '\n', '\r' }) + 1;
                    reply = instrument.Handle(Ascii(pending.Substring(0, end)));
                    pending = pending.Substring(end);
                }
                if (reply.Length > 0)
                    stream.Write(reply, 0, reply.Length);
            }
        }

        public static void Udp(Instrument instrument, int port)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Background(() =>
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply = instrument.Handle(udp.Receive(ref from));
                    if (reply.Length > 0)
                        udp.Send(reply, reply.Length, from);
                }
            });
        }

        /// <summary>A serial line, e.g. one end of a pty pair.</summary>
        public static void Serial(Instrument instrument, string device)
        {
            var serial = new SerialPort(device, 9600);
            serial.Open();
            Background(() => Serve(instrument, serial.BaseStream));
            // An instrument that talks unasked (a streaming meter) writes its frames until the line fails.
            Background(() =>
            {
                byte[] frame;
                while ((frame = instrument.Talk()) != null)
                {
                    serial.BaseStream.Write(frame, 0, frame.Length);
                    Thread.Sleep(100);
                }
            });
        }

        /// <summary>WebSocket on ws://127.0.0.1:port/: each message is one chunk, answered in a message of its kind.</summary>
        public static void WebSocket(Instrument instrument, int port)
        {
            Listen(port, stream => ServeWebSocket(instrument, stream));
        }

        private static void ServeWebSocket(Instrument instrument, NetworkStream stream)
        {
            // The opening handshake (RFC 6455): answer the client's key.
            var reader = new StreamReader(stream, Encoding.ASCII);
            string line, key = "";
            while ((line = reader.ReadLine()) != "")
            {
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                    key = line.Substring(18).Trim();
            }
            string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] head = Ascii("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(head, 0, head.Length);
            // Frames from the client are masked; those to it are not.
            while (true)
            {
                // Unlike a full RFC 6455 endpoint, this reads only the 7-bit and 16-bit length
                // forms. It does not join fragmented messages and does not answer ping with pong.
                // Each reply is sent with the opcode of the message it answers.
                int opcode = stream.ReadByte() & 0x0F;
                int length = stream.ReadByte() & 0x7F;
                if (length == 126)
                    length = (stream.ReadByte() << 8) | stream.ReadByte();
                byte[] mask = ReadExactly(stream, 4);
                byte[] payload = ReadExactly(stream, length);
                for (int i = 0; i < length; i++)
                    payload[i] ^= mask[i % 4];
                if (opcode == 8)
                    return;
                byte[] reply = Ascii(instrument.Handle(Encoding.ASCII.GetString(payload)));
                if (reply.Length == 0)
                    continue;
                var frame = new MemoryStream();
                frame.WriteByte((byte)(0x80 | opcode));
                if (reply.Length < 126)
                    frame.WriteByte((byte)reply.Length);
                else
                    frame.Write(new byte[] { 126, (byte)(reply.Length >> 8), (byte)reply.Length }, 0, 3);
                frame.Write(reply, 0, reply.Length);
                stream.Write(frame.ToArray(), 0, (int)frame.Length);
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var data = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(data, read, count - read)) <= 0)
                    throw new EndOfStreamException();
            }
            return data;
        }

        /// <summary>HTTP on http://127.0.0.1:port/: the path is the command, the reply the body.</summary>
        public static void Web(Instrument instrument, int port)
        {
            Http(port, context =>
            {
                byte[] reply = Encoding.UTF8.GetBytes(instrument.Handle(context.Request.Url.AbsolutePath));
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            });
        }

        private static void Http(int port, Action<HttpListenerContext> serve)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Background(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    Task.Run(() => serve(context));
                }
            });
        }
    }
}
