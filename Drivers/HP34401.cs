/*
 * Reads a meter by sending an "++addr" line with the configured address at initialize and "READ?"
 * on each getValue. Each ASCII reply that parses as an invariant-culture number goes into a moving
 * average over len samples, and that average is reported as "value".
 */
using System.Collections.Generic;
using System.Text;

namespace Drivers
{
    class HP34401 : Driver
    {
        private string control = "value";
        public HP34401(Dictionary<string, string> param) : base(param)
        {
            if (ParamList.ContainsKey(control + "_filter"))
            {
                // "value_filter" replaces the default depth of 5, and the array is sized to match:
                // the position slot, len samples and the sum slot.
                len = int.Parse(ParamList[control + "_filter"]);
            }
            pv_arr = new double[1,len + 2];
        }
        public override event SendDataHandle SendData;

        public override void end()
        {
        }
        public override void getValue(string control)
        {
            SendData("READ?" + "\r\n");
        }
        public override void initialize()
        {
            SendData("++addr " + ParamList[control + "_addr"] + "\r\n");
        }

        public override void setValue(string control, object sv)
        {
        }

        public override void receiver(object rawdata)
        {
            string s = System.Text.Encoding.ASCII.GetString((byte[])rawdata);
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d))
                return;
            // The position cycles from 1 to len. With len 5, it goes 0 to 1 on the first reading
            // and 5 back to 1 on the sixth.
            pv_arr[0, 0] = ((int)pv_arr[0, 0] % len) + 1;
            // The sample about to be overwritten is taken out of the running sum first, so the sum
            // always covers the current len slots.
            pv_arr[0, len + 1] -= pv_arr[0, (int)pv_arr[0, 0]];
            // Readings above 1.0E+20 are capped so that one huge value cannot swamp the running
            // sum.
            if (d > 1.0E+20)
            {
                d = 1.0E+20;
            }
            pv_arr[0, (int)pv_arr[0, 0]] = d;
            pv_arr[0, len + 1] += pv_arr[0, (int)pv_arr[0, 0]];
            // Always divides by len, so before the buffer fills the average is low: a first
            // reading of 10 with len 5 reports 2.
            double v = pv_arr[0, len + 1] / len;
            DataReturn(control, v);
        }
    }
}
