/*
 * Wraps a single OneNote page as an XML document held in memory. One constructor loads an existing
 * page by its ID. The other creates a blank page in a section, sets its title and saves it.
 * AddText and AddTable only append Outline elements to the in-memory page. The changes reach
 * OneNote only when Update sends the whole document back.
 */
using Microsoft.Office.Interop.OneNote;
using System;
using System.Linq;
using System.Xml.Linq;

namespace OneNoteWR
{
    public class OneNotePage
    {
        #region Parameters

        /// <summary>
        /// Set only by the constructor that creates a page; it stays null for pages loaded by ID.
        /// </summary>
        public string Name;
        public string PageID;
        Application onenoteApp = new Application();
        string outputXML;

        /// <summary>
        /// Xns is taken from the root element and prefixes every element name built here. XPage is
        /// the Page element that content is appended to.
        /// </summary>
        XDocument XDoc;
        XNamespace Xns;
        XElement XPage;

        #endregion

        #region Construction Destruction

        public OneNotePage(string pageID)
        {
            PageID = pageID;

            onenoteApp.GetPageContent(PageID, out outputXML, PageInfo.piBasic, XMLSchema.xs2013);

            XDoc = XDocument.Parse(outputXML);
            Xns = XDoc.Root.Name.Namespace;
            // XDocument.Descendants includes the root element, so the root Page element itself is
            // found.
            XPage = XDoc.Descendants(Xns + "Page").FirstOrDefault();
        }

        public OneNotePage(string name, string sectionID)
        {
            Name = name;

            // The new page is created in the section named by sectionID, and its ID is returned
            // through PageID.
            onenoteApp.CreateNewPage(sectionID, out PageID, NewPageStyle.npsBlankPageWithTitle);
            onenoteApp.GetPageContent(PageID, out outputXML, PageInfo.piBasic, XMLSchema.xs2013);

            XDoc = XDocument.Parse(outputXML);
            Xns = XDoc.Root.Name.Namespace;
            XPage = XDoc.Descendants(Xns + "Page").FirstOrDefault();

            // ReplaceNodes replaces the Page's child nodes but keeps its attributes, including the
            // ID that UpdatePageContent uses to find the page. The title goes into CDATA, so
            // markup characters in Name stay literal text.
            XPage.ReplaceNodes(
                                new XElement(Xns + "Title",
                                                new XAttribute("style", "font-family:Calibri; font-size:20.0pt"),
                                                new XElement(Xns + "OE",
                                                                new XAttribute("alignment", "left"),
                                                                new XElement(Xns + "T", new XCData(Name))
                                                            )
                                            )
                              );

            this.Update();
        }
        public void Update()
        {
            // Sends the whole page XML back to OneNote. DateTime.MinValue means OneNote does not
            // compare the page's last-modified time before writing.
            onenoteApp.UpdatePageContent(XDoc.ToString(), DateTime.MinValue, XMLSchema.xs2013, false);
        }

        #endregion

        #region Function members

        /// <summary>
        /// Each call adds a separate Outline holding one paragraph, with the text kept literal as
        /// CDATA.
        /// </summary>
        public void AddText(string text, params int[] args)
        {
            XPage.Add(new XElement(Xns + "Outline",
                                    new XElement(Xns + "OEChildren",
                                                new XElement(Xns + "OE",
                                                            new XElement(Xns + "T", new XCData(text)))
                                                )
                                    )
                    );

        }

        /// <summary>
        /// Rows are split on '\n' and cells on '\t'. The number of columns comes from the first
        /// line. For example, "a\tb\nc" gives 2 columns and 2 rows, the second row being "c" and
        /// "". An empty string gives one empty cell.
        /// </summary>
        public void AddTable(string text)
        {
            string[] lines = text.Split('\n');
            int nColumns = lines[0].Split('\t').Length;
            int nRows = lines.Length;

            XElement XTable = new XElement(Xns + "Table",
                                            new XAttribute("bordersVisible", "true"),
                                            new XAttribute("hasHeaderRow", "true"));

            XElement XColumns = new XElement(Xns + "Columns");
            for (int i = 0; i < nColumns; i++)
            {
                XColumns.Add(new XElement(Xns + "Column",
                                           new XAttribute("index", i.ToString()),
                                           new XAttribute("width", "40")));
            }
            XTable.Add(XColumns);

            for (int j = 0; j < nRows; j++)
            {
                XElement XRow = new XElement(Xns + "Row");
                string[] values = lines[j].Split('\t');
                for (int i = 0; i < nColumns; i++)
                {
                    // Short rows are padded with empty cells, and cells beyond the first line's
                    // count are dropped.
                    string value = i < values.Length ? values[i] : "";
                    XRow.Add(new XElement(Xns + "Cell",
                                               new XElement(Xns + "OEChildren",
                                                    new XElement(Xns + "OE",
                                                            new XElement(Xns + "T", new XCData(value)))
                                               )));
                }
                XTable.Add(XRow);
            }

            // The table is wrapped in Outline, OEChildren and OE, the chain that holds a table on
            // a page.
            XPage.Add(new XElement(Xns + "Outline",
                                   new XElement(Xns + "OEChildren",
                                        new XElement(Xns + "OE", XTable)
                                        )
                                   )
                    );
        }
        #endregion

    }
}
