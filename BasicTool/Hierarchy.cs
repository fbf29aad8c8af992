using System;

namespace BasicTool
{
    /// <summary>Keys of nested items (root, port or device, control) joined by a separator no element name holds.</summary>
    public static class Hierarchy
    {
        public static readonly string separator_1 = "|";

        public static string h1(params string[] parts)
        {
            return string.Join(separator_1, parts);
        }

        public static string[] d1(string key)
        {
            return key.Split(new[] { separator_1 }, StringSplitOptions.None);
        }
    }
}
