/*
 * Adapts a WebSocket accepted through HttpListener to the IWebPageConnection interface. Send
 * serializes frames through a one-slot semaphore, since a WebSocket allows only one SendAsync at a
 * time, and it bounds both the wait for that slot and the send itself. Availability is checked
 * before and after waiting, so a socket that closed meanwhile is skipped silently. Close starts a
 * normal close without awaiting it and then disposes the socket. Connection info copies the remote
 * endpoint once at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace M_Cloud
{
    internal class HttpListenerConnection : IWebPageConnection
    {
        private readonly HttpListenerWebSocketContext wsCtx;
        private readonly ConnectionInfoImpl info;
        // 让 WS 发送本身自带超时，不会永久卡住。
        private const int SendTimeoutMs  = 8000;    // 单次发送最多给 8s
        private const int SendGateWaitMs = 15000;   // 排队等发送闸门最多 15s

        public WebSocket WebSocket => wsCtx.WebSocket;
        // WebSocket 不允许两个 SendAsync 并行，一律先过闸门排队
        private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);

        public HttpListenerConnection(HttpListenerWebSocketContext wsCtx, IPEndPoint remote)
        {
            this.wsCtx = wsCtx;
            this.info = new ConnectionInfoImpl(remote);
        }

        public bool IsAvailable
        {
            get
            {
                try { return WebSocket != null && WebSocket.State == WebSocketState.Open; }
                catch { return false; }   // 客户端刚断开的瞬间 WebSocket 可能已被释放 → 当成不在线
            }
        }
        public IWebPageConnectionInfo ConnectionInfo => info;

        // 写一帧 UTF-8 文本：带超时 + 串行化。
        public async Task Send(string msg)
        {
            if (!IsAvailable) return;
            // After 15 s without the gate, the caller gets a TimeoutException. When the socket is
            // already gone, Send returns without error instead.
            bool entered = await _sendGate.WaitAsync(SendGateWaitMs).ConfigureAwait(false);
            if (!entered) throw new TimeoutException("WS send gate timeout");
            try
            {
                if (!IsAvailable) return;   // 排隊等鎖的過程中對端可能已斷開,別再往 WebSocket 寫
                byte[] buff = Encoding.UTF8.GetBytes(msg);
                // The token cancels SendAsync after 8 s; any exception from the send propagates
                // after finally has released the gate.
                using (var timeout = new CancellationTokenSource(SendTimeoutMs))
                    await WebSocket.SendAsync(new ArraySegment<byte>(buff), WebSocketMessageType.Text, true, timeout.Token).ConfigureAwait(false);
            }
            finally { _sendGate.Release(); }
        }

        public void Close()
        {
            // 不阻塞 UI 线程
            try
            {
                if (WebSocket != null && WebSocket.State == WebSocketState.Open)
                {
                    // The returned task is discarded, so Close returns at once and any error from
                    // the close handshake is not observed.
                    WebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
            }
            catch { }
            // Dispose runs whatever the socket state, and errors are swallowed so Close never
            // throws.
            try { WebSocket?.Dispose(); } catch { }
        }

        private class ConnectionInfoImpl : IWebPageConnectionInfo
        {
            public string ClientIpAddress { get; private set; }
            public int ClientPort { get; private set; }
            public ConnectionInfoImpl(IPEndPoint ep)
            {
                // A null endpoint or address gives an empty IP string and port 0.
                ClientIpAddress = ep != null && ep.Address != null ? ep.Address.ToString() : "";
                ClientPort = ep != null ? ep.Port : 0;
            }
        }
    }

    public interface IWebPageConnection
    {
        Task Send(string msg);
        void Close();
        bool IsAvailable { get; }
        IWebPageConnectionInfo ConnectionInfo { get; }
    }
    public interface IWebPageConnectionInfo
    {
        string ClientIpAddress { get; }
        int ClientPort { get; }
    }
}
