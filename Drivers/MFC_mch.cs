/*
 * Drives a flow controller through a board that accepts text commands. initialize sets pins 1–4 as
 * outputs and 5–8 as inputs, and starts PWM channels 9–12 with the shared period. setValue sets a
 * PWM width on channel Addr + 8 for flow, or drives a pin high or low for on/off. getValue asks
 * five times for ADC channel Addr + 4. receiver scales each matching "adc" line into the moving
 * average and reports only when that line is the last complete one in the chunk.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;

namespace Drivers
{
    class MFC_mch : Driver
    {
        public override event SendDataHandle SendData;
        int max;
        int Addr;
        string control="flow";
        int precision;
        /// <summary>
        /// PWM period; a flow setpoint is sent as a width in this range.
        /// </summary>
        int period = 50000;
        double zero;
        public MFC_mch(Dictionary<string, string> param) : base(param)
        {
            if(ParamList.ContainsKey(control + "_filter"))
            {
                len = int.Parse(ParamList[control + "_filter"]);
            }
            else
            {
                // The window defaults to 25 samples when "flow_filter" is absent.
                len = 25;
            }
            // Column 0 holds the ring index, columns 1..len the samples, and column len+1 their
            // running sum.
            pv_arr = new double[1, len + 2];
            max = int.Parse(ParamList[control + "_max"]);
            Addr = int.Parse(ParamList[control + "_addr"]);
            precision = int.Parse(ParamList[control + "_precision"]);
            zero = double.Parse(ParamList[control + "_zero"]);
        }

        public override void initialize()
        {
            // Sends the whole configuration as one newline-separated string; the "0" format leaves
            // no decimals in the period.
            SendData("pin 1 out\n" +
                    "pin 2 out\n" +
                    "pin 3 out\n" +
                    "pin 4 out\n" +
                    "pin 5 in\n" +
                    "pin 6 in\n" +
                    "pin 7 in\n" +
                    "pin 8 in\n" +
                    "pwm 9 period " + period.ToString("0") + "\n" +
                    "pwm 9 on\n" +
                    "pwm 10 period " + period.ToString("0") + "\n" +
                    "pwm 10 on\n" +
                    "pwm 11 period " + period.ToString("0") + "\n" +
                    "pwm 11 on\n" +
                    "pwm 12 period " + period.ToString("0") + "\n" +
                    "pwm 12 on\n");
        }

        public override void end()
        {

        }

        public override void getValue(string control)
        {
            string sendStr = "";
            // Five identical requests per poll, so one poll can add up to five samples to the
            // window.
            for (int i = 0; i < 5; i++)
            {
                // Addr 1 reads "adc 5", the same channel receiver matches with Addr - 1 + 5.
                sendStr = sendStr + "adc " + (Addr + 4).ToString() + "\n";
            }
            SendData(sendStr);
        }

        public override void setValue(string control, object rawsv)
        {
            if (control == "onoff")
            {
                // Accepts any object and compares its lowercased text with "on"/"off"/"1"/"0";
                // anything else sends nothing.
                string onoffflg = rawsv.ToString().ToLower();
                if (onoffflg == "off" || onoffflg == "0")
                {
                    // The pin number is the raw "onoff_addr" string, inserted without parsing.
                    SendData("pin " + ParamList[control + "_addr"] + " lo\n");
                }
                if (onoffflg == "on" || onoffflg == "1")
                {
                    SendData("pin " + ParamList[control + "_addr"] + " hi\n");
                }
            }
            else if (control == "flow")
            {
                // Unlike onoff, flow needs rawsv to be a boxed double.
                double sv = (double)rawsv;
                if (sv >= max) sv = max;
                if (sv <= 0) sv = 0;
                // Example: max 100, zero 0, sv 25 and Addr 1 give 0.25*50000 = 12500, sent as "pwm
                // 9 width 12500".
                sv = (sv + zero) / (max + zero);
                sv = sv * period;
                int SetPoint = (int)(sv);
                SendData("pwm " + (Addr + 8).ToString() + " width " + SetPoint.ToString() + "\n");
            }
        }
        public override void receiver(object rawdata)
        {
            // Splits on newline; the loop skips the last piece as incomplete.
            string[] receive_str = Encoding.ASCII.GetString((byte[])rawdata).Split('\n');

            for (int i = 0; i < receive_str.Length - 1; i++)
            {
                string[] receive_tmp = receive_str[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                //エラー以外
                if (receive_tmp.Length == 3 && receive_tmp[0] == "adc" && receive_tmp[2] != "error")
                {
                    // int.Parse throws FormatException if the channel field is not a number.
                    if (Addr - 1 + 5 == int.Parse(receive_tmp[1]))
                    {
                        pv_arr[0, 0] = ((int)pv_arr[0, 0] % len) + 1;
                        pv_arr[0, len + 1] -= pv_arr[0, (int)pv_arr[0, 0]];
                        // Scales a reading in 0..255: 255 with max 100 and zero 0 gives 100.
                        pv_arr[0, (int)pv_arr[0, 0]] = double.Parse(receive_tmp[2]) / 255 * (max+zero)-zero;
                        pv_arr[0, len + 1] += pv_arr[0, (int)pv_arr[0, 0]];

                        // Only the last complete line, at index Length - 2, triggers DataReturn;
                        // earlier matches just update the buffer.
                        if (i == receive_str.Length - 2)
                        {
                            double rt = Math.Floor((pv_arr[0, len + 1] / len) * precision) / precision;
                            //mainで初期化している以下関数を呼び出しPVを返す
                            DataReturn(control, rt);
                            return;
                        }
                    }
                }
            }
            return;

        }
    }
}
