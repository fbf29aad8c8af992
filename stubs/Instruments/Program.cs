using System;
using System.Threading;

namespace Instruments
{
    public static class Program
    {
        /// <summary>
        /// Instruments.exe INSTRUMENT TRANSPORT WHERE ...: INSTRUMENT is mch, hp34401 or kmtronic;
        /// TRANSPORT is tcp, udp, ws or http with a port on 127.0.0.1, or serial with a device
        /// (one end of a pty pair, e.g. from socat). Several triples may follow each other.
        /// </summary>
        public static void Main(string[] args)
        {
            for (int i = 0; i + 2 < args.Length; i += 3)
            {
                Instrument instrument = args[i] == "mch" ? new PinBoard() : args[i] == "hp34401" ? new Multimeter() : (Instrument)new RelayBoard();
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
    }
}
