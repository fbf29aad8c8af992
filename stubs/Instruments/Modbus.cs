// Modbus instruments: an analog I/O module and a high-voltage supply on it, over Modbus TCP or Modbus RTU
// (a serial line, or RTU frames over TCP).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Instruments
{
    /// <summary>
    /// An analog I/O module: holding registers 0..65535, functions 3 (read) and 6 (write one). Register 109
    /// holds the eight digital outputs, registers 110.. the analog outputs (0..10000 for 0..10 V) and each
    /// input 100+k reads output 110+k back on 0..4095, as a flow meter reads its valve. Modbus TCP when
    /// Station is null, else Modbus RTU for that station (frames to other stations or with a bad CRC get no reply).
    /// </summary>
    public class AnalogModule : BinaryInstrument
    {
        public readonly ConcurrentDictionary<int, int> Registers = new ConcurrentDictionary<int, int>();
        public byte? Station;

        public int Register(int address)
        {
            return Registers.TryGetValue(address, out int value) ? value : 0;
        }

        protected virtual int Read(int address)
        {
            if (address >= 100 && address < 109)
                return (int)Math.Round(Register(address + 10) * 4095 / 10000.0);
            return Register(address);
        }

        protected virtual void Write(int address, int value)
        {
            Registers[address] = value;
        }

        protected override int FrameLength(List<byte> p)
        {
            if (Station != null)
                return 8; // station, function, address, count or value, CRC
            return p.Count < 6 ? 0 : 6 + (p[4] << 8 | p[5]);
        }

        protected override byte[] Frame(byte[] f)
        {
            byte[] pdu; // function, address, value or count
            if (Station != null)
            {
                if (f[0] != Station || Crc(f, 6) != (f[6] | f[7] << 8))
                    return null;
                pdu = f.Skip(1).Take(5).ToArray();
            }
            else
            {
                if (f.Length < 12)
                    return null;
                pdu = f.Skip(7).Take(5).ToArray();
            }
            int address = pdu[1] << 8 | pdu[2], word = pdu[3] << 8 | pdu[4];
            byte[] reply;
            if (pdu[0] == 6)
            {
                Write(address, word);
                reply = pdu; // the echo
            }
            else if (pdu[0] == 3)
            {
                var data = new List<byte> { 3, (byte)(2 * word) };
                for (int i = 0; i < word; i++)
                {
                    int v = Read(address + i);
                    data.Add((byte)(v >> 8));
                    data.Add((byte)v);
                }
                reply = data.ToArray();
            }
            else
            {
                reply = new byte[] { (byte)(pdu[0] | 0x80), 1 }; // illegal function
            }
            if (Station != null)
            {
                var rtu = new List<byte> { Station.Value };
                rtu.AddRange(reply);
                int crc = Crc(rtu.ToArray(), rtu.Count);
                rtu.Add((byte)crc);
                rtu.Add((byte)(crc >> 8));
                return rtu.ToArray();
            }
            var tcp = new List<byte> { f[0], f[1], 0, 0, 0, (byte)(reply.Length + 1), f[6] };
            tcp.AddRange(reply);
            return tcp.ToArray();
        }

        /// <summary>The Modbus RTU CRC of the first count bytes (sent low byte first).</summary>
        public static int Crc(byte[] data, int count)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }
    }

    /// <summary>
    /// A high-voltage supply (Spellman) on the analog module: a pulse on digital output OnPin while EnablePin
    /// is set turns it on, clearing EnablePin turns it off. While on, the read-backs 100+k follow the set
    /// points 110+k as on the module; while off they read 0.
    /// </summary>
    public class HvSupply : AnalogModule
    {
        public int EnablePin = 1, OnPin = 2;
        public bool On;

        protected override void Write(int address, int value)
        {
            base.Write(address, value);
            if (address != 109)
                return;
            if ((value >> (EnablePin - 1) & 1) == 0)
                On = false;
            else if ((value >> (OnPin - 1) & 1) == 1)
                On = true;
        }

        protected override int Read(int address)
        {
            return !On && address >= 100 && address < 109 ? 0 : base.Read(address);
        }
    }
}
