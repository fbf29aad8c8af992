/*
 * Switches one relay channel, chosen by "onoff_pin", by sending raw command bytes. Only setValue
 * does anything; the other overrides are empty.
 */
using System;
using System.Collections.Generic;

namespace Drivers
{
    class fan_relay_KM232 : Driver
    {
        private int pin;
        private string control = "onoff";
        public fan_relay_KM232(Dictionary<string, string> param) : base(param)
        {
            pin = int.Parse(ParamList[control + "_pin"]);
        }
        public override event SendDataHandle SendData;

        public override void end()
        {
        }
        public override void getValue(string control)
        {
        }
        public override void initialize()
        {
        }

        public override void setValue(string control, object sv)
        {
            int n = pin;
            int s = 0;
            // Unlike fan_relay, only "on" switches on here; "1" counts as off.
            if (sv.ToString().ToLower() == "on")
                s = 1;
            if (sv.ToString().ToLower() == "off")
                s = 0;
            if (n >= 1 && n <= 8)
            {
                // With pin 2 and "on", this builds "FF0201" and sends the bytes FF 02 01.
                SendData(Driver.strToHexByte("FF" + n.ToString("d2") + s.ToString("d2")));
            }
        }

        public override void receiver(object rawdata)
        {
        }
    }
}
