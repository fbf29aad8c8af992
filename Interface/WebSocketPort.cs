using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Interface
{
    /// <summary>A WebSocket client to ws://IP:port/; each message received is one reply, as byte[].</summary>
    public class WebSocketPort : PortBase
    {
        public string IP;
        public string port;
        private ClientWebSocket socket;

        public override bool IsOpen
        {
            get { return socket != null && socket.State == WebSocketState.Open; }
        }

        public async Task Open()
        {
            socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri("ws://" + IP + ":" + port + "/"), CancellationToken.None);
            ClientWebSocket opened = socket;
            // The loop keeps this local, so Dispose clearing the field does not affect it.
            _ = Task.Run(() => ReceiveLoop(opened));
        }

        private async Task ReceiveLoop(ClientWebSocket opened)
        {
            var buffer = new byte[4096];
            try
            {
                while (opened.State == WebSocketState.Open)
                {
                    var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    // A message longer than the 4096-byte buffer takes several reads: 10000 bytes
                    // may come as 4096, 4096 and 1808, and only the last read has EndOfMessage
                    // set.
                    do
                    {
                        result = await opened.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    // A close frame ends the loop without queuing a reply.
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    Receive(message.ToArray());
                }
            }
            catch (WebSocketException) { }
            catch (ObjectDisposedException) { }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            // Each call sends one complete binary message.
            socket?.SendAsync(new ArraySegment<byte>(buffer, offset, count), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
        }

        public void Write(string text)
        {
            // Text goes out as a UTF-8 text message.
            socket?.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        public void Close()
        {
            try
            {
                socket?.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
            }
            catch (AggregateException) { }
        }

        public void Dispose()
        {
            socket?.Dispose();
            socket = null;
        }
    }
}
