/*
 * Drives a flow controller through Modbus TCP frames and also holds frame builders for Modbus RTU
 * (485) and Modbus TCP. setValue clamps a flow setpoint, scales it to a register value and writes
 * it, then writes an on/off pin register if its last reported state differs. getValue requests one
 * register, and receiver decodes the reply into either unpacked output bits, a moving-average
 * reading passed to DataReturn, or a new on/off state. ModBus_TCP matches read replies to their
 * register through a static table keyed by transaction id, so a reply can only be decoded after
 * the request that produced it was built by DataToModbus.
 */
using Infos;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Drivers
{
    class MFC_S5134_v2 : Driver
    {
        override public event SendDataHandle SendData;
        /// <summary>
        /// Prefix for every parameter key read by the constructor, so "flow_max", "flow_addr" and
        /// so on must exist in the parameter list.
        /// </summary>
        string control = "flow";
        int max;
        int Addr;
        int precision;
        int onoffPin;
        double zero;
        double voltageRangeR;
        double voltageRangeW;
        ModBus_TCP modbus = new ModBus_TCP();
        /// <summary>
        /// Bits of the low byte of a reply to register 0x6D, least significant bit at index 0.
        /// </summary>
        byte[] DO_status = new byte[8];
        /// <summary>
        /// Starts at -1 so the first setValue always writes the on/off pin; receiver later sets it
        /// to 0 or 1.
        /// </summary>
        int onoff_state = -1;

        public MFC_S5134_v2(Dictionary<string, string> param) : base(param)
        {
            // Window size of the moving average; it defaults to 5 readings when no filter key is
            // given.
            if (ParamList.ContainsKey(control + "_filter"))
                len = Int32.Parse(ParamList[control + "_filter"]);
            else
                len = 5;
            // Slot 0 holds the write cursor (1..len), slots 1..len hold the last readings, and
            // slot len+1 holds their running sum.
            pv_arr = new double[1, len + 2];

            // A missing key throws from the dictionary indexer and a non-numeric value throws from
            // Parse, so construction fails unless all of these keys are present.
            max = Int32.Parse(ParamList[control + "_max"]);
            Addr = Int32.Parse(ParamList[control + "_addr"]);
            precision = Int32.Parse(ParamList[control + "_precision"]);
            zero = Double.Parse(ParamList[control + "_zero"]);
            onoffPin = Int32.Parse(ParamList[control + "_onoffpin"]);
            voltageRangeR = Double.Parse(ParamList[control + "_voltageranger"]);
            voltageRangeW = Double.Parse(ParamList[control + "_voltagerangew"]);
        }
        public override void initialize()
        {
            // Writes the value 255 (bytes 0, 255) to register 0x6D.
            byte[] buffer = new byte[2];
            buffer[1] = 255;
            SendData(modbus.DataToModbus(ModBus_TCP.Code.Write, 0x6D, buffer));
        }

        public override void end()
        {
            
        }

        public override void getValue(string control)
        {
            // Reads one register at 0x63 + Addr; receiver matches the same register as addr - 1 +
            // 0x64.
            SendData(modbus.DataToModbus(ModBus_TCP.Code.Read, 0x63 + Addr,
                1));
        }

        public override void setValue(string control, object _sv)
        {
            double sv = (double) _sv;
            if (control == "flow")
            {
                // Clamps the setpoint to 0..max before scaling.
                if (sv >= max)
                    sv = max;
                if (sv <= 0)
                    sv = 0;
                // Example: sv 50, max 100, zero 0, voltageRangeW 10 gives 0.5 * 10000 * 1 = 5000.
                double c = (sv + zero) / (max + zero) * 10000 * voltageRangeW / 10;
                // Splits the scaled value into high and low bytes; 5000 becomes 19, 136, with the
                // fraction dropped by the casts.
                byte[] buffer = { (byte)(c / 256) , (byte)(c % 256)};
                SendData(modbus.DataToModbus(ModBus_TCP.Code.Write, 0x6D + Addr, buffer));
                // A zero setpoint writes 5000 (bytes 19, 136) to the on/off pin and a nonzero one
                // writes 0; receiver reads 4000 or more back as state 0 and 1000 or less as state
                // 1.
                if (sv == 0 && onoff_state != 0)
                {
                    // Blocks the calling thread for one second before the pin write.
                    Thread.Sleep(1000);
                    SendData(modbus.DataToModbus(ModBus_TCP.Code.Write, 0x6D + onoffPin, new byte[] { 19, 136 }));
                }
                else if ( sv != 0 && onoff_state != 1)
                {
                    Thread.Sleep(1000);
                    SendData(modbus.DataToModbus(ModBus_TCP.Code.Write, 0x6D + onoffPin, new byte[] { 0, 0 }));
                }
            }
        }

        public override void receiver(Object RawData)
        {
            // For a single-register reply, Data is register high byte, register low byte, value
            // high byte, value low byte.
            byte[] Data = modbus.ModbusToData((byte[])RawData);

            // Only four-byte results are handled; the error result from ModbusToData is also four
            // bytes long.
            if (Data.Length == 4)
            {
                if (Data[1] == 0x6D)
                {
                    // Example: Data[3] = 5 gives DO_status[0] = 1, DO_status[1] = 0, DO_status[2]
                    // = 1 and the rest 0.
                    for (int i = 0; i < 8; i++)
                    {
                        DO_status[i] = (byte)(Data[3] % 2);
                        Data[3] /= 2;
                    }
                    return;
                }
                // Checks each item of this driver's group whose method string contains "R".
                foreach (string item in Info.GroupList[ParamList["group"]])
                {
                    if(ParamList[item+"_method"].IndexOf("R")>=0)
                    {

                        if (Int32.Parse(ParamList[item + "_addr"]) -1  + 0x64 == Data[1])
                        {
                            // Advances the cursor cyclically, e.g. with len 5 it runs 1, 2, 3, 4,
                            // 5, 1; the oldest reading is then subtracted from the sum and
                            // replaced.
                            pv_arr[0, 0] = ((int)pv_arr[0, 0]) % len + 1;
                            pv_arr[0, len + 1] = pv_arr[0, len + 1] - pv_arr[0, (int)pv_arr[0, 0]];
                            // Scales the 12-bit raw value: raw 4095 with voltageRangeR 1, max 100
                            // and zero 0 gives 100; until len readings arrive, empty slots count
                            // as zero in the average.
                            pv_arr[0, (int)pv_arr[0, 0]] = ((Data[2] * 256 + Data[3])/4095.0)*voltageRangeR*(max+zero) - zero;
                            pv_arr[0, len + 1] = pv_arr[0, len + 1] + pv_arr[0, (int)pv_arr[0, 0]];
                            // Truncates the average to 1/precision steps, e.g. 12.347 with
                            // precision 100 gives 12.34.
                            double value = Math.Floor(pv_arr[0, len + 1] / len * precision) / precision;
                            DataReturn(item, value);
                            return;
                        }
                        else if(Data[1] == onoffPin + 0x6D)
                        {
                            // Values between 1000 and 4000 leave onoff_state unchanged.
                            if ((Data[2] * 256 + Data[3]) >= 4000)
                                onoff_state = 0;
                            else if ((Data[2] * 256 + Data[3]) <= 1000)
                                onoff_state = 1;
                        }
                    }   
                }
                    
            }
        }

        
    }

    /// <summary>
    /// Builds and parses Modbus RTU frames: station, function code, two address bytes, two data
    /// bytes, then a CRC.
    /// </summary>
    public class ModBus_485
    {
        public enum Code { C1 = 0x01, C2 = 0x02, Read = 0x03, C4 = 0x04, C5 = 0x05, Write = 0x06 };
        public byte ModAddr { get; set; }
        public ModBus_485()
        {
            ModAddr = 0xFF;
        }
        public ModBus_485(byte ma)
        {
            ModAddr = ma;
        }
        public ModBus_485(byte ma, SendDataHandle sendData)
        {
            ModAddr = ma;
        }

        /// <summary>
        /// Sends Count as two big-endian bytes, e.g. 300 becomes 1, 44.
        /// </summary>
        public byte[] DataToModbus(Code code, int Addr, int Count)
        { return DataToModbus(code, Addr, new byte[] { (byte)(Count / 256), (byte)(Count % 256) }); }

        public byte[] DataToModbus(Code code, int Addr, byte[] data)
        {
            if (data.Length == 2 && Addr >= 0 && Addr < 65535)
            {
                byte[] buffer = new byte[] { ModAddr, (byte)code, (byte)(Addr / 256), (byte)(Addr % 256), data[0], data[1] };

                // The CRC is computed over the six header and data bytes and then appended low
                // byte first.
                buffer = CRC16(buffer);

                buffer = new byte[] { ModAddr, (byte)code, (byte)(Addr / 256), (byte)(Addr % 256), data[0], data[1], buffer[0], buffer[1] };
                return buffer;
            }
            // Data that is not two bytes long, or an address outside 0..65534, yields an empty
            // array.
            return new byte[] { };
        }

        public byte[] DataToModbus(int code, int Addr, int[] data)
        {
            Code c;
            // A code outside 1..6 becomes default(Code), the value 0, which is no named member.
            if (code >= 1 && code <= 6)
                c = (Code)code;
            else
                c = default(Code);
            byte[] d = new byte[data.Length];
            for (var i=0; i<data.Length; i++)
            {
                // Each int is cut to its low byte.
                d[i] = (byte)data[i];
            }
            return DataToModbus(c, Addr,d);
        }

        public byte[] DataToModbus(int code, int Addr, int Count)
        { return DataToModbus(code, Addr, new int[] { Count / 256, Count % 256 }); }

        public byte[] ModbusToData(byte[] buffer)
        {
            // Frames shorter than four bytes and frames with a wrong CRC both give the two-byte
            // result 0xff, 0x00.
            if (buffer.Length < 4)
            {
                return new byte[] { 0xff, 0x00 };
            }
            byte[] Received = new byte[0];
            byte[] frame = new byte[buffer.Length - 2];
            byte[] crc = new byte[2];

            Array.Copy(buffer, 0, frame, 0, buffer.Length - 2);
            Array.Copy(buffer, buffer.Length - 2, crc, 0, 2);

            if (!CRC16(frame).SequenceEqual(crc))
            {
                return new byte[] { 0xff, 0x00 };
            }

            Received = new byte[buffer.Length - 3]; // station, register count, data: the function code and CRC are dropped
            Received[0] = buffer[0];
            // Turns the byte count of a read reply into a register count, e.g. 4 bytes becomes 2.
            Received[1] = (byte)(buffer[2] / 2);
            Array.Copy(buffer, 3, Received, 2, buffer.Length - 2 - 3);

            return Received;
        }

        /// <summary>
        /// Computes the Modbus CRC-16 (start 0xFFFF, reflected polynomial 0xA001) with the 16-bit
        /// register split into two bytes.
        /// </summary>
        private byte[] CRC16(byte[] bytes)
        {
            byte CRCHi = 0xFF;
            byte CRCLo = 0xFF;
            byte CRCHiNext = 0xA0;
            byte CRCLoNext = 0x01;
            for (int i = 0; i < bytes.Length; i++)
            {
                CRCLo = (byte)(CRCLo ^ bytes[i]);


                for (int j = 0; j < 8; j++)
                {
                    byte tempHi = CRCHi;
                    byte tempLo = CRCLo;
                    // Shifts the 16-bit value right one bit: bit 0 of the high byte moves into bit
                    // 7 of the low byte.
                    CRCHi = (byte)(CRCHi >> 1);
                    CRCLo = (byte)(CRCLo >> 1);
                    if ((tempHi & 0x01) == 0x01)
                        CRCLo = (byte)(CRCLo | 0x80);
                    // If the bit shifted out was set, the polynomial 0xA001 is XORed in.
                    if ((tempLo & 0x01) == 0x01)
                    {
                        CRCHi = (byte)(CRCHi ^ CRCHiNext);
                        CRCLo = (byte)(CRCLo ^ CRCLoNext);
                    }
                }
            }
            // Returned low byte first, the order the frame carries it.
            return new byte[] { CRCLo, CRCHi };
        }
    }

    /// <summary>
    /// Builds Modbus TCP requests with a random transaction id and decodes replies into register
    /// address plus data.
    /// </summary>
    public class ModBus_TCP
    {
        public enum Code { Read = 3, Write = 6 };
        private Random random;

        private byte[] transactionId = new byte[2];
        /// <summary>
        /// Shared by every instance: maps each transaction id to the register address of its read
        /// request, under _locker.
        /// </summary>
        private static byte[,] readAddr = new byte[65536, 2];
        private static Object _locker = new Object();

        public ModBus_TCP()
        {
            // Each instance pauses 100 ms on the constructing thread before creating its own
            // Random.
            Thread.Sleep(100);
            random = new Random();
        }
        
        public byte[] DataToModbus(Code code, int Addr, int Count)
        {
            // Only the Read code and an address in 0..65534 produce a frame; anything else gives
            // an empty array.
            if (Addr >= 0 && Addr < 65535 && code == Code.Read)
            {
                random.NextBytes(transactionId);
                // Header: transaction id, protocol 0, length 6, unit 0, then function code,
                // address and count filled below.
                var buffer = new byte[] { transactionId[0], transactionId[1], 0x00, 0x00, 0x00, 0x06, 0x00, (byte)code, 0, 0, 0, 0 };
                lock (_locker) 
                {
                    // Records the address under the transaction id so ModbusToData can report
                    // which register the reply belongs to.
                    readAddr[transactionId[0] * 256 + transactionId[1], 0] = buffer[8] = (byte)(Addr / 256);
                    readAddr[transactionId[0] * 256 + transactionId[1], 1] = buffer[9] = (byte)(Addr % 256);
                }
                buffer[10] = (byte)(Count / 256);
                buffer[11] = (byte)(Count % 256);

                return buffer;
            }
            return new byte[] { };
        }

        public byte[] DataToModbus(Code code, int Addr, byte[] data)
        {
            // Only the Write code with exactly two data bytes and an address in 0..65534 produces
            // a frame.
            if (data.Length == 2 && Addr >= 0 && Addr < 65535 && code == Code.Write)
            {
                random.NextBytes(transactionId);
                byte[] buffer = new byte[] { transactionId[0], transactionId[1], 0x00, 0x00, 0x00, 0x06, 0x00, (byte)code, (byte)(Addr / 256), (byte)(Addr % 256), data[0], data[1] };

                return buffer;
            }
            return new byte[] { };
        }

        public byte[] ModbusToData(byte[] buffer)
        {
            byte[] Received = new byte[0];

            // Replies shorter than 11 bytes give the error result 0xff, 0xff, 0, 0.
            if (buffer.Length < 8 + 3)
            {
                return new byte[] { 0xff, 0xff, 0x00, 0x00 };
            }

            switch (buffer[7])
            {
                case (byte)Code.Read:
                    // A read reply must be exactly the 9 header bytes plus the byte count given in
                    // buffer[8].
                    if (buffer.Length != 8 + 1 + buffer[8])
                        return new byte[] { 0xff, 0xff, 0x00, 0x00 };
                    Received = new byte[buffer[8] + 2];

                    Array.Copy(buffer, 9, Received, 2, buffer[8]);
                    lock (_locker)
                    {
                        // Puts the recorded request address in front of the data, looked up by the
                        // reply's transaction id.
                        Received[0] = readAddr[buffer[0] * 256 + buffer[1], 0];
                        Received[1] = readAddr[buffer[0] * 256 + buffer[1], 1];
                    }
                    break;
                case (byte)Code.Write:
                    if (buffer.Length != 8 + 4)
                        return new byte[] { 0xff, 0xff, 0x00, 0x00 };
                    // A write reply echoes address and value, which are copied as the four result
                    // bytes.
                    Received = new byte[4];

                    Array.Copy(buffer, 8, Received, 0, 4);
                    break;
                // Other function codes give an empty array.
                default:
                    break;
            }

            return Received;
        }
    }
}
