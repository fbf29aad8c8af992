/*
 * Reads and writes device metadata embedded in a driver source file. The metadata is Device XML
 * between the "=== DEVICE_META ===" and "=== END_META ===" marker lines, each line behind a
 * line-comment prefix; without markers the first bare device element is used. TryApplyFromFile
 * parses that XML and merges it into a DeviceNode through ConfigDocument.LoadDeviceFromElement,
 * adding only missing entries; TryWriteToFile serializes the node through
 * ConfigDocument.WriteDeviceChildren and splices it back into the same place, or prepends a new
 * marker block. Both report failure through return values instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace DalvaNia.Core.Models.ConfigEditor
{
    public static class DriverMetadata
    {
        /// <summary>
        /// Keys left out of the XML written to a driver file; unlike DeviceNode.KnownKeys it lists
        /// neither Class nor Group, so those two are written.
        /// </summary>
        public static readonly HashSet<string> ExcludedDeviceFields = new HashSet<string>(
            new[] { "Enable", "Port", "Type", "Driver", "PyDriver", "Script" },
            StringComparer.OrdinalIgnoreCase);

        private const string MetaStart = "=== DEVICE_META ===";
        private const string MetaEnd = "=== END_META ===";

        public static (int Fields, int Controls) TryApplyFromFile(string path, DeviceNode target)
        {
            // Missing input, a read failure, absent metadata or malformed XML all yield (0, 0),
            // the same result as a file that added nothing.
            if (target == null || string.IsNullOrEmpty(path) || !File.Exists(path))
                return (0, 0);

            string content;
            try { content = File.ReadAllText(path); }
            catch { return (0, 0); }

            var xmlContent = ExtractXmlFromCommentBlock(content);
            if (xmlContent == null) return (0, 0);

            XmlDocument xml;
            try
            {
                xml = new XmlDocument();
                xml.LoadXml(xmlContent);
            }
            catch { return (0, 0); }

            // Counts taken before and after the merge give the number of newly added fields (known
            // plus custom) and controls; 5 fields before and 7 after returns 2.
            int fieldsBefore = target.Fields.Count + target.CustomFields.Count;
            int controlsBefore = target.Controls.Count;

            ConfigDocument.LoadDeviceFromElement(xml.DocumentElement, target, addOnlyMissing: true);

            int fieldsAfter = target.Fields.Count + target.CustomFields.Count;
            int controlsAfter = target.Controls.Count;

            return (fieldsAfter - fieldsBefore, controlsAfter - controlsBefore);
        }

        public static string ExtractXmlFromCommentBlock(string source)
        {
            if (string.IsNullOrEmpty(source)) return null;

            int metaStart = source.IndexOf(MetaStart, StringComparison.Ordinal);
            if (metaStart >= 0)
            {
                // The end marker is searched only after the start marker, so an end marker
                // appearing earlier in the source is ignored.
                int metaEnd = source.IndexOf(MetaEnd, metaStart + MetaStart.Length, StringComparison.Ordinal);
                if (metaEnd >= 0)
                {
                    // The body begins on the line after the start marker; if that line break lies
                    // past the end marker (both markers on one line), control falls through to the
                    // legacy search.
                    int firstNewline = source.IndexOf('\n', metaStart);
                    if (firstNewline >= 0 && firstNewline < metaEnd)
                    {
                        var raw = source.Substring(firstNewline + 1, metaEnd - firstNewline - 1);
                        return StripCommentPrefixes(raw);
                    }
                }
            }

            // 레거시
            return ExtractLegacyDeviceXml(source);
        }

        private static string StripCommentPrefixes(string raw)
        {
            var sb = new StringBuilder();
            foreach (var line in raw.Split('\n'))
            {
                // Leading whitespace and one comment prefix (#, -- or //) are removed from each
                // line; any space after the prefix stays.
                var s = line.TrimStart();
                if (s.StartsWith("#")) s = s.Substring(1);
                else if (s.StartsWith("--")) s = s.Substring(2);
                else if (s.StartsWith("//")) s = s.Substring(2);
                sb.Append(s).Append('\n');
            }
            return sb.ToString();
        }

        private static string ExtractLegacyDeviceXml(string source)
        {
            // Legacy form: the first opening device tag in any letter case through the first
            // closing device tag after it, returned with both tags included.
            var openMatch = Regex.Match(source, @"<device\b[^>]*>", RegexOptions.IgnoreCase);
            if (!openMatch.Success) return null;

            int closeIdx = source.IndexOf("</device>", openMatch.Index + openMatch.Length, StringComparison.OrdinalIgnoreCase);
            if (closeIdx < 0) return null;

            int closeEnd = closeIdx + "</device>".Length;
            return source.Substring(openMatch.Index, closeEnd - openMatch.Index);
        }

        public static bool TryWriteToFile(string path, DeviceNode device)
        {
            if (string.IsNullOrEmpty(path) || device == null) return false;
            if (!File.Exists(path)) return false;

            try
            {
                var newXml = BuildDeviceXmlText(device);
                var content = File.ReadAllText(path);
                var fileExt = Path.GetExtension(path);

                var merged = MergeMetadata(content, newXml, fileExt);
                // Content that would not change is not rewritten, so the file is left untouched,
                // and this still counts as success.
                if (string.Equals(merged, content, StringComparison.Ordinal))
                    return true;

                File.WriteAllText(path, merged, new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        private static string BuildDeviceXmlText(DeviceNode d)
        {
            var xml = new XmlDocument();
            var root = xml.CreateElement("Device");
            xml.AppendChild(root);

            ConfigDocument.WriteDeviceChildren(xml, root, d, pyDriverOverride: null, excludeFields: ExcludedDeviceFields);

            // Two-space indentation, CRLF line breaks and no XML declaration, the same layout
            // BuildEmptyMetaBlock writes.
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                OmitXmlDeclaration = true,
                NewLineChars = "\r\n"
            };

            using (var sw = new StringWriter())
            {
                using (var xw = XmlWriter.Create(sw, settings))
                    xml.Save(xw);
                return sw.ToString();
            }
        }

        private static string MergeMetadata(string content, string newXml, string fileExt)
        {
            int metaStart = content.IndexOf(MetaStart, StringComparison.Ordinal);
            if (metaStart >= 0)
            {
                int metaEnd = content.IndexOf(MetaEnd, metaStart + MetaStart.Length, StringComparison.Ordinal);
                if (metaEnd >= 0)
                {
                    int firstNewline = content.IndexOf('\n', metaStart);
                    if (firstNewline >= 0)
                    {
                        // Keeps the start marker line and the whole end marker line, including its
                        // own prefix, and replaces everything between them with the freshly
                        // prefixed XML; the prefix comes from the file extension, not from the
                        // existing block.
                        int startOfEndLine = content.LastIndexOf('\n', metaEnd) + 1;
                        var prefix = GetLineCommentPrefix(fileExt);
                        var newBlock = PrefixEachLine(newXml, prefix);
                        return content.Substring(0, firstNewline + 1) + newBlock + content.Substring(startOfEndLine);
                    }
                }
            }

            var deviceOpenMatch = Regex.Match(content, @"<device\b[^>]*>", RegexOptions.IgnoreCase);
            if (deviceOpenMatch.Success)
            {
                int deviceCloseIdx = content.IndexOf("</device>", deviceOpenMatch.Index + deviceOpenMatch.Length, StringComparison.OrdinalIgnoreCase);
                if (deviceCloseIdx >= 0)
                {
                    int deviceCloseEnd = deviceCloseIdx + "</device>".Length;
                    // A lowercase "<device" tag keeps lowercase element names in the replacement;
                    // any other casing receives the generated Device element unchanged.
                    var replacement = deviceOpenMatch.Value.StartsWith("<device", StringComparison.Ordinal)
                        ? newXml.Replace("<Device>", "<device>").Replace("</Device>", "</device>")
                        : newXml;
                    return content.Substring(0, deviceOpenMatch.Index) + replacement + content.Substring(deviceCloseEnd);
                }
            }

            // With neither a marker block nor a device element present, a new marker block is
            // placed at the very start of the file.
            return BuildNewMetaBlock(newXml, fileExt) + content;
        }

        private static string BuildNewMetaBlock(string xmlText, string fileExt)
        {
            var prefix = GetLineCommentPrefix(fileExt);
            var sb = new StringBuilder();
            sb.Append(prefix).Append(MetaStart).Append("\r\n");
            sb.Append(PrefixEachLine(xmlText, prefix));
            sb.Append(prefix).Append(MetaEnd).Append("\r\n");
            return sb.ToString();
        }

        private static string GetLineCommentPrefix(string fileExt)
        {
            switch ((fileExt ?? "").ToLowerInvariant())
            {
                // Lua files get "-- ", C# files "// ", and every other extension, including none,
                // gets "# ".
                case ".lua": return "-- ";
                case ".cs": return "// ";
                default: return "# ";
            }
        }

        private static string PrefixEachLine(string text, string prefix)
        {
            var sb = new StringBuilder();
            // Line endings are normalized to LF before splitting, and the empty piece left by a
            // final newline is skipped, so "a\r\nb\r\n" becomes two prefixed lines, not three.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i == lines.Length - 1 && lines[i].Length == 0) continue;
                sb.Append(prefix).Append(lines[i]).Append("\r\n");
            }
            return sb.ToString();
        }

        public static string BuildEmptyMetaBlock(string fileExtension)
        {
            // Wraps a minimal device holding a single control, Method R and Expression 0, in a new
            // marker block.
            var emptyXml = "<" + "Device" + ">\r\n  <value type=\"control\">\r\n    <Method>R</Method>\r\n    <Expression>0</Expression>\r\n  </value>\r\n</" + "Device" + ">\r\n";
            return BuildNewMetaBlock(emptyXml, fileExtension);
        }
    }
}
