/*
 * Drives one instrument through the NI-488.2 Device at the board, primary and secondary addresses.
 * A write that contains '?' is followed by a blocking read, and the bytes it returns become the
 * reply.
 */
using NationalInstruments.NI4882;

namespace Interface
{
    /// <summary>An instrument on a GPIB board; a query (a command with '?') is answered at once.</summary>
    public class GPIB_USB : PortBase
    {
        public int BoardAddress;
        public int PrimaryAddress;
        public int SecondaryAddress;
        private Device device;

        public override bool IsOpen
        {
            get { return device != null; }
        }

        public void Open()
        {
            device = new Device(BoardAddress, (byte)PrimaryAddress, (byte)SecondaryAddress);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            var data = new byte[count];
            System.Array.Copy(buffer, offset, data, 0, count);
            device.Write(data);
            // The '?' may be anywhere in the frame: "MEAS:VOLT?\n" triggers a read, while "*RST\n"
            // does not.
            if (System.Array.IndexOf(data, (byte)'?') >= 0)
                Receive(device.ReadByteArray());
        }

        public void Write(string text)
        {
            // ASCII gives one byte per character, so the text length is the byte count.
            Write(System.Text.Encoding.ASCII.GetBytes(text), 0, text.Length);
        }

        public void Close()
        {
            device?.Dispose();
            device = null;
        }

        public void Dispose()
        {
        }
    }
}
