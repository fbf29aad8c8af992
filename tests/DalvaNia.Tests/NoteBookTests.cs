/*
 * Drives the client through a recipe run and checks the OneNote note written when the run ends. A
 * folder notebook is written through the local app, found through a registry path; an account
 * notebook is sent to a local Graph-like HTTP server after sign-in. Run edits the fixture's
 * workspace file, starts the client, waits for its ports, fills the recipe window through private
 * fields and clicks its Run button, then hands the client to each test's check before closing it.
 * The static Server and the sign-in state carry over between tests, so the web tests sign out
 * first and look up pages by the test's name.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using BasicTool;
using GraphServer;
using M_DataTable;
using Microsoft.Win32;
using OneNoteWR;
using PortWrapper;
using Xunit;

namespace DalvaNia.Tests
{
    /// <summary>Recipe notes, which the notebook writes when a run longer than NoteTime ends: to the local OneNote app
    /// (OnenoteLocal over the OneNote stand-in) for a folder notebook, else to web OneNote (the sign-in and Graph stand-in).</summary>
    public class NoteBookTests : ClientFixture
    {
        /// <summary>
        /// The folder test writes this App Paths key under LocalMachine before its run and deletes
        /// the key's tree afterwards.
        /// </summary>
        private const string OneNoteKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OneNote.exe";
        /// <summary>
        /// Static, so one server on a free port serves every test in the class, and its page list
        /// persists across them.
        /// </summary>
        private static readonly Server graph = new Server(Workspace.FreePort(), "lab@localhost");
        private readonly string root = "http://127.0.0.1:" + graph.Port;

        public NoteBookTests()
        {
            // Points the sign-in authority and the OneNote root at the local server before each
            // test. The assertion confirms that WebOneNote takes its root from this config value.
            ConfigInfo.SetConfigValue("SignInAuthority", root + "/common");
            ConfigInfo.SetConfigValue("OneNoteRootUrl", root + "/v1.0/me/onenote");
            Assert.Equal(root + "/v1.0/me/onenote", WebOneNote.rootUrl);
        }

        /// <summary>Starts the client on a workspace with this notebook and note time, runs a four-second recipe with a note
        /// from the recipe window's own Run, and checks after its end.</summary>
        private void Run(string notebook, int noteTime, System.Action<Client> check, System.Action beforeRun = null, string note = "gas on at 10")
        {
            // workspace is a private field of the fixture. NoteBook and NoteTime are set by plain
            // text replacement, so the file must still contain the default None and 600 values.
            string workspace = Field<string>(this, "workspace");
            File.WriteAllText(workspace, File.ReadAllText(workspace).Replace("<NoteBook>None</NoteBook>", "<NoteBook>" + notebook + "</NoteBook>")
                .Replace("<NoteTime>600</NoteTime>", "<NoteTime>" + noteTime + "</NoteTime>"));
            Client client = Start();
            try
            {
                client.RunButton.PerformClick();
                // The recipe is started only once the Board port is open and Stop is enabled.
                Until(() => Port.PortList["Board"].IsOpen && client.StopButton.Enabled, "the ports to open");
                var watch = Stopwatch.StartNew();
                Until(() => watch.ElapsedMilliseconds > 1500, "the table's clock");
                // Runs after the ports are open and before the recipe window is used. The web
                // tests wait for sign-in here, or revoke access.
                beforeRun?.Invoke();
                var table = Field<DataTableButton>(client, "DataTableButton");
                table.PerformClick();
                var window = Field<DataTableForm>(table, "DataTableForm1");
                // One recipe row (minute 0, second 4, flow 10, onoff ON) gives the four-second
                // run.
                Field<DataGridView>(window, "recipe").Rows.Add("0", "4", "10", "ON");
                // name comes from the fixture and becomes the page title that the checks search
                // for.
                Field<TextBox>(window, "notetitle").Text = name;
                Field<TextBox>(window, "note").Text = note;
                // The Run button is found by its text inside the window's only FlowLayoutPanel.
                window.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Run").PerformClick();
                Until(() => client.IsRunning, "the run");
                // With NoteTime 2 the four-second run is long enough for a note; with 600 it is
                // not.
                Until(() => !client.IsRunning, "the end of the run");
                check(client);
            }
            finally
            {
                Close(client);
            }
        }

        [Fact]
        public void FolderNotebookWritesToLocalOneNote()
        {
            // Writes the local app's install path for the length of this test.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(OneNoteKey))
                key.SetValue("Path", @"C:\Program Files\Microsoft Office\root\Office16\");
            try
            {
                string folder = Path.Combine(Sandbox.Root, name);
                // The expected page is section file Runs.one, page 1.xml, under a folder named
                // after the test.
                string page = Path.Combine(folder, "Runs.one", "1.xml");
                Run(folder, 2, client =>
                {
                    Until(() => File.Exists(page) && File.ReadAllText(page).Contains("gas on at 10"), "the page");
                    // A section name without a "_" part is the section's whole name.
                    var window = Field<DataTableForm>(Field<DataTableButton>(client, "DataTableButton"), "DataTableForm1");
                    Field<TextBox>(window, "notesection").Text = "Notes";
                    window.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Run").PerformClick();
                    Until(() => client.IsRunning, "the second run");
                    Until(() => !client.IsRunning, "the end of the second run");
                    Until(() => File.Exists(Path.Combine(folder, "Notes.one", "1.xml")), "the page of the second run");
                    // An empty log means neither run reported an error.
                    Assert.Equal("", Field<Form_com.LogForm>(client, "Log").LogText.Text);
                });
                // The page XML is namespaced, so the namespace is taken from its root and used for
                // every lookup.
                XElement written = XElement.Load(page);
                XNamespace one = written.Name.Namespace;
                Assert.Equal(name, written.Element(one + "Title").Value);
                XElement[] rows = written.Descendants(one + "Row").ToArray();
                // The first row is the header and the second the recipe. Cell values are trimmed
                // because they carry trailing padding, as the "10 " in the web body shows.
                Assert.Equal(new[] { "Min", "Second", "MFC flow", "MFC onoff" }, rows[0].Elements(one + "Cell").Select(c => c.Value).Take(4));
                Assert.Equal(new[] { "0", "4", "10", "ON" }, rows[1].Elements(one + "Cell").Select(c => c.Value.Trim()).Take(4));
                Assert.Equal("gas on at 10", written.Elements(one + "Outline").Last().Value);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(OneNoteKey);
            }
        }

        [Fact]
        public void AccountNotebookSignsInAndWritesToWebOneNote()
        {
            // Signs out first, so the sign-in that the check waits for belongs to this test.
            Auth.SignOut().Wait();
            Run("lab@localhost", 2, client =>
                Until(() => graph.Pages.Any(p => p.Title == name && p.Body.Contains("gas on at 10")), "the web page"),
                () => Until(() => Auth.AuthResult?.Account.Username == "lab@localhost", "the sign-in"), "gas on at 10 Ω");
            Page page = graph.Pages.Single(p => p.Title == name);
            Assert.Equal("Runs_1", page.Section);
            Assert.Contains("<p>gas on at 10 Ω</p>", page.Body); // sent as UTF-8
            Assert.Contains("<td><p>MFC flow</p></td>", page.Body);
            Assert.Contains("<td><p>10 </p></td><td><p>ON </p></td>", page.Body);
            // The note image part must begin with the PNG file signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, page.Images["noteimage"].Take(4));
        }

        [Fact]
        public void RunShorterThanNoteTimeWritesNoNote()
        {
            Auth.SignOut().Wait();
            // NoteTime 600 s is longer than the four-second run, so no note is due. The check
            // waits a further 3 s to catch any late write.
            Run("lab@localhost", 600, client =>
            {
                var watch = Stopwatch.StartNew();
                Until(() => watch.ElapsedMilliseconds > 3000, "the ticks after the run");
            });
            Assert.DoesNotContain(graph.Pages, p => p.Title == name);
        }

        [Fact]
        public void RefusedPageWriteReachesTheLog()
        {
            Auth.SignOut().Wait();
            Run("lab@localhost", 2, client =>
            {
                var log = Field<Form_com.LogForm>(client, "Log");
                Until(() => log.LogText.Text.Contains("OneNote WritePage(): 401"), "the refusal in the log");
            }, () =>
            {
                Until(() => Auth.AuthResult != null, "the sign-in");
                // Revoking after sign-in makes the page write fail with 401, and the check waits
                // for that in the log.
                graph.Revoke();
            });
            Assert.DoesNotContain(graph.Pages, p => p.Title == name);
        }
    }
}
