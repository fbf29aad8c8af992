/*
 * Base class for device drivers. It keeps the parameter dictionary and the host callbacks, and
 * shares GotoNext statically across all drivers. Subclasses use its filter fields and its helpers,
 * which turn hex text into bytes and build relay command strings.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Drivers
{
    public abstract class Driver
    {
        public abstract event SendDataHandle SendData;
        public abstract void initialize();
        public abstract void end();
        public abstract void getValue(string control);
        public abstract void setValue(string control, object sv);
        public abstract void receiver(object rawdata);
        /// <summary>
        /// In HP34401 one row holds the ring position at index 0, the samples at indexes 1 to len,
        /// and their running sum at index len + 1.
        /// </summary>
        protected double[,] pv_arr;
        protected int len = 5;//filter depth
        protected Dictionary<string, string> ParamList;
        public DataReturnHandle DataReturn;
        public CrossRefHandle CrossRef;
        public CrossCtrlHandle CrossCtrl;
        public ShowMsgHandle ShowMsg;
        public static GotoNextHandle GotoNext;
        public Driver(Dictionary<string, string> param)
        {
            ParamList = param;
        }
        /// <summary>
        /// Spaces are removed and an odd length is padded, so the last digit becomes a byte of its
        /// own. For example "A 1B" becomes "A1B " and then bytes 0xA1, 0x0B. A non-hex digit makes
        /// Convert.ToByte throw.
        /// </summary>
        protected static byte[] strToHexByte(string hexString)
        {
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
                hexString += " ";
            Byte[] returnBytes = new Byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2).Replace(" ", ""), 16);
            return returnBytes;
        }
        /// <summary>
        /// Only channels 1 to 8 are accepted, and any other n gives an empty string.
        /// Convert.ToInt32 rounds status to the nearest integer, so n = 3 with status 1 gives
        /// "FF0301".
        /// </summary>
        protected string KMtronic_encode(int n,double status)
        {
            if(n<1 || n > 8)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("FF0{0}0{1}", n, Convert.ToInt32(status));
            return sb.ToString();
        }
        protected string KMtronic_encode(string input)
        {
            // Needs exactly eight binary digits, otherwise it returns "". For example "00000101"
            // becomes 5 and then "FFE005".
            if (input.Length != 8)
                return "";

            // 将二进制字符串转换为十进制值
            int decimalValue = Convert.ToInt32(input, 2);

            // 将十进制值转换为十六进制字符串,并补齐两位
            string hexValue = decimalValue.ToString("x2").ToUpper();

            // 返回包含指令的十六进制字符串
            return "FFE0" + hexValue;
        }
    }
}
