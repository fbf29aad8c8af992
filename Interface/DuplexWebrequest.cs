/*
 * Sends through the base port and also runs an HttpListener on ReceiveAddr, queuing the UTF-8 body
 * of every incoming request as one string reply. The listener loop runs on a background task until
 * Close stops the listener, which ends the loop through a caught exception.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Interface
{
    /// <summary>A WebrequestPort that also listens at ReceiveAddr: the body of each request sent there is a reply.</summary>
    public class DuplexWebrequest : WebrequestPort
    {
        public string ReceiveAddr;
        private HttpListener listener;

        public override void Open()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(ReceiveAddr.EndsWith("/") ? ReceiveAddr : ReceiveAddr + "/");
            listener.Start();
            // The loop keeps this local, so Close clearing the field does not touch it.
            HttpListener opened = listener;
            Task.Run(async () =>
            {
                try
                {
                    while (opened.IsListening)
                    {
                        HttpListenerContext context = await opened.GetContextAsync();
                        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                            Receive(reader.ReadToEnd());
                        // Closing the response answers the sender with no body.
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
                catch (System.ObjectDisposedException) { }
            });
            base.Open();
        }

        public override void Close()
        {
            listener?.Close();
            listener = null;
            base.Close();
        }
    }
}
