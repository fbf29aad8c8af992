/*
 * Drives a mass flow controller over Modbus TCP. The constructor reads the "flow_*" scaling
 * parameters. setValue turns a flow setpoint or an on/off request into a Modbus write, getValue
 * sends a read request, and receiver decodes replies into a moving-average present value handed
 * back through DataReturn. DO_status is shared between setValue and receiver: receiver refreshes
 * it from address-109 replies, and setValue rebuilds the whole output byte from it, so one pin can
 * change without clearing the others.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Drivers
{
    class MFC_S5134:Driver
    {

        /// <summary>
        /// Every request method invokes SendData directly, so the host must subscribe before
        /// initialize, getValue or setValue run.
        /// </summary>
        public override event SendDataHandle SendData;
        string control = "flow";
        int max;
        int Addr;
        int precision;
        ModBus_TCP modbus = new ModBus_TCP();
        /// <summary>
        /// Holds one slot per output bit; index 0 is the least significant bit of the written word.
        /// </summary>
        byte[] DO_status = new byte[8];
        double zero;
        double voltageRangeR;
        double voltageRangeW;
        public MFC_S5134(Dictionary<string, string> param) : base(param)
        {
            // len is the moving-average window; without a "flow_filter" entry it defaults to 25
            // samples.
            if (ParamList.ContainsKey(control + "_filter"))
            {
                len = int.Parse(ParamList[control + "_filter"]);
            }
            else
            {
                len = 25;
            }
            // Row 0 is a ring buffer: column 0 holds the last written slot (1..len), columns
            // 1..len hold the samples, and column len+1 holds their running sum, so a window of 25
            // needs 27 columns.
            pv_arr = new double[1, len + 2];
            // These keys are required; a missing key throws KeyNotFoundException and a non-numeric
            // value throws FormatException.
            max = int.Parse(ParamList[control + "_max"]);
            Addr = int.Parse(ParamList[control + "_addr"]);
            precision = int.Parse(ParamList[control + "_precision"]);
            zero = double.Parse(ParamList[control + "_zero"]);
            voltageRangeR = double.Parse(ParamList[control + "_voltageranger"]);
            voltageRangeW = double.Parse(ParamList[control + "_voltagerangew"]);
        }
        public override void initialize()
        {

            //最初のON
            byte[] DO_data = new byte[2];
            // Only the low byte is set, so 0x00FF is written to 109 with all eight low bits on;
            // DO_status is left unchanged here.
            DO_data[1] = 0xFF;
            SendData(modbus.DataToModbus(ModBus_TCP.Code.Write, 109, DO_data));

        }
        public override void end()
        {
        }
        public override void getValue(string control)
        {

            // Asks for address 99 + Addr; receiver matches a member's addr - 1 + 100, which is the
            // same number.
            SendData(modbus.DataToModbus(ModBus_TCP.Code.Read, 99 + Addr, 1));

        }
        
    public override void setValue(string control, object rawsv)
        {
            // rawsv must be a boxed double; an int or string throws InvalidCastException.
            double sv = (double)rawsv;

            if (control == "flow")
            {
                if (sv >= max) sv = max;
                if (sv <= 0) sv = 0;

                // Example: max 100, zero 0, voltageRangeW 10 and sv 50 give 50/100*10000*10/10 =
                // 5000.
                double setpointd = ((sv + zero) / (max + zero) * 10000) * voltageRangeW/10;
                // Splits the value into high and low bytes, so 5000 becomes {19, 136}; the casts
                // drop any fraction.
                Byte[] setpoint = { (byte)(setpointd / 256), (byte)(setpointd % 256) };

                SendData(modbus.DataToModbus(ModBus_TCP.Code.Write, 109 + Addr, setpoint));
            }
            else if (control == "onoff")
            {
                if (sv == 0 || sv == 1)
                {
                    // Inverts the request, so 1 stores 0 and 0 stores 1; any other value sends
                    // nothing.
                    sv = Math.Abs(sv - 1);
                    // onoff_pin is 1-based, so pin 1 maps to DO_status[0]; a pin outside 1..8
                    // throws IndexOutOfRangeException.
                    DO_status[(byte.Parse(ParamList["onoff_pin"]) - 1)] = (byte)sv;
                    byte[] DO_data = new byte[2];
                    for (int i = 0; i < 8; i++)
                    {
                        // Sets bit i of the low byte from DO_status[i]; the high byte stays 0.
                        DO_data[1] = (byte)(DO_data[1]+DO_status[i] * Math.Pow(2, i));
                    }

                    SendData(modbus.DataToModbus(ModBus_TCP.Code.Write, 109, DO_data));
                }


            }
        }
        public override void receiver(object RawData)
        {
            byte[] rt = modbus.ModbusToData((byte[])RawData);

            // Only four-byte results are handled; other lengths fall through to the final return.
            if (rt.Length == 4)
            {
                // A reply for 109 carries the output word; its low byte is unpacked into
                // DO_status, least significant bit first, and no PV is produced.
                if (rt[1] == 109)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        DO_status[i] = (byte)(rt[3] % 2);
                        rt[3] = (byte)(rt[3] / 2);
                    }
                    return;
                }
                foreach (string s in Infos.Info.GroupList[ParamList["group"]])
                {
                    // Only the first readable member ("R" in its method) whose address matches
                    // receives the value.
                    if (ParamList[s + "_method"].IndexOf("R") >= 0 && int.Parse(ParamList[s + "_addr"]) - 1 + 100 == rt[1])
                    {
                        // Advances the ring index through 1..len, wrapping from len back to 1; the
                        // initial 0 becomes 1.
                        pv_arr[0, 0] = ((int)pv_arr[0, 0] % len) + 1;

                        // Removes the sample about to be overwritten, so the sum always covers
                        // exactly the buffer's current contents.
                        pv_arr[0, len + 1] -= pv_arr[0, (int)pv_arr[0, 0]];
                        // Example: raw 4095, voltageRangeR 1, max 100 and zero 0 give 1*1*100 - 0
                        // = 100.
                        pv_arr[0, (int)pv_arr[0, 0]] = (((rt[2] * 256 + rt[3]) / 4095.0d) * voltageRangeR) * (max + zero) - zero;

                        pv_arr[0, len + 1] += pv_arr[0, (int)pv_arr[0, 0]];
                       
                        // The divisor is always len, so slots not yet filled count as zero. Floor
                        // with precision 10 keeps one decimal: 12.37 becomes 12.3.
                        double value = Math.Floor((pv_arr[0, len + 1] / len) * precision) / precision;

                        //mainで初期化している以下関数を呼び出しPVを返す
                        DataReturn(s, value);
                        return;
                    }
                    
                }

            }
            return;
        }
    }
}
