using System.IO;
using System.Text;
using System.Threading;

namespace Interface
{
    /// <summary>A byte stream (serial line, TCP): what arrives in one burst is one reply.</summary>
    public abstract class StreamPort : PortBase
    {
        private Stream stream;

        /// <summary>More bytes are waiting to be read.</summary>
        protected abstract bool DataWaiting { get; }

        protected void StartReading(Stream opened)
        {
            stream = opened;
            new Thread(() => ReadLoop(opened)) { IsBackground = true }.Start();
        }

        private void ReadLoop(Stream source)
        {
            var buffer = new byte[4096];
            try
            {
                int n;
                while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var reply = new MemoryStream();
                    reply.Write(buffer, 0, n);
                    // Let the rest of the reply arrive.
                    Thread.Sleep(30);
                    while (DataWaiting && (n = source.Read(buffer, 0, buffer.Length)) > 0)
                        reply.Write(buffer, 0, n);
                    Receive(reply.ToArray());
                }
            }
            catch (IOException) { }
            catch (System.ObjectDisposedException) { }
            catch (System.InvalidOperationException) { }
        }

        /// <summary>
        /// Before the port is opened, what is written goes nowhere. The write and read timers of the
        /// port write from their own threads: one frame is written whole before the next.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            lock (this)
                stream?.Write(buffer, offset, count);
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Write(bytes, 0, bytes.Length);
        }
    }
}
