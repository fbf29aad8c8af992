/*
 * Opens a section file in a notebook, or creates it, and loads an OneNotePage for each page it
 * lists, keyed by page name. AddPage creates a new page under a name not yet in Pages and returns
 * that name.
 */
using Microsoft.Office.Interop.OneNote;
using System;
using System.Collections.Generic;
using System.Xml;

namespace OneNoteWR
{
    public class OneNoteSection
    {
        // Система обозначений:
        //  *ID - уникальные идентефикаторы объектов
        //  *XML - xml объекты

        #region Parameters

        public string Name;
        public string SectionID;
        Application onenoteApp = new Application();

        XmlDocument xmlDoc = new XmlDocument();
        string outputXML;
        XmlElement xmlSection;


        public Dictionary<string, OneNotePage> Pages = new Dictionary<string, OneNotePage>();

        #endregion

        #region Construction Destruction

        public OneNoteSection(string name, string bookID)
        {
            Name = name;

            // The relative path name + ".one" under bookID opens the section file, or creates it
            // if missing.
            onenoteApp.OpenHierarchy(name + ".one",bookID,out SectionID,CreateFileType.cftSection);
            onenoteApp.GetHierarchy(SectionID, HierarchyScope.hsPages, out outputXML, XMLSchema.xs2013);

            xmlDoc.LoadXml(outputXML);
            xmlSection = xmlDoc.DocumentElement;

            var PagesXML = xmlSection.GetElementsByTagName("one:Page");
            Pages.Clear();
            foreach (XmlElement PageXML in PagesXML)
            {
                string pName = PageXML.GetAttribute("name");
                string pID = PageXML.GetAttribute("ID");

                int nTry = 0;
                string ext = "";
                while (Pages.ContainsKey(pName + ext))
                {
                    nTry++;
                    ext = "_" + nTry.ToString();
                }
                Pages.Add(pName + ext, new OneNotePage(pID));
            }
        }

        public string AddPage(string name)
        {
            if (Pages.ContainsKey(name))
            {
                while (Pages.ContainsKey(name))
                {
                    string[] splitted = name.Split('_');
                    int number;
                    if ((splitted.Length > 1) && int.TryParse(splitted[splitted.Length - 1], out number))
                    {
                        int index = name.LastIndexOf("_" + number.ToString());
                        name = name.Substring(0, index + 1) + (number + 1).ToString();
                    }

                    else
                    {
                        name += "_2";
                    }
                }
            }
            // The chosen key is also the title of the new page.
            Pages.Add(name, new OneNotePage(name, SectionID));

            return name;
        }

        #endregion
    }
}
