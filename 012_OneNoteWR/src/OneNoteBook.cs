using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Xml;

using Microsoft;
using Microsoft.Office.Interop.OneNote;
using System.Threading;


namespace OneNoteWR
{
    public class OneNoteBook : IDisposable
    {
        #region Parameters

        public string BookID;
        public string Path;
        Application onenoteApp = new Application();

        XmlDocument xmlDoc = new XmlDocument();
        string outputXML;
        XmlElement xmlBook;


        CancellationTokenSource cancel_task;
        Task task;
        public Dictionary<string, OneNoteSection> Sections = new Dictionary<string, OneNoteSection>();


        #endregion

        #region Construction Destruction

        public OneNoteBook(string path)
        {
            Path = path;

            onenoteApp.OpenHierarchy(Path, null, out BookID, CreateFileType.cftNotebook);

            cancel_task = new CancellationTokenSource();

            task = new Task(Update, cancel_task.Token);
            task.Start();
        }

        void Update()
        {
            while (!cancel_task.IsCancellationRequested)
            {
                try
                {

                    onenoteApp.GetHierarchy(BookID, HierarchyScope.hsSections, out outputXML, XMLSchema.xs2013);

                    xmlDoc.LoadXml(outputXML);
                    xmlBook = xmlDoc.DocumentElement;

                    var SectionsXML = xmlBook.GetElementsByTagName("one:Section");
                    Sections.Clear();
                    foreach (XmlElement SectionXML in SectionsXML)
                    {
                        if (SectionXML.GetAttribute("isInRecycleBin") == "true")
                            continue;

                        string secName = SectionXML.GetAttribute("name");
                        int nTry = 0;
                        string ext = "";
                        while (Sections.ContainsKey(secName + ext))
                        {
                            nTry++;
                            ext = "_" + nTry.ToString();
                        }
                        Sections.Add(secName + ext, new OneNoteSection(secName + ext, BookID));
                    }
                    Thread.Sleep(62398);
                }
                catch { }
            }
        }

        /// <summary>The section for a note's section name (without its last "_" part), added if missing; returns its key in Sections.</summary>
        public string AddSection(string name)
        {
            string secName = name.Substring(0, name.LastIndexOf("_"));
            if (Sections.ContainsKey(secName))
                return secName;

            try
            {
                Sections.Add(secName, new OneNoteSection(secName, BookID));
            }
            catch { }
            return secName;
        }

        public void Dispose()
        {
            cancel_task.Cancel();
            Sections.Clear();
        }

        #endregion
    }
}
