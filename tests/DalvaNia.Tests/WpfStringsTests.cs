/*
 * Finds every "Str_…" string literal in the C# sources of DalvaNiaWPF and DalvaNia.Core, and
 * requires each one to have non-blank text in both the en and zh string dictionaries.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace DalvaNia.Tests
{
    /// <summary>The WPF front end's string files, as LocalizationService merges them for Core and the front end.</summary>
    public class WpfStringsTests
    {
        [Fact]
        public void EveryStringKeyTheCodeUsesIsInBothLanguages()
        {
            string root = Sandbox.Output;
            // Walks up from the output folder to the folder that holds DalvaNia.sln.
            while (!File.Exists(Path.Combine(root, "DalvaNia.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            string wpf = Path.Combine(root, "DalvaNiaWPF");
            // Files under obj folders are skipped, so generated sources do not add keys.
            var sources = Directory.GetFiles(wpf, "*.cs", SearchOption.AllDirectories)
                .Concat(Directory.GetFiles(Path.Combine(root, "DalvaNia.Core"), "*.cs", SearchOption.AllDirectories))
                .Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar));
            var used = sources.SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"(Str_\\w+)\"").Cast<Match>())
                .Select(m => m.Groups[1].Value).Distinct().ToList();
            // A key the code is known to use must be found, so a broken scan cannot pass with an
            // empty list.
            Assert.Contains("Str_Cfg_Err_WsTakenFmt", used);

            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            foreach (string language in new[] { "en", "zh" })
            {
                // A key counts only when its element has non-blank text, so an empty entry counts
                // as missing.
                var keys = XDocument.Load(Path.Combine(wpf, "Resources", "Strings." + language + ".xaml")).Root.Elements()
                    .Where(e => e.Value.Trim() != "").Select(e => (string)e.Attribute(x + "Key")).ToList();
                // The failure lists each missing key with its language, for example "zh: Str_…".
                Assert.Empty(used.Except(keys).Select(key => language + ": " + key));
            }
        }
    }
}
