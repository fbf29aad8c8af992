using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Devices;
using Infos;
using M_DataTable;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PortWrapper;

namespace DalvaNiaWPF.Views
{
    /// <summary>
    /// The recipe tab, the WPF form of M_DataTable's recipe window: each row is a step, its time (min, second) and a cell
    /// for every write control (device_control). Run, Hold, Modify and Stop send the data table button what its window
    /// sends; the step, time and current values show the run. The AI row asks the cloud's AI for a recipe.
    /// </summary>
    public partial class DataTableView : UserControl, IDataTableUI
    {
        public event texthandle TextHandler;
        private readonly DataTable recipe = new DataTable();

        public DataTableView()
        {
            InitializeComponent();
            SetStep(-1);
            SetTime(0);
        }

        public string Text { get; set; } = "DataTable";

        /// <summary>Builds the recipe's columns from the loaded ports' devices.</summary>
        public void Initialize()
        {
            recipe.Rows.Clear();
            recipe.Columns.Clear();
            recipe.Columns.Add("min").DefaultValue = "0";
            recipe.Columns.Add("second").DefaultValue = "0";
            foreach (Port port in Port.PortList.Values)
            {
                foreach (KeyValuePair<string, Device> device in port.DeviceList)
                {
                    if (Info.Device_Port_Index[device.Key].IndexOf(port.PortName) != 0)
                        continue;
                    foreach (string control in device.Value.WriteControlList)
                        recipe.Columns.Add(device.Key + "_" + control);
                }
            }
            Bind();
        }

        /// <summary>Another workspace was loaded: its columns, an empty recipe and no run.</summary>
        public void Reset()
        {
            Initialize();
            SetStep(-1);
            SetTime(0);
            ValuesGrid.ItemsSource = null;
        }

        private void Bind()
        {
            RecipeGrid.ItemsSource = null;
            RecipeGrid.ItemsSource = recipe.DefaultView;
        }

        private void RecipeGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // A header string would lose its first underscore as an access key.
            e.Column.Header = new TextBlock { Text = e.PropertyName };
        }

        private void Run_Click(object sender, RoutedEventArgs e) => TextHandler?.Invoke("CVDRun", Recipe().ToString());
        private void Hold_Click(object sender, RoutedEventArgs e) => TextHandler?.Invoke("CVDHold", "");
        private void Modify_Click(object sender, RoutedEventArgs e) => TextHandler?.Invoke("CVDModify", Recipe().ToString());
        private void Stop_Click(object sender, RoutedEventArgs e) => TextHandler?.Invoke("CVDStop", "All");

        /// <summary>The recipe as the data table button reads it, as the recipe window sends it: table, runname, the step to
        /// start at (the first) and the note as RecNote reads it (the title is the run name when left empty).</summary>
        private JObject Recipe()
        {
            RecipeGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var table = new JArray();
            foreach (DataRow row in recipe.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;
                var cells = new JObject();
                foreach (DataColumn column in recipe.Columns)
                {
                    string text = row[column]?.ToString() ?? "";
                    cells[column.ColumnName] = text == "" && (column.ColumnName == "min" || column.ColumnName == "second") ? "0" : text;
                }
                table.Add(cells);
            }
            return new JObject
            {
                ["table"] = table, ["runname"] = RunName.Text, ["step"] = "0", ["notesection"] = NoteSection.Text,
                ["notetitle"] = NoteTitle.Text == "" ? RunName.Text : NoteTitle.Text, ["notetitle_id"] = "notetitle",
                ["note"] = Note.Text, ["note_id"] = "note"
            };
        }

        public void SetRunname(string name)
        {
            RunName.Text = name;
        }

        public void SetStep(int step)
        {
            StepText.Text = "Step: " + (step < 0 ? "-" : (step + 1).ToString());
            RecipeGrid.SelectedIndex = step < recipe.Rows.Count ? step : -1;
        }

        public void SetTime(long time)
        {
            TimeText.Text = "Time: " + TimeSpan.FromSeconds(Math.Max(time, 0));
        }

        /// <summary>Shows a recipe that came from elsewhere (a web page, a modify, the AI).</summary>
        public void SetDataGrid(Dictionary<string, string>[] dataList)
        {
            recipe.Rows.Clear();
            foreach (string name in dataList.SelectMany(step => step.Keys).Distinct().Where(k => !recipe.Columns.Contains(k)).ToList())
                recipe.Columns.Add(name);
            foreach (Dictionary<string, string> step in dataList)
            {
                DataRow row = recipe.NewRow();
                foreach (KeyValuePair<string, string> cell in step)
                    row[cell.Key] = cell.Value;
                recipe.Rows.Add(row);
            }
            Bind();
        }

        /// <summary>The current values, given as "device_control":"value", pairs.</summary>
        public void SetDisplayGrid(string datainfo)
        {
            ValuesGrid.ItemsSource = Regex.Matches(datainfo, "\"([^\"]*)\":\"([^\"]*)\"").Cast<Match>()
                .Select(pair => new KeyValuePair<string, string>(pair.Groups[1].Value, pair.Groups[2].Value)).ToList();
        }

        public void Show() => Visibility = Visibility.Visible;
        public void Hide() => Visibility = Visibility.Collapsed;

        public void Dispose()
        {
            TextHandler = null;
        }

        /// <summary>The AI tab found a recipe request: it goes to the AI row and is sent.</summary>
        public void TriggerAiPanelGenerate(string prompt)
        {
            AiPrompt.Text = prompt;
            Generate_Click(this, null);
        }

        /// <summary>Asks the cloud's AI for a recipe over this table's columns; a reply with a table fills the grid.</summary>
        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            string prompt = AiPrompt.Text.Trim();
            if (prompt == "")
                return;
            GenerateButton.IsEnabled = false;
            AiStatus.Text = "…";
            try
            {
                var request = new JObject
                {
                    ["forwhat"] = "GenerateRecipe",
                    ["prompt"] = prompt,
                    ["columns"] = new JArray(recipe.Columns.Cast<DataColumn>().Select(c => c.ColumnName)),
                };
                string reply = await M_Cloud.CloudCore.CloudRequestAsync("post", request.ToString(), "ai");
                JObject answer = M_Cloud.CloudCore.CloudInError(reply) ? null : JObject.Parse(reply);
                if (answer?["table"] is JArray table)
                {
                    SetDataGrid(table.Select(step => JsonConvert.DeserializeObject<Dictionary<string, string>>(step.ToString())).ToArray());
                    if (answer["runname"] != null)
                        SetRunname(answer["runname"].ToString());
                    AiStatus.Text = "";
                }
                else
                    AiStatus.Text = reply;
            }
            catch (Exception ex)
            {
                AiStatus.Text = ex.Message;
            }
            finally
            {
                GenerateButton.IsEnabled = true;
            }
        }
    }
}
