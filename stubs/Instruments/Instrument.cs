// Instrument simulators: each computes its replies from what it has been sent. Program.cs serves
// them on 127.0.0.1 (TCP, UDP, WebSocket, HTTP) or a serial line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Instruments
{
    /// <summary>A simulated instrument that answers text commands, one per line.</summary>
    public abstract class Instrument
    {
        /// <summary>Every command received, in order.</summary>
        public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();

        /// <summary>The reply to a chunk of lines (empty when there is none).</summary>
        public string Handle(string text)
        {
            var reply = new StringBuilder();
            foreach (string line in text.Split('\n', '\r').Where(l => l.Trim() != ""))
            {
                Received.Enqueue(line.Trim());
                try
                {
                    reply.Append(Command(line.Trim().Split(' ')));
                }
                catch (Exception)
                {
                    reply.Append("error\n");
                }
            }
            return reply.ToString();
        }

        protected abstract string Command(string[] words);

        /// <summary>True when the instrument frames its own bytes; the servers then hand it each chunk as it arrives.</summary>
        public virtual bool Binary
        {
            get { return false; }
        }

        /// <summary>The reply to a chunk of bytes; by default its text, handled line by line.</summary>
        public virtual byte[] Handle(byte[] data)
        {
            return Encoding.ASCII.GetBytes(Handle(Encoding.ASCII.GetString(data)));
        }

        /// <summary>What the instrument sends unasked, about ten times a second on a serial line (null: nothing).</summary>
        public virtual byte[] Talk()
        {
            return null;
        }
    }

    /// <summary>
    /// An instrument of a binary protocol: the bytes received are cut into frames (FrameLength), each
    /// logged in Received as hex ("01 06 00 6D") and answered by Frame.
    /// </summary>
    public abstract class BinaryInstrument : Instrument
    {
        private readonly List<byte> pending = new List<byte>();

        public override bool Binary
        {
            get { return true; }
        }

        /// <summary>The length of the frame at the start of the pending bytes; 0 while that is not yet known.</summary>
        protected abstract int FrameLength(List<byte> pending);

        /// <summary>The reply to one frame (null: none).</summary>
        protected abstract byte[] Frame(byte[] frame);

        protected override string Command(string[] words)
        {
            return "";
        }

        public override byte[] Handle(byte[] data)
        {
            var reply = new List<byte>();
            lock (pending)
            {
                pending.AddRange(data);
                int n;
                while (pending.Count > 0 && (n = FrameLength(pending)) > 0 && n <= pending.Count)
                {
                    byte[] frame = pending.GetRange(0, n).ToArray();
                    pending.RemoveRange(0, n);
                    Received.Enqueue(Hex(frame));
                    reply.AddRange(Frame(frame) ?? new byte[0]);
                }
            }
            return reply.ToArray();
        }

        public static string Hex(IEnumerable<byte> bytes)
        {
            return string.Join(" ", bytes.Select(b => b.ToString("X2")));
        }
    }

    /// <summary>
    /// The pin board of the MFC_mch driver: digital pins (pin N out|in|hi|lo), PWM outputs 9-12
    /// (pwm N period|width V, pwm N on|off) and ADC inputs 5-8. Each ADC input reads the duty
    /// cycle of PWM output N+4 on 0..255, as a flow meter reads back its valve.
    /// </summary>
    public class PinBoard : Instrument
    {
        public readonly Dictionary<int, string> Pins = new Dictionary<int, string>();
        private readonly Dictionary<int, double> period = new Dictionary<int, double>();
        private readonly Dictionary<int, double> width = new Dictionary<int, double>();

        protected override string Command(string[] w)
        {
            int n = int.Parse(w[1]);
            switch (w[0])
            {
                case "pin":
                    Pins[n] = w[2];
                    return "";
                case "pwm":
                    if (w[2] == "period") period[n] = double.Parse(w[3], CultureInfo.InvariantCulture);
                    if (w[2] == "width") width[n] = double.Parse(w[3], CultureInfo.InvariantCulture);
                    return "";
                case "adc":
                    period.TryGetValue(n + 4, out double p);
                    width.TryGetValue(n + 4, out double d);
                    return "adc " + n + " " + (p > 0 ? (int)System.Math.Round(d / p * 255) : 0) + "\n";
                default:
                    return "error\n";
            }
        }
    }

    /// <summary>An HP 34401A multimeter behind a Prologix-style adapter (++addr selects it); READ? gives its input.</summary>
    public class Multimeter : Instrument
    {
        public double Input = 1.5;
        public int Address;

        protected override string Command(string[] w)
        {
            switch (w[0].ToUpper())
            {
                case "++ADDR":
                    Address = int.Parse(w[1]);
                    return "";
                case "*IDN?":
                    return "HEWLETT-PACKARD,34401A,0," + Address + "\n";
                case "READ?":
                    return Input.ToString("+0.00000000E+00", CultureInfo.InvariantCulture) + "\n";
                default:
                    return "";
            }
        }
    }

    /// <summary>A KMtronic eight-relay board over HTTP: /FF0NS sets relay N to S, /FFE0XX all eight, /status.xml reports.</summary>
    public class RelayBoard : Instrument
    {
        public readonly int[] Relays = new int[9];

        protected override string Command(string[] w)
        {
            string path = w[0].Trim('/');
            if (path.StartsWith("FFE0"))
            {
                int bits = int.Parse(path.Substring(4), NumberStyles.HexNumber);
                for (int n = 1; n <= 8; n++)
                    Relays[n] = (bits >> (n - 1)) & 1;
            }
            else if (path.StartsWith("FF0") && path.Length == 6)
            {
                Relays[path[3] - '0'] = path[5] - '0';
            }
            var status = new StringBuilder("<response>");
            for (int n = 1; n <= 8; n++)
                status.Append("<relay" + n + ">" + Relays[n] + "</relay" + n + ">");
            return status.Append("</response>").ToString();
        }
    }

    /// <summary>
    /// An Alicat mass flow controller on a serial line (ASCII, lines end in CR). "A" polls unit A, "A32000"
    /// sets its set point in counts of 64000 for full scale, "AW16=N" writes register 16. Each is answered
    /// with the data frame "A +050.00 +050.00 N2": unit, mass flow, set point, gas. The flow follows the set point.
    /// </summary>
    public class Alicat : Instrument
    {
        public char Unit = 'A';
        public double FullScale = 100;
        public double SetPoint;
        public readonly Dictionary<int, int> Registers = new Dictionary<int, int>();

        protected override string Command(string[] w)
        {
            string c = w[0];
            if (c.Length == 0 || c[0] != Unit)
                return "";
            c = c.Substring(1);
            if (c.StartsWith("W") && c.Contains("="))
                Registers[int.Parse(c.Substring(1, c.IndexOf('=') - 1))] = int.Parse(c.Substring(c.IndexOf('=') + 1));
            else if (c != "")
                SetPoint = int.Parse(c) / 64000.0 * FullScale;
            string value = SetPoint.ToString("+000.00;-000.00", CultureInfo.InvariantCulture);
            return Unit + " " + value + " " + value + " N2\r";
        }
    }

    /// <summary>A KMtronic eight-relay board on RS-232: the frame FF 0N 0S sets relay N to S (1 on, 0 off).</summary>
    public class SerialRelayBoard : BinaryInstrument
    {
        public readonly int[] Relays = new int[9];

        protected override int FrameLength(List<byte> pending)
        {
            if (pending[0] != 0xFF)
                return 1; // not a frame start: dropped
            return 3;
        }

        protected override byte[] Frame(byte[] f)
        {
            if (f.Length == 3 && f[1] >= 1 && f[1] <= 8)
                Relays[f[1]] = f[2] == 1 ? 1 : 0;
            return null;
        }
    }
}

