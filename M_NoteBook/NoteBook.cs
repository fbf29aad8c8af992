/*
 * Finds OneNote through its App Paths registry entry and, if it is there, loads a wrapper assembly
 * by reflection so notes can be written into a local notebook. Otherwise it packs each note into
 * JSON and passes it to the UploadData event. NoteBook subscribes to DataTableButton.SaveToOneNote
 * in its constructor, so saves are started by that object. The "notebook" entry in Info.InfoList
 * picks the route: a value with a slash or backslash is used as a notebook path, and any other
 * non-blank value except "None" goes to upload. The reflected types and the book instance are
 * shared state, set up in the constructor and again by Reset.
 */
using Infos;
using M_DataTable;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace M_NoteBook
{
    /// <summary>
    /// Only the OneNote App Paths key is read, so "installed" here means that key has a string Path
    /// value.
    /// </summary>
    class MsOffice
    {

        //--------------------------------------------------------------------------------

        /// <summary>Return true if Microsoft Office is installed.</summary>
        /// <param name="str_Version">Out office Version Number</param>
        public static bool IsInstall(out string str_Version)
        {
            bool bl_IsInstall = false;
            string str_OfficePath = String.Empty;
            string str_OfficeVersion = String.Empty;

            str_Version = String.Empty;

            GetOfficePath(out str_OfficePath, out str_OfficeVersion);

            // Both values must be non-empty; if only the version fallback was set, the result is
            // false.
            if ((!String.IsNullOrEmpty(str_OfficePath)) && !String.IsNullOrEmpty(str_OfficeVersion))
            {
                bl_IsInstall = true;
                str_Version = str_OfficeVersion;
            }

            return bl_IsInstall;
        }

        /// <summary>Get Office Path and Version from windows registry LocalMachine.</summary>
        private static void GetOfficePath(out string str_OfficePath, out string str_OfficeVersion)
        {
            string str_Path = String.Empty;
            string str_Version = String.Empty;
            // The Path value is read as a named value from the App Paths key.
            string str_Order = "Path";
            object obj_Path = null;
            RegistryKey regKey = null;
            RegistryKey regSoftKey = null;

            try
            {
                // Registry LocalMachine
                regKey = Registry.LocalMachine;

                // regSoftKey is still null here, so this branch is always taken.
                if (regSoftKey == null)
                {
                    // OneNote
                    regSoftKey = regKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OneNote.exe");
                    // Fallback version. If Path is missing or is not a string, the version stays
                    // "OneNote" while the path stays empty.
                    str_Version = "OneNote";
                    str_Order = "Path";
                }

                // Get Path Name
                obj_Path = regSoftKey.GetValue(str_Order);

                // Decide(Converter) Office Version
                if (regSoftKey.GetValueKind(str_Order) == RegistryValueKind.String)
                {
                    // Office Path
                    str_Path = obj_Path.ToString();

                    // Office Version
                    int i_LastIndex = str_Path.LastIndexOf("Office");
                    // For example, "C:\Program Files\Microsoft Office\root\Office16\" becomes
                    // "Office16\", then "Office16". If "Office" is absent, Substring(-1) throws
                    // and the catch swallows it, leaving the path set and the version "OneNote".
                    str_Version = str_Path.Substring(i_LastIndex).TrimEnd("\\".ToCharArray());
                }
            }
            catch { }
            finally
            {
                // リソースを解放します。
                if (regKey != null)
                {
                    // Both keys are closed in finally, so they are released even when the key is
                    // missing and GetValue throws on null.
                    regKey.Close();
                    regKey = null;
                }

                // リソースを解放します。
                if (regSoftKey != null)
                {
                    regSoftKey.Close();
                    regSoftKey = null;
                }
            }

            // The out values are assigned after cleanup, so callers get empty strings, not an
            // exception, when the lookup fails.
            str_OfficePath = str_Path;
            str_OfficeVersion = str_Version;
        }
    }


    public delegate void ShowMsgHandle(object text);//デリゲート
    public delegate void UploadDataHandle(string forwhat, string text);

    /// <summary>
    /// Writes notes either through the reflected OneNote wrapper or through the UploadData event,
    /// depending on the "notebook" setting.
    /// </summary>
    public class NoteBook
    {
        /// <summary>
        /// Instance of OneNoteWR.OneNoteBook. It stays null unless the setting holds a path and the
        /// assembly loaded.
        /// </summary>
        object book = null;

        public event UploadDataHandle UploadData;//外部メソッド呼び出し用

        System.Reflection.Assembly mso;

        Type oneNote;
        Type oneSection;
        Type onePage;

        DataTableButton DataTableButton;
        
        public event ShowMsgHandle ShowMsg; //ShowMsgイベントの定義

        public NoteBook(DataTableButton dataTableButton)
        {
            DataTableButton = dataTableButton;
            DataTableButton.SaveToOneNote += SaveToOneNote;

            // Check Office Install
            if (MsOffice.IsInstall(out string str_Version))
            {
                try
                {
                    // Loaded by relative path. If it fails, a message box is shown and mso stays
                    // null, which turns off the local route everywhere.
                    mso = System.Reflection.Assembly.LoadFrom("OnenoteLocal.dll");
                    oneNote = mso.GetType("OneNoteWR.OneNoteBook");
                    oneSection = mso.GetType("OneNoteWR.OneNoteSection");
                    onePage = mso.GetType("OneNoteWR.OneNotePage");
                }
                catch (Exception e) 
                {
                    MessageBox.Show(e.Message);
                }
            }

            // Runs even when Office is not found; book then stays null.
            RecNote_init();
        }

        public void Reset()
        {
            RecNote_init();
        }

        void RecNote_init()
        {
            // Cleared first, so a setting that is no longer a path drops the old notebook.
            book = null;
            
            if (!Info.InfoList.ContainsKey("notebook"))
            {
                // Default value. It has no slash, so saves go to upload.
                Info.InfoList.Add("notebook", "server");
            }            

            if (Info.InfoList["notebook"].IndexOfAny(new[] { '\\', '/' }) >= 0 && mso != null)
            {
                
                // The notebook path is the wrapper's constructor argument.
                book = Activator.CreateInstance(oneNote, Info.InfoList["notebook"]);
            }
        }

        /// <summary>
        /// Called through the DataTableButton event. The ref title, section and note, along with
        /// the row list, are cleared after each call that does not throw.
        /// </summary>
        public void SaveToOneNote(long time, ref string notetitle, ref string notesection, ref string note, string NoteBookHead, List<string> ToNoteBook)
        {
            try
            {

                if (!Info.InfoList.ContainsKey("notetime"))
                {
                    // Default threshold. A non-numeric setting makes int.Parse throw; that is
                    // reported and the clearing below is skipped.
                    Info.InfoList.Add("notetime", "600");
                }

                //時間が来たら
                if (time > int.Parse(Info.InfoList["notetime"]))
                {
                    // Header, then one row per line. For example, "H" with rows "1","2" gives
                    // "H\n1\n2\n", trimmed to "H\n1\n2". TrimEnd also drops newlines left by empty
                    // trailing rows.
                    string notetable = NoteBookHead + "\n";
                    for (int i = 0; i < ToNoteBook.Count; i++)
                    {
                        notetable += ToNoteBook[i] + "\n";
                    }
                    notetable = notetable.TrimEnd("\n".ToCharArray());

                    //Noteが入力されていたら
                    if (!string.IsNullOrEmpty(notetitle) && !string.IsNullOrEmpty(notesection))  // null before the first run
                    {
                        if (Info.InfoList["notebook"].IndexOfAny(new[] { '\\', '/' }) >= 0 && mso != null)
                        {
                            // AddSection returns a key, which is then used with the Sections
                            // indexer (Item) to get the section object; pages are reached the same
                            // way.
                            string sectionKey = (string)oneNote.GetMethod("AddSection").Invoke(book, new object[] { notesection });
                            object sections = oneNote.GetField("Sections").GetValue(book);
                            object section = sections.GetType().GetProperty("Item").GetValue(sections, new object[] { sectionKey });
                            
                            string pageKey = (string)oneSection.GetMethod("AddPage").Invoke(section, new object[] { notetitle });
                            object pages = oneSection.GetField("Pages").GetValue(section);
                            object page = pages.GetType().GetProperty("Item").GetValue(pages, new object[] { pageKey });

                            onePage.GetMethod("AddTable").Invoke(page, new object[] { notetable });  // 出力リスト
                            onePage.GetMethod("AddText").Invoke(page, new object[] { note, new int[0] });  // ページテキスト入力 (AddText(string, params int[]): reflection passes the array)
                            onePage.GetMethod("Update").Invoke(page, null);                          // 更新
                        } 
                        else if(Info.InfoList["notebook"].IndexOfAny(new[] { '\\', '/' }) < 0 && Info.InfoList["notebook"] != "None" && Info.InfoList["notebook"].Trim() != "")
                        {
                            // Payload for the upload handler. It also includes the current image
                            // from DataTableButton.
                            JObject jo = new JObject();
                            jo.Add("notesection", notesection);
                            jo.Add("notetitle", notetitle);
                            jo.Add("note", note);
                            jo.Add("notetable", notetable);
                            jo.Add("noteimage", DataTableButton.GetNoteImage());

                            UploadData?.Invoke("ToNoteBook", jo.ToString());
                        }
                    }
                }
                // Runs whether or not the threshold was reached or a note was written, so rows and
                // text collected before the threshold are discarded.
                ToNoteBook.Clear();

                notetitle = "";
                notesection = "";
                note = "";

            }
            catch(Exception e)
            {
                // Any reflection or parse error ends up here. The caller's rows and ref strings
                // are left as they were.
                ShowMsg?.Invoke("SaveToOneNote: " + e.Message);
            }
        }
    }
}
