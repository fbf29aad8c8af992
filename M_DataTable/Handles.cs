using System.Collections.Generic;

namespace M_DataTable
{
    /// <summary>A recipe command from the recipe window or a web page: CVDRun, CVDHold, CVDModify or CVDStop, with its JSON.</summary>
    public delegate void texthandle(string forwhat, string data);
    /// <summary>Data for the cloud: forwhat is ToWebPage or ToNoteBook.</summary>
    public delegate void UploadDataHandle(string forwhat, string text);
    public delegate void SaveToOneNotehandle(long time, ref string notetitle, ref string notesection, ref string note, string NoteBookHead, List<string> ToNoteBook);
    public delegate void ShowMsgHandle(object msg);
}
