using System.IO;
using System.Net;
using System.Text;

namespace Interface
{
    /// <summary>
    /// HTTP requests to http://IP:port/. Write(string) takes "path&amp;receiveData&amp;METHOD"
    /// (the last two may be left off for the port's ReceiveData and RequestMethod); when data is
    /// received, the response body is the reply.
    /// </summary>
    public class WebrequestPort : PortBase
    {
        public string IP;
        public string port;
        public bool ReceiveData = true;
        public string RequestMethod = "GET";
        private bool open;

        public override bool IsOpen
        {
            get { return open; }
        }

        public virtual void Open()
        {
            open = true;
        }

        public virtual void Close()
        {
            open = false;
        }

        public void Dispose()
        {
        }

        private string BaseAddress
        {
            get { return (IP.StartsWith("http") ? IP : "http://" + IP) + ":" + port + "/"; }
        }

        public void Write(string command)
        {
            string[] parts = command.Split('&');
            Request(parts[0], parts.Length > 1 ? bool.Parse(parts[1]) : ReceiveData, parts.Length > 2 ? parts[2] : RequestMethod, null);
        }

        /// <summary>Sends the bytes as the body of a request to the base address.</summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            var body = new byte[count];
            System.Array.Copy(buffer, offset, body, 0, count);
            Request("", ReceiveData, RequestMethod, body);
        }

        private void Request(string path, bool receive, string method, byte[] body)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseAddress + path.TrimStart('/'));
            request.Method = method;
            request.Timeout = 5000;
            if (body != null && method != "GET")
            {
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                if (receive)
                    Receive(text);
            }
        }
    }
}
