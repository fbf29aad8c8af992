/*
 * Opens a OneNote notebook at a given path through the OneNote COM application and keeps a map of
 * its sections keyed by section name. The map is rebuilt by a background loop roughly once a
 * minute. The constructor opens the notebook, which sets BookID, and then starts that loop in
 * Update. Update and AddSection share Sections under sectionsLock. Dispose only signals the loop,
 * which ends at its next check once the current sleep is over, and then empties the map.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Xml;

using Microsoft.Office.Interop.OneNote;
using System.Threading;


namespace OneNoteWR
{
    public class OneNoteBook : IDisposable
    {
        #region Parameters

        /// <summary>
        /// Set by OpenHierarchy in the constructor; used for every hierarchy read and given to each
        /// OneNoteSection as its parent.
        /// </summary>
        public string BookID;
        public string Path;
        Application onenoteApp = new Application();

        /// <summary>
        /// xmlDoc, outputXML and xmlBook are reused by every pass of Update and are only touched
        /// while sectionsLock is held.
        /// </summary>
        XmlDocument xmlDoc = new XmlDocument();
        string outputXML;
        XmlElement xmlBook;


        /// <summary>
        /// Cancel is called in Dispose; Update checks it once per pass, before reading.
        /// </summary>
        CancellationTokenSource cancel_task;
        Task task;
        /// <summary>
        /// Replaced whole on each pass, so an entry added by AddSection survives only if the next
        /// hierarchy read lists that section.
        /// </summary>
        public Dictionary<string, OneNoteSection> Sections = new Dictionary<string, OneNoteSection>();
        readonly object sectionsLock = new object();


        #endregion

        #region Construction Destruction

        public OneNoteBook(string path)
        {
            Path = path;

            // cftNotebook opens the notebook at Path, or creates it if none exists there, and
            // returns its ID through BookID.
            onenoteApp.OpenHierarchy(Path, null, out BookID, CreateFileType.cftNotebook);

            cancel_task = new CancellationTokenSource();

            // The task is started at once and runs the endless loop in Update until cancel_task is
            // cancelled.
            task = new Task(Update, cancel_task.Token);
            task.Start();
        }

        void Update()
        {
            while (!cancel_task.IsCancellationRequested)
            {
                try
                {
                    // The sections are read into a map of their own, which takes the place of
                    // Sections whole; AddSection waits for it.
                    lock (sectionsLock)
                    {
                        // hsSections returns the notebook down to its sections, including those
                        // inside section groups.
                        onenoteApp.GetHierarchy(BookID, HierarchyScope.hsSections, out outputXML, XMLSchema.xs2013);

                        xmlDoc.LoadXml(outputXML);
                        xmlBook = xmlDoc.DocumentElement;

                        // GetElementsByTagName searches all descendants, so sections nested in
                        // section groups are collected too.
                        var SectionsXML = xmlBook.GetElementsByTagName("one:Section");
                        var sections = new Dictionary<string, OneNoteSection>();
                        foreach (XmlElement SectionXML in SectionsXML)
                        {
                            if (SectionXML.GetAttribute("isInRecycleBin") == "true")
                                continue;

                            string secName = SectionXML.GetAttribute("name");
                            int nTry = 0;
                            string ext = "";
                            // Repeated names get a numbered key: three sections named "Notes"
                            // become "Notes", "Notes_1" and "Notes_2". The suffixed key is also
                            // the name given to OneNoteSection.
                            while (sections.ContainsKey(secName + ext))
                            {
                                nTry++;
                                ext = "_" + nTry.ToString();
                            }
                            // Every pass constructs a fresh OneNoteSection, and each one reads all
                            // the pages of its section.
                            sections.Add(secName + ext, new OneNoteSection(secName + ext, BookID));
                        }
                        Sections = sections;
                    }
                }
                catch { }
                // A failed read waits as long as a good one before it is tried again.
                Thread.Sleep(62398);
            }
        }

        /// <summary>The section for a note's section name (without its last "_" part, if it has one), added if missing; returns its key in Sections.</summary>
        public string AddSection(string name)
        {
            // The part after the last "_" is cut off: "Notes_2" gives "Notes", "a_b_c" gives
            // "a_b", and "Notes" stays as it is.
            string secName = name.LastIndexOf("_") < 0 ? name : name.Substring(0, name.LastIndexOf("_"));
            lock (sectionsLock)
            {
                if (Sections.ContainsKey(secName))
                    return secName;

                try
                {
                    // If OneNoteSection throws, nothing is added, but secName is still returned,
                    // so the key may be absent from Sections.
                    Sections.Add(secName, new OneNoteSection(secName, BookID));
                }
                catch { }
            }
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
