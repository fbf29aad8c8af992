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
}
