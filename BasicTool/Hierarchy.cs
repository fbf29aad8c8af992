using System;

namespace BasicTool
{
    /// <summary>Keys of nested items (root, port or device, control) joined by a separator no element name holds.</summary>
    public static class Hierarchy
    {
        public static readonly string Separator = "|";

        public static string Join(params string[] parts)
        {
            return string.Join(Separator, parts);
        }

        public static string[] Split(string key)
        {
            return key.Split(new[] { Separator }, StringSplitOptions.None);
        }
    }
}
