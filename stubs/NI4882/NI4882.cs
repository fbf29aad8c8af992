// Stand-in for the NI-488.2 library (NationalInstruments.NI4882), which is not served here. No GPIB
// hardware is on this machine: the environment variable NI4882_INSTRUMENTS maps GPIB addresses to
// instrument simulators on TCP, e.g. "GPIB0::5::0=127.0.0.1:5025;GPIB0::7::0=127.0.0.1:5026".
// A board exists when an instrument is mapped on it; a device talks to its simulator in lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace NationalInstruments.NI4882
{
    public class Address
    {
        public byte PrimaryAddress { get; }
        public byte SecondaryAddress { get; }

        public Address(byte primary, byte secondary)
        {
            PrimaryAddress = primary;
            SecondaryAddress = secondary;
        }
    }

    public class AddressCollection : List<Address>
    {
    }

    internal static class Instruments
    {
        /// <summary>(board, primary, secondary) to "host:port", from NI4882_INSTRUMENTS.</summary>
        public static Dictionary<Tuple<int, byte, byte>, string> Map()
        {
            var map = new Dictionary<Tuple<int, byte, byte>, string>();
            foreach (string entry in (Environment.GetEnvironmentVariable("NI4882_INSTRUMENTS") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = entry.Split('=');
                string[] address = pair[0].Trim().Substring(4).Split(new[] { "::" }, StringSplitOptions.None);
                map[Tuple.Create(int.Parse(address[0]), byte.Parse(address[1]), byte.Parse(address[2]))] = pair[1].Trim();
            }
            return map;
        }
    }

    public class Board
    {
        private readonly int number;
        public bool ListenOnlyMode { get; set; }

        public Board(int boardNumber)
        {
            if (!Instruments.Map().Keys.Any(k => k.Item1 == boardNumber))
                throw new InvalidOperationException("GPIB" + boardNumber + " is not present.");
            number = boardNumber;
        }

        /// <summary>
        /// This does nothing here, whereas NI-488.2 asserts IFC on the bus.
        /// </summary>
        public void SendInterfaceClear()
        {
        }

        public AddressCollection FindListeners()
        {
            var found = new AddressCollection();
            found.AddRange(Instruments.Map().Keys.Where(k => k.Item1 == number).Select(k => new Address(k.Item2, k.Item3)));
            return found;
        }
    }

    public class Device : IDisposable
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;

        public Device(int boardNumber, byte primaryAddress, byte secondaryAddress)
        {
            if (!Instruments.Map().TryGetValue(Tuple.Create(boardNumber, primaryAddress, secondaryAddress), out string endpoint))
                throw new InvalidOperationException("No listener at GPIB" + boardNumber + "::" + primaryAddress + "::" + secondaryAddress);
            string[] hostPort = endpoint.Split(':');
            client = new TcpClient(hostPort[0], int.Parse(hostPort[1]));
            stream = client.GetStream();
            stream.ReadTimeout = 3000;
        }

        public void Write(string data)
        {
            // A newline is appended when the string lacks one, so the line-based simulator sees a
            // whole command. The NI library sends the string as given.
            Write(Encoding.ASCII.GetBytes(data.EndsWith("\n") ? data : data + "\n"));
        }

        public void Write(byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        /// <summary>One line from the instrument, its end included.</summary>
        public byte[] ReadByteArray()
        {
            var line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                line.WriteByte((byte)b);
                if (b == '\n')
                    break;
            }
            return line.ToArray();
        }

        public string ReadString()
        {
            return Encoding.ASCII.GetString(ReadByteArray());
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
