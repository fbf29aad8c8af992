namespace Interface
{
    /// <summary>A port with no transport, for drivers that reach their device themselves: what is written goes nowhere.</summary>
    public class VirtualPort : PortBase
    {
        private bool open;

        public override bool IsOpen
        {
            get { return open; }
        }

        public void Open()
        {
            open = true;
        }

        public void Close()
        {
            open = false;
        }

        public void Dispose()
        {
        }

        public void Write(byte[] buffer, int offset, int count)
        {
        }

        public void Write(string text)
        {
        }
    }
}
