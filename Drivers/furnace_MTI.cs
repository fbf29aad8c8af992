/*
 * Drives a temperature controller with eight-byte binary frames. Each frame starts with 0x80 +
 * Addr twice and ends with two bytes that depend on Addr and the payload. initialize sends two
 * setup frames 100 ms apart, getValue("temp") sends a read frame, and setValue("temp") writes a
 * setpoint in tenths. receiver accepts only ten-byte replies whose last word matches a recomputed
 * sum, and reports the first word divided by 10.
 */
using System.Collections.Generic;
using System.Threading;

namespace Drivers
{
    public class furnace_MTI : Driver
    {
        public int Addr;
        private string control = "temp";
        public furnace_MTI(Dictionary<string, string> param) : base(param)
        {
            // Read from "temp_addr"; a missing or non-numeric entry throws here.
            Addr = int.Parse(ParamList[control + "_addr"]);
        }
        public override event SendDataHandle SendData;

        public override void initialize()
        {

            SendData(Driver.strToHexByte((0x80 + Addr).ToString("X2") + " " + (0x80 + Addr).ToString("X2") + " 43 15 04 00 " + (0x47 + Addr).ToString("X2") + " 15"));
            // Blocks the calling thread between the two setup frames.
            Thread.Sleep(100);
            SendData(Driver.strToHexByte((0x80 + Addr).ToString("X2") + " " + (0x80 + Addr).ToString("X2") + " 43 00 01 00 " + (0x44 + Addr).ToString("X2") + " 00"));

        }

        public override void end()
        {
        }

        public override void getValue(string control)
        {
            if (control == "temp")
                SendData(Driver.strToHexByte((0x80 + Addr).ToString("X2") + " " + (0x80 + Addr).ToString("X2") + " 52 00 00 00 " + (0x52 + Addr).ToString("X2") + " 00"));
        }

        public override void setValue(string control, object sv)
        {
            if (control == "temp")
            {
                // sv must hold a boxed double, otherwise the cast throws. 25.5 becomes 255 tenths,
                // and s becomes "000000ff".
                int v = (int)((double)sv * 10);
                string s = v.ToString("x8");
                string v1 = s.Substring(4, 2);
                string v2 = s.Substring(6, 2);
                // The sum's low 16 bits are split like v, and the low byte is sent first. With
                // Addr 1 and v 255, p is 6979, or 0x1B43, and the frame is "81 81 43 1A FF 00 43
                // 1B".
                string p = (6656 + v + 67 + Addr).ToString("x8");
                string p1 = p.Substring(4, 2);
                string p2 = p.Substring(6, 2);
                string address = (0x80 + Addr).ToString("X2");
                SendData(Driver.strToHexByte(address + " " + address + " 43 1A " + v2 + " " + v1 + " " + p2 + " " + p1));
            }
        }

        public override void receiver(object rawdata)
        {
            byte[] ba = (byte[])rawdata;
            // Replies of any other length are dropped with no message.
            if (ba.Length == 10)
            {
                // Each field is a little-endian 16-bit pair: low byte first, then high.
                int v = 256 * ba[1] + ba[0];
                int DID = 256 * ba[3] + ba[2];
                int RL = ba[4];
                int RH = ba[5];
                int m = 256 * ba[7] + ba[6];
                int n = 256 * ba[9] + ba[8];
                string p = (RH * 256 + RL + v + DID + m + Addr).ToString("x8");
                // The value is reported only when n equals the low 16 bits of the fields summed
                // with Addr; otherwise the reply is ignored.
                if (n == int.Parse(p.Substring(4, 4), System.Globalization.NumberStyles.HexNumber))
                {
                    // The raw value is in tenths, so 253 is reported as 25.3.
                    double temperature = (double)v / 10;
                    DataReturn(control, temperature);
                }
            }
        }
    }
}
