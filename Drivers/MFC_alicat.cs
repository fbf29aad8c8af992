/*
 * Talks to a flow controller over an ASCII line protocol addressed by one letter. initialize and
 * end each send a fixed "W16=" command, getValue polls with the bare address, and setValue sends
 * the setpoint as an integer fraction of period. receiver parses carriage-return-separated reply
 * lines and feeds the first matching reading into a moving average.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Drivers
{
    class MFC_alicat:Driver
    {
        public override event SendDataHandle SendData;
        int precision;
        /// <summary>
        /// Full-scale setpoint count: with zero 0, a setpoint of max maps to 64000.
        /// </summary>
        int period = 64000;
        double zero;
        string Addr;
        double max;
        string control = "flow";
        public MFC_alicat(Dictionary<string, string> param) : base(param)
        {
            // Without "flow_filter", len keeps whatever value the base Driver holds.
            if (ParamList.ContainsKey(control + "_filter"))
                {
                    len = int.Parse(ParamList[control + "_filter"]);
                }
            pv_arr = new double[1,len+2];
            max = double.Parse(ParamList[control + "_max"]);
            // Adds 0x40 to turn the number into a letter, so 1 becomes "A" and 2 becomes "B".
            Addr = ((char)(int.Parse(ParamList[control + "_addr"]) + 0x40)).ToString();
            precision = int.Parse(ParamList[control + "_precision"]);
            zero = double.Parse(ParamList[control + "_zero"]);
        }
        public override void end()
        {
            SendData(Addr + "W16=199\r");
        }

        public override void getValue(string control)
        {
            if (control == "flow")    
                SendData(Addr + "\r");
        
        }

        public override void initialize()
        {
            SendData(Addr + "W16=18375\r");

        }
        public override void setValue(string control, object rawsv)
        {
            double sv = (double)rawsv;
            
            if (control == "flow")
            {
                if (sv >= max) sv = max;
                if (sv <= 0) sv = 0;
                // Example: max 10, zero 0 and sv 2.5 give 0.25*64000 = 16000, sent as "A16000\r".
                sv = (sv+zero) / (max+zero);
                sv = sv * period;
                int SetPoint = (int)(sv);
                SendData(Addr + SetPoint.ToString() + "\r");
            }
        }
       
        public override void receiver(object rawdata)
        {
            // The piece after the final carriage return is treated as incomplete; the loop bound
            // skips it.
            string[] receive_str = Encoding.ASCII.GetString((byte[])rawdata).Split('\r');

            for (int i = 0; i < receive_str.Length - 1; i++)
            {
                string[] receive_tmp = receive_str[i].Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
                //エラー以外
                if (receive_tmp.Length >= 3 && receive_tmp[2] != "=" && receive_tmp[0] == Addr)
                {
                    // Moves the ring index through 1..len; the sum in column len+1 drops the old
                    // slot before the new one is added.
                    pv_arr[0, 0] = ((int)pv_arr[0, 0] % len) + 1;
                    pv_arr[0, len+1] -= pv_arr[0, (int)pv_arr[0, 0]];
                    // If parsing fails, the slot becomes 0 and enters the average as -zero.
                    double.TryParse(receive_tmp[1], out pv_arr[0, (int)pv_arr[0, 0]]);
                    pv_arr[0, (int)pv_arr[0, 0]] = pv_arr[0, (int)pv_arr[0, 0]]-zero;
                    pv_arr[0, len+1] += pv_arr[0, (int)pv_arr[0, 0]];

                    // Returns on the first matching line, so later readings in the same chunk are
                    // not used.
                    double rt = Math.Floor((pv_arr[0, len+1] / len) * precision) / precision;
                    //mainで初期化している以下関数を呼び出しPVを返す
                    DataReturn(control, rt);
                    return;
                }
            }
            return;
        }
    }
}
