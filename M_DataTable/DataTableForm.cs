using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Devices;
using Infos;
using Newtonsoft.Json.Linq;
using PortWrapper;

namespace M_DataTable
{
    /// <summary>
    /// The recipe window. Each row of the recipe is a step: its time (min, second; min -1 waits
    /// without limit) and a cell for every write control of every device, named device_control,
    /// holding the value or expression, optionally after an option such as [wait] or [loop(2|3)].
    /// Run, Hold, Modify and Stop send the recipe to the data table button as JSON, Run and Modify with
    /// the note (section, title, text) the notebook writes when the run ends; the status row and the
    /// value list show the run.
    /// </summary>
    public class DataTableForm : Form, IDataTableUI
    {
        public event texthandle TextHandler;
        private readonly DataGridView recipe = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = true };
        private readonly DataGridView values = new DataGridView { Dock = DockStyle.Right, Width = 260, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false };
        private readonly TextBox runname = new TextBox { Width = 160, Text = "Run" };
        private readonly Label stepLabel = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        private readonly Label timeLabel = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        private readonly TextBox notesection = new TextBox { Width = 100, Text = "Runs_1" };  // a section name, "_" and a number, as web pages send it: the local notebook drops the "_" part
        private readonly TextBox notetitle = new TextBox { Name = "notetitle", Width = 160 };
        private readonly TextBox note = new TextBox { Name = "note", Width = 300 };

        public DataTableForm()
        {
            Width = 900;
            Height = 450;
            recipe.Columns.Add("min", "min");
            recipe.Columns.Add("second", "second");
            foreach (Port port in Port.PortList.Values)
            {
                foreach (KeyValuePair<string, Device> device in port.DeviceList)
                {
                    if (Info.Device_Port_Index[device.Key].IndexOf(port.PortName) != 0)
                        continue;
                    foreach (string control in device.Value.WriteControlList)
                        recipe.Columns.Add(device.Key + "_" + control, device.Key + "_" + control);
                }
            }
            recipe.DefaultValuesNeeded += (sender, e) =>
            {
                e.Row.Cells["min"].Value = "0";
                e.Row.Cells["second"].Value = "0";
            };
            values.Columns.Add("name", "name");
            values.Columns.Add("value", "value");

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.Add(runname);
            AddButton(bar, "Run", () => TextHandler?.Invoke("CVDRun", Recipe().ToString()));
            AddButton(bar, "Hold", () => TextHandler?.Invoke("CVDHold", ""));
            AddButton(bar, "Modify", () => TextHandler?.Invoke("CVDModify", Recipe().ToString()));
            AddButton(bar, "Stop", () => TextHandler?.Invoke("CVDStop", "All"));
            bar.Controls.Add(stepLabel);
            bar.Controls.Add(timeLabel);
            bar.SetFlowBreak(timeLabel, true);
            bar.Controls.AddRange(new Control[] { Caption("Note section"), notesection, Caption("title"), notetitle, Caption("note"), note });
            Controls.Add(recipe);
            Controls.Add(values);
            Controls.Add(bar);
            SetStep(-1);
            SetTime(0);
            // Closing hides the window; the recipe stays for the next Show.
            FormClosing += (sender, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        private static void AddButton(Control bar, string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (sender, e) => click();
            bar.Controls.Add(button);
        }

        private static Label Caption(string text)
        {
            return new Label { Text = text, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        }

        /// <summary>The recipe as the data table button reads it: table, runname, the step to start at (the first) and the
        /// note as RecNote reads it (the title is the run name when left empty; the ids name the window's fields).</summary>
        private JObject Recipe()
        {
            var table = new JArray();
            foreach (DataGridViewRow row in recipe.Rows)
            {
                if (row.IsNewRow)
                    continue;
                var cells = new JObject();
                foreach (DataGridViewColumn column in recipe.Columns)
                {
                    string text = row.Cells[column.Index].Value?.ToString() ?? "";
                    cells[column.Name] = text == "" && (column.Name == "min" || column.Name == "second") ? "0" : text;
                }
                table.Add(cells);
            }
            return new JObject
            {
                ["table"] = table, ["runname"] = runname.Text, ["step"] = "0", ["notesection"] = notesection.Text,
                ["notetitle"] = notetitle.Text == "" ? runname.Text : notetitle.Text, ["notetitle_id"] = notetitle.Name,
                ["note"] = note.Text, ["note_id"] = note.Name
            };
        }

        public void SetRunname(string name)
        {
            runname.Text = name;
        }

        public void SetStep(int step)
        {
            stepLabel.Text = "Step: " + (step < 0 ? "-" : (step + 1).ToString());
            foreach (DataGridViewRow row in recipe.Rows)
                row.DefaultCellStyle.BackColor = row.Index == step ? System.Drawing.Color.LightGreen : System.Drawing.Color.Empty;
            recipe.Invalidate();  // Mono does not repaint the grid for a row's style
        }

        public void SetTime(long time)
        {
            timeLabel.Text = "Time: " + TimeSpan.FromSeconds(Math.Max(time, 0)).ToString();
        }

        /// <summary>Shows a recipe that came from elsewhere (a web page, a modify).</summary>
        public void SetDataGrid(Dictionary<string, string>[] dataList)
        {
            recipe.Rows.Clear();
            foreach (Dictionary<string, string> step in dataList)
            {
                foreach (string name in step.Keys.Where(k => !recipe.Columns.Contains(k)))
                    recipe.Columns.Add(name, name);
                int index = recipe.Rows.Add();
                foreach (KeyValuePair<string, string> cell in step)
                    recipe.Rows[index].Cells[cell.Key].Value = cell.Value;
            }
        }

        /// <summary>The current values, given as "device_control":"value", pairs (a control with no reading yet ends the list).</summary>
        public void SetDisplayGrid(string datainfo)
        {
            values.Rows.Clear();
            foreach (Match pair in Regex.Matches(datainfo, "\"([^\"]*)\":\"([^\"]*)\""))
                values.Rows.Add(pair.Groups[1].Value, pair.Groups[2].Value);
        }
    }
}
