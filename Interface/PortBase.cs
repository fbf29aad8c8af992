using System.Collections.Concurrent;

namespace Interface
{
    public delegate void DataReceiveHandle(object sender);

    /// <summary>
    /// What every port class shares: replies wait in a queue, DataReceive tells that one has
    /// come (the port itself is the sender) and Read takes it. Each class has its own Open,
    /// Close, Dispose and Write(byte[], int, int) / Write(string), found by the wrapper through
    /// reflection; an instance is opened again after Close and Dispose.
    /// </summary>
    public abstract class PortBase
    {
        public event DataReceiveHandle DataReceive;
        private readonly ConcurrentQueue<object> replies = new ConcurrentQueue<object>();

        public abstract bool IsOpen { get; }

        protected void Receive(object reply)
        {
            replies.Enqueue(reply);
            DataReceive?.Invoke(this);
        }

        /// <summary>The oldest reply not read yet (byte[] or string), or null.</summary>
        public object Read()
        {
            return replies.TryDequeue(out object reply) ? reply : null;
        }
    }
}
