using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using M_DataTable;
using Newtonsoft.Json.Linq;
using PortWrapper;
using Xunit;

namespace DalvaNia.Tests
{
    /// <summary>Recipes sent to the data table button as its window and web pages send them, stepped by its own timer.</summary>
    public class DataTableTests : ClientFixture
    {
        /// <summary>A recipe row: its time and the flow controller's cells. Steps last a few seconds: the
        /// clock counts whole seconds, so a one-second step may already be over at its first tick.</summary>
        private static JObject Row(int min, int second, string flow, string onoff = "")
        {
            return new JObject { ["min"] = min.ToString(), ["second"] = second.ToString(), ["MFC_flow"] = flow, ["MFC_onoff"] = onoff };
        }

        private static string Recipe(params JObject[] rows)
        {
            return new JObject { ["table"] = new JArray(rows), ["runname"] = "test", ["step"] = "0" }.ToString();
        }

        /// <summary>The pin board saw the flow set to this value (its PWM width is flow * 500).</summary>
        private bool Written(double flow)
        {
            return board.Received.Contains("pwm 9 width " + (int)(flow * 500));
        }

        private void Run(params JObject[] rows)
        {
            Client client = Start();
            try
            {
                client.RunButton.PerformClick();
                Until(() => Port.PortList["Board"].IsOpen && client.StopButton.Enabled, "the ports to open");
                // The table's clock is its timer's: a recipe comes, as from a user, after it has ticked.
                var watch = Stopwatch.StartNew();
                Until(() => watch.ElapsedMilliseconds > 1500, "the table's clock");
                var table = Field<DataTableButton>(client, "DataTableButton");
                Steps(client, table);
                // The table's run state is shared by every table of the process: end the run here.
                table.TextHandler("CVDStop", "All");
                Until(() => !client.IsRunning, "the recipe to stop");
            }
            finally
            {
                Close(client);
            }
        }

        private System.Action<Client, DataTableButton> Steps;

        [Fact]
        public void RecipeFromTheWindowRunsToItsEnd()
        {
            Steps = (client, table) =>
            {
                table.PerformClick();
                var window = Field<DataTableForm>(table, "DataTableForm1");
                Until(() => window.Visible, "the recipe window");
                DataGridView grid = Field<DataGridView>(window, "recipe");
                Assert.Equal(new[] { "min", "second", "MFC_flow", "MFC_onoff" }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Name));
                grid.Rows.Add("0", "3", "10", "ON");
                grid.Rows.Add("0", "3", "20", "");
                window.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Run").PerformClick();
                Until(() => Written(10) && board.Pins.TryGetValue(2, out string pin) && pin == "hi", "the first step");
                Until(() => client.IsRunning && Field<Label>(window, "stepLabel").Text == "Step: 1", "the run shown");
                Until(() => Written(20), "the second step");
                Until(() => !client.IsRunning, "the end of the recipe");
            };
            Run();
        }

        [Fact]
        public void HoldStopsTheClockUntilResumed()
        {
            Steps = (client, table) =>
            {
                table.TextHandler("CVDRun", Recipe(Row(0, 6, "10"), Row(0, 3, "20")));
                Until(() => Written(10), "the first step");
                table.TextHandler("CVDHold", "");
                var watch = Stopwatch.StartNew();
                Until(() => watch.ElapsedMilliseconds > 5000, "the hold");
                Assert.False(Written(20));
                Assert.True(client.IsRunning);
                table.TextHandler("CVDHold", "");
                // Held about a second into its six, the step still has most of its time to run.
                watch.Restart();
                Until(() => watch.ElapsedMilliseconds > 3000, "the rest of the step");
                Assert.False(Written(20));
                Until(() => Written(20), "the second step after resuming");
            };
            Run();
        }

        [Fact]
        public void ModifyChangesTheRunningStep()
        {
            Steps = (client, table) =>
            {
                table.TextHandler("CVDRun", Recipe(Row(1, 0, "10")));
                Until(() => Written(10), "the step");
                table.TextHandler("CVDModify", Recipe(Row(1, 0, "30")));
                Until(() => Written(30), "the modified step");
                Assert.True(client.IsRunning);
            };
            Run();
        }

        [Fact]
        public void StopEndsTheRecipe()
        {
            Steps = (client, table) =>
            {
                var states = new List<bool>();
                client.ViewModel.RunningStateChanged += states.Add;
                table.TextHandler("CVDRun", Recipe(Row(1, 0, "T*10")));
                Until(() => board.Received.Count(c => c.StartsWith("pwm 9 width")) > 3, "the ramp");
                table.TextHandler("CVDStop", "All");
                Until(() => !client.IsRunning && (string)Port.PortList["Board"].DeviceList["MFC"].ExpressionList["flow"] == "", "the stop");
                Assert.Equal(new[] { true, false }, states);
                int written = board.Received.Count(c => c.StartsWith("pwm 9 width"));
                var watch = Stopwatch.StartNew();
                Until(() => watch.ElapsedMilliseconds > 1500, "a while");
                Assert.Equal(written, board.Received.Count(c => c.StartsWith("pwm 9 width")));
            };
            Run();
        }

        [Fact]
        public void OneGotoNextMovesOneStepAfterReloads()
        {
            Steps = (client, table) =>
            {
                // Each workspace opened or config applied resets the table.
                table.Reset();
                table.Reset();
                table.TextHandler("CVDRun", Recipe(Row(1, 0, "10"), Row(1, 0, "20"), Row(1, 0, "30")));
                Until(() => Written(10), "the first step");
                // As a script driver ends the step.
                Drivers.Driver.GotoNext();
                Until(() => Written(20), "the second step");
                var watch = Stopwatch.StartNew();
                Until(() => watch.ElapsedMilliseconds > 1500, "a while");
                Assert.False(Written(30));
                Assert.True(client.IsRunning);
            };
            Run();
        }

        [Fact]
        public void LoopRepeatsWithItsIndexAndGotoJumps()
        {
            Steps = (client, table) =>
            {
                // Row 2 sends the run back to row 1 until it has come to it three times; I counts
                // the passes. Row 3 jumps to row 5, so row 4 never runs.
                table.TextHandler("CVDRun", Recipe(Row(0, 3, "I*10+1"), Row(0, 3, "[loop(1|3)]99"), Row(0, 3, "[goto(5)]50"), Row(0, 3, "7"), Row(0, 3, "8")));
                Until(() => !client.IsRunning && Written(8), "the end of the recipe");
                Assert.True(Written(1) && Written(11) && Written(21) && Written(99), string.Join(",", board.Received.Where(c => c.StartsWith("pwm 9 width"))));
                Assert.False(Written(31));
                Assert.False(Written(7));
            };
            Run();
        }

        [Fact]
        public void InnerLoopRunsOnEveryPassOfTheOuterLoop()
        {
            Steps = (client, table) =>
            {
                // Row 2 loops back to row 1 once, inside row 3's loop back to row 1: row 1 runs four times, its
                // last pass with both indexes at 1 (I the inner loop's, J the outer one's).
                table.TextHandler("CVDRun", Recipe(Row(0, 3, "J*10+I+1"), Row(0, 3, "[loop(1|2)]99"), Row(0, 3, "[loop(1|2)]98")));
                Until(() => !client.IsRunning && Written(98), "the end of the recipe");
                Assert.True(Written(1) && Written(2) && Written(12), string.Join(",", board.Received.Where(c => c.StartsWith("pwm 9 width"))));
            };
            Run();
        }

        [Fact]
        public void SaveStepWritesEveryReading()
        {
            string saved = System.IO.Path.Combine(Sandbox.Root, System.Guid.NewGuid().ToString("N"));
            Steps = (client, table) =>
            {
                // Row 2 saves the readings of row 1, which end before it.
                table.TextHandler("CVDRun", Recipe(Row(0, 6, "20"), Row(0, 3, "[save(" + saved + ")]10")));
                List<double> flow = Port.PortList["Board"].DeviceList["MFC"].ResultList["flow"].real;
                Until(() => flow.Count > 2, "some readings");
                Port.PortList["Board"].poll_abort();
                Until(() => System.IO.File.Exists(saved + ".txt"), "the saved readings");
                string[] lines = System.IO.File.ReadAllLines(saved + ".txt");
                Assert.Equal(flow.Count + 1, lines.Length);
                Assert.Equal(flow.Last().ToString(), lines.Last().Split('\t')[0]);
            };
            Run();
        }

        [Fact]
        public void WaitHoldsUntilTheReadingAndIfBranches()
        {
            Steps = (client, table) =>
            {
                // Row 1 has no time: it waits until the flow read back is within the tolerance of
                // its set point. Row 2 then goes to row 4 when the reading is above 40, else to row 3.
                table.TextHandler("CVDRun", Recipe(Row(-1, 0, "[wait]50"), Row(0, 5, "[if(>40|4|3)]60"), Row(0, 3, "5"), Row(0, 3, "70")));
                Until(() => Written(50), "the waiting step");
                var watch = Stopwatch.StartNew();
                Until(() => watch.ElapsedMilliseconds > 2000, "a while");
                Assert.False(Written(70));
                Until(() => !client.IsRunning && Written(70), "the end of the recipe");
                Assert.False(Written(5));
            };
            Run();
        }
    }
}
