using System.Linq;
using System.Text;
using System.Xml;

namespace BasicTool
{
    public static class ValidateString
    {
        public static bool HasAlfabets(string s)
        {
            return s.Any(char.IsLetter);
        }

        /// <summary>True when s can be an XML element name.</summary>
        public static bool IsLegalForTag(string s)
        {
            try
            {
                XmlConvert.VerifyNCName(s);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>As IsLegalForTag, and s holds none of the refused characters.</summary>
        public static bool IsLegalForTag(string s, char[] refused)
        {
            return IsLegalForTag(s) && s.IndexOfAny(refused) < 0;
        }

        public static bool IsFirstCharNumber(string s)
        {
            return s.Length > 0 && char.IsDigit(s[0]);
        }

        /// <summary>Drops the characters an element name cannot hold, and those it cannot begin with.</summary>
        public static string CorrectIllegalTag(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (sb.Length == 0 ? XmlConvert.IsStartNCNameChar(c) : XmlConvert.IsNCNameChar(c))
                    sb.Append(c);
            }
            return sb.Length == 0 ? "Blank" : sb.ToString();
        }
    }
}
