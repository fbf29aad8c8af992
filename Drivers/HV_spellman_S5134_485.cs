/*
 * Drives the same high-voltage supply over Modbus RS-485 through a ModBus_485 framer bound to one
 * configured station address. It follows the same pattern as the TCP driver: output bits in
 * register 109 mirrored in DO_status, setpoints scaled to 0..10000, and readbacks averaged over
 * len samples. Register addressing differs, and receiver only accepts replies whose first byte
 * matches this station.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace Drivers
{
    public class HV_spellman_S5134_485 : Driver
    {
        /// <summary>
        /// Station address from the "modaddr" parameter; it is given to the framer and checked
        /// against every reply in receiver.
        /// </summary>
        byte ModAddr;
        ModBus_485 modbus;

        public override event SendDataHandle SendData;
        private byte[] DO_status = new byte[8];

        public HV_spellman_S5134_485(Dictionary<string, string> param) : base(param)
        {
            this.len = 5;
            // Three rows because receiver indexes rows directly by getpin, so getpins 1 and 2 are
            // usable (0 disables reads).
            pv_arr = new double[3, len + 2];
            this.ModAddr = byte.Parse(ParamList["modaddr"]);
            modbus = new ModBus_485(ModAddr);
        }

        public override void initialize()
        {
            byte[] temp = new byte[2] { 0, 0x00 };

            SendData(modbus.DataToModbus(ModBus_485.Code.Write, 109, temp));
        }
        public void switch_onoff(bool status)
        {
            if (status)
            {
                // Pins are 1-based; both enable and on are set, then on alone is cleared after 100
                // ms, giving a pulse.
                DO_status[byte.Parse(ParamList["onoff_pin_enable"]) - 1] = Convert.ToByte(true);
                DO_status[byte.Parse(ParamList["onoff_pin_on"]) - 1] = Convert.ToByte(true);

                byte[] DO = new byte[2];
                // Bit i of the second byte is DO_status[i]; e.g. pins 2 and 4 give 2 + 8 = 10.
                for (int i = 0; i < 8; i++)
                    DO[1] = (byte)(DO[1] + DO_status[i] * Math.Pow(2, i));

                SendData(modbus.DataToModbus(ModBus_485.Code.Write, 109, DO));

                Thread.Sleep(100);

                DO_status[byte.Parse(ParamList["onoff_pin_on"]) - 1] = Convert.ToByte(false);

                DO = new byte[2];
                for (int i = 0; i < 8; i++)
                    DO[1] = (byte)(DO[1] + DO_status[i] * Math.Pow(2, i));

                SendData(modbus.DataToModbus(ModBus_485.Code.Write, 109, DO));
            }
            else
            {
                // Switching off clears only enable; the on pin is already clear after the pulse
                // above.
                DO_status[byte.Parse(ParamList["onoff_pin_enable"]) - 1] = Convert.ToByte(false);
                byte[] DO = new byte[2];
                for (int i = 0; i < 8; i++)
                    DO[1] = (byte)(DO[1] + DO_status[i] * Math.Pow(2, i));

                SendData(modbus.DataToModbus(ModBus_485.Code.Write, 109, DO));
            }
        }

        public override void end()
        {
            byte[] temp = new byte[2] { 0, 0x00 };

            SendData(modbus.DataToModbus(ModBus_485.Code.Write, 109, temp));
        }

        public override void setValue(string control, object rawsv)
        {
            // Casts before checking the control, so even "onoff" needs a boxed double; anything
            // else throws InvalidCastException.
            var sv = (double)rawsv;

            if (control == "onoff")
            {
                // The cast truncates, so 0.5 acts as off and 1.9 as on; other values do nothing.
                if (0 == (int)sv) { this.switch_onoff(false); }
                if (1 == (int)sv) { this.switch_onoff(true); }
            }
            else
            {
                if ((sv <= double.Parse(ParamList[control + "_range"])) && (sv >= 0))
                {
                    int ch = getAddr(control, "set");

                    if (ch != 0)
                    {
                        // Same 0..10000 scaling as the TCP driver; e.g. a quarter of range gives
                        // 2500, sent as 9 and 196.
                        double temp = (sv) / double.Parse(ParamList[control + "_range"]) * 10000;
                        byte[] sdata = new byte[2] { (byte)(temp / 256), (byte)(temp % 256) };

                        // The register is 109 plus the setpin, so setpin 1 writes register 110.
                        SendData(modbus.DataToModbus(ModBus_485.Code.Write, 109 + ch, sdata));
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
                // The address is fixed at 100 and the configured getpin goes in the last argument,
                // unlike the TCP driver.
                SendData(modbus.DataToModbus(ModBus_485.Code.Read, 100, ch));//1:one register, 2:two registers
            }
        }


        private int getAddr(string control, string type)
        {
            int ch = 0;

            try
            {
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
            // Replies shorter or longer than four decoded bytes are dropped without notice.
            byte[] data = modbus.ModbusToData((byte[])RawData);

            if (data.Length == 4)
            {
                if (data[1] == 109)
                {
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
                            int ch = int.Parse(ParamList[control + "_getpin"]);

                            // Requires both the channel byte and the station address to match, so
                            // replies meant for other stations on the shared bus are skipped.
                            if ((ch == data[1]) && (ModAddr == data[0]))
                            {
                                // Advances the ring cursor 1..len; the running sum below then
                                // swaps the oldest sample for the new one.
                                pv_arr[ch, 0] = ((int)pv_arr[ch, 0]) % len + 1;
                                pv_arr[ch, len + 1] -= pv_arr[ch, (int)pv_arr[ch, 0]];
                                // Full count 4095 equals getrange; e.g. count 1000 with getrange 5
                                // gives about 1.221.
                                pv_arr[ch, (int)pv_arr[ch, 0]] = ((data[2] * 256 + data[3]) / 4095.0 * double.Parse(ParamList[control + "_getrange"]));
                                pv_arr[ch, len + 1] += pv_arr[ch, (int)pv_arr[ch, 0]];

                                // Truncates the average of the last len samples to three decimals.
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
