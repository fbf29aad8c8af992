using System;
using System.Threading;

namespace Instruments
{
    public static class Program
    {
        /// <summary>
        /// Instruments.exe INSTRUMENT TRANSPORT WHERE ...: INSTRUMENT is mch, hp34401, kmtronic, alicat, km232
        /// (the RS-232 relay board), modbus or modbus-rtu (the analog I/O module, Modbus TCP or RTU station 1),
        /// hv or hv-rtu (the high-voltage supply on it), mti (the furnace controller, address 1), dmm (the
        /// streaming DMM, serial only) or smtp (the mail server, tcp only); TRANSPORT is tcp, udp, ws or http
        /// with a port on 127.0.0.1, or serial with a device (one end of a pty pair, e.g. from socat).
        /// Several triples may follow each other.
        /// </summary>
        public static void Main(string[] args)
        {
            for (int i = 0; i + 2 < args.Length; i += 3)
            {
                if (args[i] == "smtp")
                {
                    new SmtpServer(int.Parse(args[i + 2]));
                    Console.WriteLine("smtp on tcp " + args[i + 2]);
                    continue;
                }
                Instrument instrument = Create(args[i]);
                switch (args[i + 1])
                {
                    case "tcp": Servers.Tcp(instrument, int.Parse(args[i + 2])); break;
                    case "udp": Servers.Udp(instrument, int.Parse(args[i + 2])); break;
                    case "ws": Servers.WebSocket(instrument, int.Parse(args[i + 2])); break;
                    case "http": Servers.Web(instrument, int.Parse(args[i + 2])); break;
                    case "serial": Servers.Serial(instrument, args[i + 2]); break;
                }
                Console.WriteLine(args[i] + " on " + args[i + 1] + " " + args[i + 2]);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        private static Instrument Create(string name)
        {
            switch (name)
            {
                case "mch": return new PinBoard();
                case "hp34401": return new Multimeter();
                case "alicat": return new Alicat();
                case "km232": return new SerialRelayBoard();
                case "modbus": return new AnalogModule();
                case "modbus-rtu": return new AnalogModule { Station = 1 };
                case "hv": return new HvSupply();
                case "hv-rtu": return new HvSupply { Station = 1 };
                case "mti": return new Furnace();
                case "dmm": return new Dmm();
                default: return new RelayBoard();
            }
        }
    }
}
