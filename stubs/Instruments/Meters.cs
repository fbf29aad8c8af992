// Serial meters with binary frames: an MTI furnace controller and a DMM that streams its display.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Instruments
{
    /// <summary>
    /// An MTI furnace controller (AI protocol). Requests are 8 bytes: 0x80+Address twice, 0x52 (read) or 0x43
    /// (write), the parameter, the value low byte first (write) and a checksum low byte first: parameter*256
    /// + 82 + Address for a read, parameter*256 + 67 + value + Address for a write. Each is answered with 10
    /// bytes: temperature, set point (tenths of a degree), output, status, the parameter's value and their
    /// checksum with the Address. The set point is parameter 0x1A (where furnace_MTI writes it); the
    /// temperature reads the set point.
    /// </summary>
    public class Furnace : BinaryInstrument
    {
        public const int SetPointParameter = 0x1A;
        public int Address = 1;
        public readonly ConcurrentDictionary<int, int> Parameters = new ConcurrentDictionary<int, int>();

        protected override int FrameLength(List<byte> p)
        {
            return p[0] == 0x80 + Address ? 8 : 1; // a stray byte is dropped
        }

        protected override byte[] Frame(byte[] f)
        {
            if (f.Length != 8 || f[1] != f[0])
                return null;
            int parameter = f[3], value = f[4] | f[5] << 8, check = f[6] | f[7] << 8;
            if (f[2] == 0x43 && check == ((parameter * 256 + 67 + value + Address) & 0xFFFF))
                Parameters[parameter] = value;
            else if (f[2] != 0x52 || check != ((parameter * 256 + 82 + Address) & 0xFFFF))
                return null;
            int sv = Get(SetPointParameter), pv = sv, output = 0, status = 0, p = Get(parameter);
            int sum = (pv + sv + (status << 8 | output) + p + Address) & 0xFFFF;
            return new[] { pv, pv >> 8, sv, sv >> 8, output, status, p, p >> 8, sum, sum >> 8 }.Select(b => (byte)b).ToArray();
        }

        private int Get(int parameter)
        {
            return Parameters.TryGetValue(parameter, out int v) ? v : 0;
        }
    }

    /// <summary>
    /// A DMM (Metex/Voltcraft style, as read by m90EPC) that streams its display in 14-byte frames: byte j
    /// has j in its high nibble; byte 1 flags DC, AUTO and RS232, bytes 2..9 are four seven-segment digits
    /// (sign or decimal point in bit 8 of each first byte), byte 11 the milli scale and byte 13 volts.
    /// It shows Millivolts with four digits.
    /// </summary>
    public class Dmm : Instrument
    {
        public double Millivolts = 12.34;

        private static readonly Dictionary<char, int[]> Segments = new Dictionary<char, int[]>
        {
            { '0', new[] { 7, 13 } }, { '1', new[] { 0, 5 } }, { '2', new[] { 5, 11 } }, { '3', new[] { 1, 15 } },
            { '4', new[] { 2, 7 } }, { '5', new[] { 3, 14 } }, { '6', new[] { 7, 14 } }, { '7', new[] { 1, 5 } },
            { '8', new[] { 7, 15 } }, { '9', new[] { 3, 15 } }
        };

        protected override string Command(string[] words)
        {
            return "";
        }

        public override byte[] Talk()
        {
            double v = Math.Abs(Millivolts);
            int whole = Math.Max(1, (int)Math.Floor(Math.Log10(Math.Max(v, 1))) + 1);
            string shown = v.ToString("F" + Math.Max(0, 4 - whole), CultureInfo.InvariantCulture);
            var nibbles = new List<int> { 4 | 2 | 1 };
            bool mark = Millivolts < 0; // the sign before the first digit, then a point before a digit
            foreach (char c in shown)
            {
                if (c == '.')
                {
                    mark = true;
                    continue;
                }
                nibbles.Add((mark ? 8 : 0) | Segments[c][0]);
                nibbles.Add(Segments[c][1]);
                mark = false;
            }
            nibbles.AddRange(new[] { 0, 8, 0, 4, 0 });
            return nibbles.Select((n, i) => (byte)((i + 1) << 4 | n)).ToArray();
        }
    }
}
