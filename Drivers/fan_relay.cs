/*
 * Controls one channel of an eight-channel relay board, selected by "onoff_pin", by passing
 * KMtronic command strings with a "&true&GET" suffix to SendData. initialize asks for status and
 * then switches the channel off, and end also switches it off. receiver fills the status array
 * from either an XML reply or a "Status: " text line, and IsStop reads that array for the
 * configured pin.
 */
using System;
using System.Collections.Generic;

namespace Drivers
{
    class fan_relay : Driver
    {
        private int pin;
        public override event SendDataHandle SendData;
        /// <summary>
        /// The order is reversed: relay n is stored at index 8 - n, so relay 1 is at index 7 and
        /// relay 8 at index 0.
        /// </summary>
        private char[] status = { '0', '0', '0', '0', '0', '0', '0', '0' };
        private string control = "onoff";
        public fan_relay(Dictionary<string, string> param) : base(param)
        {
            // Throws in the constructor if "onoff_pin" is missing or not an integer.
            pin = int.Parse(ParamList[control + "_pin"]);
        }
        public override void end()
        {
            stop();
        }
        public override void getValue(string control)
        {
            SendData("status.xml&true&GET");
        }
        public override void initialize()
        {
            getValue("0");
            stop();
        }
        public void run()
        {
            pulse_on();
        }
        public void stop()
        {
            pulse_off();
        }
        public bool IsStop()
        {
            // A pin outside 1 to 8 makes this index fall outside the array and throw.
            if (status[8-pin] == '0')
            {
                return true;
            }
            return false;
        }
        public void pre_pulse()
        {
        }
        public void pulse_on()
        {
            setValue("pulse", 1);
        }
        public void pulse_off()
        {
            setValue("pulse", 0);
        }

        public override void setValue(string control, object sv)
        {
            // The control argument is ignored, so only the configured pin is switched.
            int n = pin;
            int s = 0;
            // Only "on" (any case) or "1" switches on, and any other value means off. With pin 3,
            // "on" sends "FF0301&true&GET".
            if (sv.ToString().ToLower() == "on" || sv.ToString() == "1")
                s = 1;
            if (sv.ToString().ToLower() == "off")
                s = 0;
            if (n >= 1 && n <= 8)
            {
                SendData(KMtronic_encode(n, s) + "&true&GET");
            }
        }

        public override void receiver(object rawdata)
        {
            string buff = (string)rawdata;
            if (buff.IndexOf("<response>") >= 0)
            {
                //IP relay rx xml
                for (int n = 1; n < 9; n++)
                {
                    // Adding 8 skips the tag "<relayN>", which is eight characters for a
                    // single-digit N, and reads the one-character state after it.
                    string s = buff.Substring(buff.IndexOf("<relay" + n.ToString() + ">") + 8, 1);
                    status[8 - n] = char.Parse(s);
                }
            }
            else
            {
                //RS232 relay rx string
                string[] rx = buff.Substring(buff.IndexOf("Status: ")+8,18).Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                // The 18 characters after "Status: " are split on spaces, and the status array is
                // updated only if exactly eight values come back. The first value goes to index 7,
                // which matches the XML mapping for relay 1.
                if (rx.Length == 8)
                {
                    for (int m = 0; m < 8; m++)
                    {
                        status[7 - m] = char.Parse(rx[m]);
                    }
                }
            }
        }
    }
}
