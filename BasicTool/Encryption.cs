using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BasicTool
{
    public static class Encryption
    {
        /// <summary>16 hex digits: the middle eight bytes of the MD5 of the UTF-8 text.</summary>
        public static string MD5Encrypt16(string s)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s)), 4, 8).Replace("-", "");
            }
        }

        /// <summary>A group code is strong enough with eight characters or more, letters and digits both.</summary>
        public static bool IsValidGroupCode(string code)
        {
            return code != null && code.Length >= 8 && code.Any(char.IsLetter) && code.Any(char.IsDigit);
        }
    }
}
