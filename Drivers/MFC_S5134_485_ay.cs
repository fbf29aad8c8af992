/*
 * Controls an RS-485 flow controller and ties a separate on/off channel to the flow setpoint.
 * After each flow write it may pause one second and write a fixed word to 109 + onoffPin, chosen
 * by whether the setpoint is zero. It skips that write when onoff_state, learned from readbacks of
 * that address, already matches. receiver feeds a moving average from flow readings, keeps
 * DO_status in step with address-109 replies and updates onoff_state from the on/off readback. The
 * filter window defaults to 5 samples here.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;

namespace Drivers
{
    class MFC_S5134_485_ay : Driver
    {

        public override event SendDataHandle SendData;
        string control = "flow";
        int max;
        int Addr;
        int precision;
        byte ModAddr;
        ModBus_485 modbus;
        /// <summary>
        /// One slot per output bit, refreshed by receiver from address-109 replies.
        /// </summary>
        byte[] DO_status = new byte[8];
        double zero;
        double zeroR;
        double voltageRangeR;
        double voltageRangeW;
        /// <summary>
        /// Offset added to 109 to form the on/off address, read from "flow_onoffpin".
        /// </summary>
        int onoffPin;

        public MFC_S5134_485_ay(Dictionary<string, string> param) : base(param)
        {
            if (ParamList.ContainsKey(control + "_filter"))
            {
                len = int.Parse(ParamList[control + "_filter"]);
            }
            else
            {
                // A smaller default window than the other Modbus drivers: 5 samples.
                len = 5;
            }
            // Ring layout: column 0 is the index, columns 1..len the samples, and column len+1 the
            // running sum.
            pv_arr = new double[1, len + 2];
            ModAddr = byte.Parse(ParamList["modaddr"]);
            max = int.Parse(ParamList[control + "_max"]);
            Addr = int.Parse(ParamList[control + "_addr"]);
            precision = int.Parse(ParamList[control + "_precision"]);
            zero = double.Parse(ParamList[control + "_zero"]);
            onoffPin = int.Parse(ParamList[control + "_onoffpin"]);
            voltageRangeR = double.Parse(ParamList[control + "_voltageranger"]);
            voltageRangeW = double.Parse(ParamList[control + "_voltagerangew"]);
            // Built after ModAddr is parsed because the encoder takes the slave address.
            modbus = new ModBus_485(ModAddr,SendData);
            // Without "flow_zeror", readings reuse the setpoint offset.
            if (ParamList.ContainsKey(control + "_zeror"))
            {
                zeroR = double.Parse(ParamList[control + "_zeror"]);
            }
            else
            {
                zeroR = zero;
            }
        }
         /// <summary>
         /// -1 means unknown, so the first flow setValue always sends an on/off write; only
         /// receiver sets it to 0 or 1.
         /// </summary>
         int onoff_state = -1;
        public override void initialize()
        {
            
            byte[] DO_data = new byte[2];
            // Writes 0x00FF to 109 at startup, setting the eight low bits; DO_status is not
            // changed here.
            DO_data[1] = 0xFF;
            SendData(modbus.DataToModbus(ModBus_485.Code.Write, 109, DO_data));

        }
        public override void end()
        {
        }
        public override void getValue(string control)
        {

            SendData(modbus.DataToModbus(ModBus_485.Code.Read, 100, Addr));

        }

        public override void setValue(string control, object rawsv)
        {
            // rawsv must be a boxed double, or the unboxing throws InvalidCastException.
            double sv = (double)rawsv;

            if (control == "flow")
            {
                if (sv >= max) sv = max;
                if (sv <= 0) sv = 0;

                // Example: max 100, zero 0, voltageRangeW 10 and sv 40 give 40/100*10000*10/10 =
                // 4000, sent as {15, 160}.
                double outV = ((sv + zero) / (max + zero) * 10000 * voltageRangeW) / 10;
                Byte[] sendV = { (byte)(outV / 256), (byte)(outV % 256) };

                SendData(modbus.DataToModbus(ModBus_485.Code.Write, 109 + Addr, sendV));

                // Uses the clamped sv, so any request at or below 0 takes the zero branch.
                if (sv == 0 && onoff_state != 0)
                {
                    // Blocks the calling thread for one second between the setpoint frame and the
                    // on/off frame.
                    Thread.Sleep(1000);
                    // 0x1388 is at or above 4000, so a readback of it sets onoff_state to 0 and
                    // stops repeats.
                    SendData(modbus.DataToModbus(ModBus_485.Code.Write,109 +  onoffPin, new Byte[2] { 0x13, 0x88 }));
                }
                else if(sv!=0 && onoff_state != 1)
                {
                    Thread.Sleep(1000);
                    // 0x0000 is at or below 1000, which receiver records as state 1. Until such a
                    // readback arrives, every nonzero setpoint repeats this write and the pause.
                    SendData(modbus.DataToModbus(ModBus_485.Code.Write, 109 + onoffPin, new Byte[2] { 0x00, 0x00 }));

                }
            }
        }
        public override void receiver(object RawData)
        {
            byte[] rt = modbus.ModbusToData((byte[])RawData);
            if (rt.Length == 4)
            {
                // An address-109 reply unpacks its low byte into DO_status, least significant bit
                // first.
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
                    // Both the flow check and the on/off check run only for members whose method
                    // contains "R".
                    if (ParamList[s + "_method"].IndexOf("R") >= 0)
                    {
                        // A flow reading must match the member's address and this slave's ModAddr.
                        if ( int.Parse(ParamList[s + "_addr"]) == rt[1] && ModAddr == rt[0])
                        {
                            // Advances the ring index through 1..len, wrapping back to 1.
                            pv_arr[0, 0] = ((int)pv_arr[0, 0] % len) + 1;

                            pv_arr[0, len + 1] -= pv_arr[0, (int)pv_arr[0, 0]];
                            // Example: raw 4095, voltageRangeR 1, max 100 and zeroR 0 give 100.
                            pv_arr[0, (int)pv_arr[0, 0]] = (((rt[2] * 256 + rt[3]) / 4095.0d) * voltageRangeR) * (max + zeroR) - zeroR;

                            pv_arr[0, len + 1] += pv_arr[0, (int)pv_arr[0, 0]];

                            // Averages over len and floors to 1/precision steps.
                            double value = Math.Floor((pv_arr[0, len + 1] / len) * precision) / precision;

                            //mainで初期化している以下関数を呼び出しPVを返す
                            DataReturn(s, value);
                            return;
                        }
                        // On/off readbacks do not return, and values strictly between 1000 and
                        // 4000 leave onoff_state unchanged.
                        if( onoffPin + 109 == rt[1] && ModAddr == rt[0])
                        {
                            if (rt[2] * 256 + rt[3] >= 4000)
                            {
                                onoff_state = 0;
                            }
                            else if (rt[2] * 256 + rt[3] <= 1000)
                            {
                                onoff_state = 1;
                            }
                        }
                    }

                }

            }
            return;
        }
    }
}
