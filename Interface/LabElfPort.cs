using System;

namespace Interface
{
    /// <summary>
    /// A port to a device of another client (clientName, user) through the cloud. The cloud
    /// module sets Connect, since this assembly cannot refer to it: it opens the link for a port
    /// and returns what sends to the other client; what comes back it hands to Deliver.
    /// </summary>
    public class LabElfPort : PortBase
    {
        public string clientName;
        public string user;
        public static Func<LabElfPort, Action<object>> Connect;
        private Action<object> send;

        public override bool IsOpen
        {
            get { return send != null; }
        }

        public void Open()
        {
            if (Connect == null)
                throw new InvalidOperationException("The cloud is not connected.");
            send = Connect(this);
        }

        public void Close()
        {
            send = null;
        }

        public void Dispose()
        {
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            var data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            send(data);
        }

        public void Write(string text)
        {
            send(text);
        }

        public void Deliver(object reply)
        {
            Receive(reply);
        }
    }
}
