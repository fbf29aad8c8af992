/*
 * Lets callers fill a data-table window with run name, step, elapsed time and grid data, then
 * show, hide or dispose it.
 */
using System.Collections.Generic;

namespace M_DataTable
{
    public interface IDataTableUI
    {
        string Text { get; set; }
        event texthandle TextHandler;

        void SetRunname(string runname);
        void SetStep(int step);
        void SetTime(long time);
        void SetDataGrid(Dictionary<string, string>[] dataList);
        void SetDisplayGrid(string datainfo);
        
        void Show();
        void Hide();
        void Dispose();
    }
}
