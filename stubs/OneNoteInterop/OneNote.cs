// Stand-in for the OneNote desktop app behind Microsoft.Office.Interop.OneNote (COM, Windows only, not
// served here). Only what OnenoteLocal calls. A notebook is a folder, a section is a folder
// "<name>.one" in it, a page is a file "<n>.xml" in its section holding the page's XML (one:Page); an
// object's ID is its path, so every Application sees the same notebooks. Paths may be given with '\'.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.OneNote
{
    public enum CreateFileType { cftNone, cftNotebook, cftFolder, cftSection }

    public enum HierarchyScope { hsSelf, hsChildren, hsNotebooks, hsSections, hsPages }

    public enum XMLSchema { xs2007, xs2010, xs2013, xsCurrent }

    public enum PageInfo { piBasic, piBinaryData, piSelection, piBinaryDataSelection, piFileType, piBinaryDataFileType, piSelectionFileType, piAll }

    public enum NewPageStyle { npsDefault, npsBlankPageWithTitle, npsBlankPageNoTitle }

    public class Application
    {
        private static readonly XNamespace one = "http://schemas.microsoft.com/office/onenote/2013/onenote";
        private static readonly object files = new object();

        /// <summary>Opens a notebook (a folder) or a section of one ("name.one" relative to the notebook), making it if missing.</summary>
        public void OpenHierarchy(string bstrPath, string bstrRelativeToObjectID, out string pbstrObjectID, CreateFileType cftIfNotExist)
        {
            string path = bstrPath.Replace('\\', Path.DirectorySeparatorChar);
            if (!string.IsNullOrEmpty(bstrRelativeToObjectID))
                path = Path.Combine(bstrRelativeToObjectID, path);
            if (!Directory.Exists(path))
            {
                if (cftIfNotExist == CreateFileType.cftNone)
                    throw new DirectoryNotFoundException("OneNote: no notebook or section at " + path);
                Directory.CreateDirectory(path);
            }
            pbstrObjectID = Path.GetFullPath(path);
        }

        /// <summary>A notebook's sections or a section's pages, as OneNote's hierarchy XML.</summary>
        public void GetHierarchy(string bstrStartNodeID, HierarchyScope hsScope, out string pbstrHierarchyXmlOut, XMLSchema xsSchema)
        {
            XElement node;
            if (bstrStartNodeID.EndsWith(".one"))
            {
                node = new XElement(one + "Section", new XAttribute("name", Path.GetFileNameWithoutExtension(bstrStartNodeID)),
                    new XAttribute("ID", bstrStartNodeID), new XAttribute("path", bstrStartNodeID));
                if (hsScope != HierarchyScope.hsSelf)
                    foreach (string page in Pages(bstrStartNodeID))
                        node.Add(new XElement(one + "Page", new XAttribute("ID", page), new XAttribute("name", Title(Load(page)))));
            }
            else
            {
                node = new XElement(one + "Notebook", new XAttribute("name", Path.GetFileName(bstrStartNodeID)),
                    new XAttribute("ID", bstrStartNodeID), new XAttribute("path", bstrStartNodeID));
                if (hsScope != HierarchyScope.hsSelf)
                    foreach (string section in Directory.GetDirectories(bstrStartNodeID, "*.one").OrderBy(d => d))
                    {
                        GetHierarchy(section, hsScope == HierarchyScope.hsPages ? hsScope : HierarchyScope.hsSelf, out string sectionXml, xsSchema);
                        node.Add(XElement.Parse(sectionXml));
                    }
            }
            node.Add(new XAttribute(XNamespace.Xmlns + "one", one));
            pbstrHierarchyXmlOut = node.ToString();
        }

        public void CreateNewPage(string bstrSectionID, out string pbstrPageID, NewPageStyle npsNewPageStyle)
        {
            lock (files)
            {
                pbstrPageID = Path.Combine(bstrSectionID, (Pages(bstrSectionID).Length + 1) + ".xml");
                var page = new XElement(one + "Page", new XAttribute(XNamespace.Xmlns + "one", one), new XAttribute("ID", pbstrPageID),
                    new XAttribute("dateTime", DateTime.UtcNow.ToString("s") + "Z"));
                if (npsNewPageStyle != NewPageStyle.npsBlankPageNoTitle)
                    page.Add(new XElement(one + "Title", new XElement(one + "OE", new XElement(one + "T", new XCData("")))));
                File.WriteAllText(pbstrPageID, page.ToString());
            }
        }

        public void GetPageContent(string bstrPageID, out string pbstrPageXmlOut, PageInfo pageInfoToExport, XMLSchema xsSchema)
        {
            pbstrPageXmlOut = Load(bstrPageID).ToString();
        }

        /// <summary>Replaces a page's content with the page given (found by its ID).</summary>
        public void UpdatePageContent(string bstrPageChangesXmlIn, DateTime dateExpectedLastModified, XMLSchema xsSchema, bool force)
        {
            XElement page = XElement.Parse(bstrPageChangesXmlIn);
            string id = (string)page.Attribute("ID");
            if (id == null || !File.Exists(id))
                throw new ArgumentException("OneNote: no page with the ID " + id);
            lock (files)
                File.WriteAllText(id, page.ToString());
        }

        private static string[] Pages(string section)
        {
            return Directory.GetFiles(section, "*.xml").OrderBy(p => int.TryParse(Path.GetFileNameWithoutExtension(p), out int n) ? n : 0).ToArray();
        }

        private static XElement Load(string page)
        {
            lock (files)
                return XElement.Parse(File.ReadAllText(page));
        }

        private static string Title(XElement page)
        {
            return string.Concat(page.Elements(one + "Title").Descendants(one + "T").Select(t => t.Value));
        }
    }
}
