/*
 * Opens a serial line with the configured settings, 9600 baud 8N1 by default, and hands its base
 * stream to the StreamPort reader, which gathers the replies.
 */
using System.IO.Ports;

namespace Interface
{
    public class SerialPort : StreamPort
    {
        public string PortName;
        public int BaudRate = 9600;
        public Parity Parity = Parity.None;
        public int DataBits = 8;
        public StopBits StopBits = StopBits.One;
        private System.IO.Ports.SerialPort serial;

        public override bool IsOpen
        {
            get { return serial != null && serial.IsOpen; }
        }

        protected override bool DataWaiting
        {
            // The read loop keeps appending bytes the driver has already buffered to the current
            // reply.
            get { return serial.BytesToRead > 0; }
        }

        public void Open()
        {
            serial = new System.IO.Ports.SerialPort(PortName, BaudRate, Parity, DataBits, StopBits);
            serial.Open();
            StartReading(serial.BaseStream);
        }

        public void Close()
        {
            // Close keeps the object, so IsOpen turns false; Dispose releases it.
            serial?.Close();
        }

        public void Dispose()
        {
            serial?.Dispose();
            serial = null;
        }
    }
}
