/*
 * Drives a high-voltage supply over Modbus TCP. Each command is framed by ModBus_TCP and handed to
 * SendData, and replies come back through receiver. The digital outputs sit in register 109 as one
 * byte, mirrored in DO_status, which switch_onoff edits and receiver refreshes. Setpoints are
 * scaled against a configured range before writing, while readbacks are scaled, averaged over the
 * last len samples and reported through DataReturn.
 */
using System;
using System.Collections.Generic;
using System.Threading;


namespace Drivers
{
    public class HV_spellman_S5134 : Driver
    {
        public override event SendDataHandle SendData;
        ModBus_TCP modbus = new ModBus_TCP();
        /// <summary>
        /// Local copy of the eight output bits of register 109; element i is pin i+1 and becomes
        /// bit i of the written byte.
        /// </summary>
        private byte[] DO_status = new byte[8];

        public HV_spellman_S5134(Dictionary<string, string> param) : base(param)
        {
            this.len = 5;
            // Each row is one readback channel: column 0 is the ring cursor (1..len), columns
            // 1..len the last samples, column len+1 their running sum.
            pv_arr = new double[2, len + 2];
        }

        public override void initialize()
        {
            byte[] temp = new byte[2] { 0, 0x00 };

            SendData(modbus.DataToModbus(ModBus_TCP.Code.Write, 109, temp));
        }
        public void switch_onoff(bool status)
        {
            if (status)
            {
                // Configured pin numbers are 1-based; a pin outside 1..8 throws
                // IndexOutOfRangeException.
                DO_status[byte.Parse(ParamList["onoff_pin_enable"]) - 1] = Convert.ToByte(true);
                DO_status[byte.Parse(ParamList["onoff_pin_on"]) - 1] = Convert.ToByte(true);

                // Packs DO_status into the second byte; e.g. pins 1 and 3 set give 1 + 4 = 5.
                byte[] DO = new byte[2];
                for (int i = 0; i < 8; i++)
                    DO[1] = (byte)(DO[1] + DO_status[i] * Math.Pow(2, i));

                SendData(modbus.DataToModbus(ModBus_TCP.Code.Write, 109, DO));

                // Holds the on pin set for 100 ms, so the next write turns it into a pulse while
                // enable stays set.
                Thread.Sleep(100);

                DO_status[byte.Parse(ParamList["onoff_pin_on"]) - 1] = Convert.ToByte(false);

                DO = new byte[2];
                for (int i = 0; i < 8; i++)
                    DO[1] = (byte)(DO[1] + DO_status[i] * Math.Pow(2, i));

                SendData(modbus.DataToModbus(ModBus_TCP.Code.Write, 109, DO));
            }
            else
            {
                DO_status[byte.Parse(ParamList["onoff_pin_enable"]) - 1] = Convert.ToByte(false);
                byte[] DO = new byte[2];
                for (int i = 0; i < 8; i++)
                    DO[1] = (byte)(DO[1] + DO_status[i] * Math.Pow(2, i));

                SendData(modbus.DataToModbus(ModBus_TCP.Code.Write, 109, DO));
            }

        }

        public override void end()
        {
            byte[] temp = new byte[2] { 0, 0x00 };

            SendData(modbus.DataToModbus(ModBus_TCP.Code.Write, 109, temp));
        }

        public override void setValue(string control, object rawsv)
        {
            if (control == "onoff")
            {
                // Only "on" or "off", in any case, has an effect; a non-string value throws
                // InvalidCastException.
                if (((string)rawsv).ToLower() == "off") { this.switch_onoff(false); }
                if (((string)rawsv).ToLower() == "on") { this.switch_onoff(true); }
            }
            else
            {
                // The unboxing cast needs a boxed double; an int throws InvalidCastException.
                var sv = (double)rawsv;

                if ((sv <= double.Parse(ParamList[control + "_range"])) && (sv >= 0))
                {
                    int ch = getAddr(control, "set");

                    if (ch != 0)
                    {
                        // Maps 0..range onto 0..10000, sent high byte first; e.g. half range gives
                        // 5000, sent as 19 and 136.
                        double temp = (sv) / double.Parse(ParamList[control + "_range"]) * 10000;
                        byte[] sdata = new byte[2] { (byte)(temp / 256), (byte)(temp % 256) };

                        SendData(modbus.DataToModbus(ModBus_TCP.Code.Write, ch, sdata));
                    }
                }
                else
                {
                    throw new Exception(control + " out of range!");
                }
            }
        }

        public override void getValue(string control)
        {
            int ch = getAddr(control, "get");

            if (ch != 0)
            {
                SendData(modbus.DataToModbus(ModBus_TCP.Code.Read, ch, 1));//1:one register, 2:two registers
            }
        }


        private int getAddr(string control, string type)
        {
            int ch = 0;

            try
            {
                // Looks up control + "_setpin" or "_getpin"; a missing key or a non-numeric value
                // throws here.
                ch = int.Parse(ParamList[control + "_" + type + "pin"]);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return ch;
        }
        public override void receiver(object RawData)
        {
            byte[] data = modbus.ModbusToData((byte[])RawData);

            if (data.Length == 4)
            {
                if (data[1] == 109)
                {
                    // Unpacks the returned low byte into DO_status, least significant bit first.
                    for (int i = 0; i < 8; i++)
                    {
                        DO_status[i] = (byte)((data[3] % 2));
                        data[3] = (byte)(data[3] / 2);
                    }
                }
                else
                {
                    foreach (string control in Infos.Info.GroupList[ParamList["group"]])
                    {
                        if (ParamList[control + "_method"].IndexOf("R") >= 0)
                        {
                            // The row index is the getpin minus 100, so only getpins 100 and 101
                            // fit the two rows made in the constructor.
                            int ch = int.Parse(ParamList[control + "_getpin"]) - 100;

                            if (ch + 100 == data[1])
                            {
                                // Cycles the cursor through 1..len; with len 5, both 0 and 5
                                // become 1.
                                pv_arr[ch, 0] = ((int)pv_arr[ch, 0]) % len + 1;
                                // Removes the sample about to be overwritten so the sum covers the
                                // newest len values; until len readings arrive, empty slots count
                                // as zero.
                                pv_arr[ch, len + 1] -= pv_arr[ch, (int)pv_arr[ch, 0]];
                                // A raw count of 4095 maps to the full getrange; e.g. 2048 with
                                // getrange 30 gives about 15.004.
                                pv_arr[ch, (int)pv_arr[ch, 0]] = ((data[2] * 256 + data[3]) / 4095.0 * double.Parse(ParamList[control + "_getrange"]));
                                pv_arr[ch, len + 1] += pv_arr[ch, (int)pv_arr[ch, 0]];

                                // Averages over len and truncates, not rounds, to three decimals.
                                var value = Math.Floor(pv_arr[ch, len + 1] / len * 1000) / 1000;

                                DataReturn(control, value);

                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
