/*
 * Loads an optimization schema through a cloud request keyed by the recipe filename and builds a
 * list of selectable parameters from it. When the response has no usable schema, the list is built
 * from every column of every recipe row instead. Each history run that yields a value for the
 * chosen objective, and a number for every selected parameter, becomes an Observation. The number
 * of selected parameters picks the chart: none or four or more plots history index against score,
 * one plots a parameter against score, two gives a colour-coded scatter with a colorbar, and three
 * gives a WPF 3D scene of cubes inside a unit box. The 3D camera orbits a fixed centre using yaw,
 * pitch and distance held in fields, and the 2D text labels on a canvas are re-projected after
 * every camera or size change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalvaNiaWPF.Localization;
using DalvaNiaWPF.Services;
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using ScottPlot;

namespace DalvaNiaWPF.Views {
    public partial class OptimizationPathWindow : MetroWindow {
        /// <summary>
        /// One selectable parameter. StepIndex (zero-based) and Control are the keys used to read a
        /// value from a run's Content array; Display is the list text, which shows the step
        /// one-based.
        /// </summary>
        private sealed class ParamOption {
            public int StepIndex;
            public string Control;
            public string ParamName;
            public string Display { get; set; }
        }

        /// <summary>
        /// One usable history run. Index is the run's one-based position in the full history, and
        /// ParamValues lines up with the order of the selected options.
        /// </summary>
        private sealed class Observation {
            public int Index;
            public double Score;
            public double[] ParamValues;
        }

        /// <summary>
        /// Combo-box entry that maps its display text back to a position in _objectives.
        /// </summary>
        private sealed class ObjectiveItem {
            public int Index;
            public string DisplayName { get; set; }
        }

        /// <summary>
        /// Brush and material are frozen, so this single instance can be added to every cube's
        /// MaterialGroup, which is itself frozen afterwards.
        /// </summary>
        private static SpecularMaterial MakeFrozenSpecular() {
            var specBrush = new SolidColorBrush(Color.FromRgb(128, 128, 128));
            specBrush.Freeze();
            var specular = new SpecularMaterial(specBrush, 30);
            specular.Freeze();
            return specular;
        }

        private static readonly SpecularMaterial s_specular = MakeFrozenSpecular();

        /// <summary>
        /// Never null after construction, because a null argument is replaced by an empty array.
        /// </summary>
        private readonly JArray _history;
        private readonly DataTable _recipeData;
        /// <summary>
        /// Null until the schema response is parsed, or when the response has no Schema object; it
        /// is passed to ObjectiveResolver for each run.
        /// </summary>
        private JObject _schema;
        /// <summary>
        /// Serves as ParamList's ItemsSource and is cleared and refilled in place by both schema
        /// paths.
        /// </summary>
        private readonly List<ParamOption> _options = new List<ParamOption>();
        private List<ObjectiveResolver.ObjectiveSpec> _objectives = new List<ObjectiveResolver.ObjectiveSpec>();
        /// <summary>
        /// Reset to 0 whenever the objective list is replaced; readers fall back to 0 when it is
        /// out of range.
        /// </summary>
        private int _selectedObjectiveIndex = 0;

        /// <summary>
        /// Orbit state in degrees and world units. _lookAt is the centre of the unit cube that all
        /// 3D data is normalized into.
        /// </summary>
        private double _yawDeg = 35;
        private double _pitchDeg = 25;
        private double _camDistance = 3.6;
        private readonly Point3D _lookAt = new Point3D(0.5, 0.5, 0.5);
        /// <summary>
        /// Position from the previous drag step; null while no left-button drag is in progress.
        /// </summary>
        private Point? _lastMouse;

        /// <summary>
        /// Every TextBlock placed on LabelCanvas, together with its 3D anchor and the side of the
        /// text that sits on the projected anchor.
        /// </summary>
        private readonly List<(TextBlock tb, Point3D anchor3D, HorizontalAlignment hAlign, VerticalAlignment vAlign)> _projectedLabels =
            new List<(TextBlock, Point3D, HorizontalAlignment, VerticalAlignment)>();

        private readonly string _recipeFilename;

        public OptimizationPathWindow(JArray history, DataTable recipeData, string recipeFilename = "") {
            InitializeComponent();
            // A null recipe filename becomes empty and is still sent in the schema request.
            _history = history ?? new JArray();
            _recipeData = recipeData;
            _recipeFilename = recipeFilename ?? "";

            var lightsGroup = new Model3DGroup();
            lightsGroup.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, -1.5, -2)));
            lightsGroup.Children.Add(new DirectionalLight(Color.FromRgb(192, 192, 192), new Vector3D(1, 1, -0.5)));
            lightsGroup.Children.Add(new AmbientLight(Color.FromRgb(85, 85, 85)));
            LightsRoot.Content = lightsGroup;

            // The camera is set before any plot exists, so the label projection has a valid camera
            // from the start.
            UpdateCamera();

            BuildColorbarGradient();

            StatusText.Text = LocalizationService.Get("Str_OptPath_LoadingSchema");
            // The constructor does not wait for this call. The parameter list fills once the
            // response arrives, and failures are reported in StatusText by the method's own catch.
            _ = LoadSchemaAsync();
        }

        private async System.Threading.Tasks.Task LoadSchemaAsync() {
            try {
                JObject doc = new JObject();
                doc["forwhat"] = "GetOptSchema";
                doc["filename"] = _recipeFilename;

                // The request names the operation in "forwhat" and the recipe in "filename".
                string resp = await M_Cloud.CloudCore.CloudRequestAsync("post", doc.ToString(), "ai");

                JObject root = null;
                // A response that is not valid JSON leaves root null, which leads to the
                // recipe-column fallback below.
                try { root = JObject.Parse(resp); } catch { }

                // HasSchema must be present, non-null and true; a value that cannot be cast to
                // bool throws into the outer catch.
                bool hasSchema = root != null && root["HasSchema"] != null && root["HasSchema"].Type != JTokenType.Null && (bool)root["HasSchema"];
                _schema = (root?["Schema"]) as JObject;

                JArray allParams = (_schema?["Parameters"]) as JArray;
                // Objectives are applied before the branch, so the objective combo is set up on
                // both the schema path and the fallback path.
                ApplyObjectives(ObjectiveResolver.BuildObjectives(_schema));

                // Without a schema or its parameters, options come from the recipe table; if that
                // also yields none, the list is emptied.
                if (!hasSchema || allParams == null || allParams.Count == 0) {
                    BuildOptionsFromRecipeData();
                    if (_options.Count > 0) {
                        ParamList.ItemsSource = _options;
                        ParamList.DisplayMemberPath = "Display";
                        StatusText.Text = LocalizationService.Format("Str_OptPath_AllParamsFallback", _options.Count, _history?.Count ?? 0);
                    } else {
                        ParamList.ItemsSource = null;
                        StatusText.Text = LocalizationService.Get("Str_OptPath_NoSchema");
                    }
                    return;
                }

                _options.Clear();
                foreach (var tok in allParams) {
                    if (!(tok is JObject p)) continue;
                    int stepIdx = 0;
                    // A missing, null or non-integer step_index becomes 0. For example, step_index
                    // 2 with control "Temp" is listed as "Step 3 - Temp".
                    if (p["step_index"] != null && p["step_index"].Type != JTokenType.Null)
                        try { stepIdx = (int)p["step_index"]; } catch { stepIdx = 0; }
                    string control = (string)p["control"] ?? "";
                    string paramName = (string)p["name"] ?? ("step" + stepIdx + "_" + control);
                    _options.Add(new ParamOption {
                        StepIndex = stepIdx,
                        Control = control,
                        ParamName = paramName,
                        Display = "Step " + (stepIdx + 1) + " - " + control,
                    });
                }

                ParamList.ItemsSource = _options;
                ParamList.DisplayMemberPath = "Display";
                StatusText.Text = LocalizationService.Format("Str_OptPath_SchemaReady", _options.Count, _history?.Count ?? 0);
            } catch (Exception ex) {
                // Any failure in the request or parsing lands here and leaves the list as it was.
                StatusText.Text = "GetOptSchema 失败：" + ex.Message;
            }
        }

        /// <summary>
        /// The combo is shown only with two or more objectives. Setting SelectedIndex raises
        /// ObjectiveCombo_SelectionChanged, which sets the index from item 0 and replots only if
        /// parameters are already selected.
        /// </summary>
        private void ApplyObjectives(List<ObjectiveResolver.ObjectiveSpec> objs) {
            _objectives = objs ?? new List<ObjectiveResolver.ObjectiveSpec>();
            _selectedObjectiveIndex = 0;
            if (_objectives.Count >= 2) {
                var items = new List<ObjectiveItem>();
                for (int i = 0; i < _objectives.Count; i++) {
                    var o = _objectives[i];
                    items.Add(new ObjectiveItem {
                        Index = i,
                        DisplayName = o.Name + " (" + o.Direction + ")" + (o.Kind == "composite" ? "  [composite]" : ""),
                    });
                }
                ObjectiveCombo.ItemsSource = items;
                ObjectiveCombo.SelectedIndex = 0;
                ObjectiveLabel.Visibility = Visibility.Visible;
                ObjectiveCombo.Visibility = Visibility.Visible;
            } else {
                ObjectiveCombo.ItemsSource = null;
                ObjectiveLabel.Visibility = Visibility.Collapsed;
                ObjectiveCombo.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns "Score" when there are no objectives, or when the only objective is composite;
        /// otherwise returns name and direction, such as "Yield (max)".
        /// </summary>
        private string CurrentObjectiveAxisLabel() {
            if (_objectives == null || _objectives.Count == 0) return "Score";
            int idx = (_selectedObjectiveIndex >= 0 && _selectedObjectiveIndex < _objectives.Count) ? _selectedObjectiveIndex : 0;
            var o = _objectives[idx];
            if (_objectives.Count == 1 && o.Kind == "composite") return "Score";
            return o.Name + " (" + o.Direction + ")";
        }

        /// <summary>
        /// A change replots only when parameters are selected, so picking an objective on an empty
        /// selection leaves the chart untouched.
        /// </summary>
        private void ObjectiveCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (ObjectiveCombo.SelectedItem is ObjectiveItem item) _selectedObjectiveIndex = item.Index;
            if (ParamList?.SelectedItems != null && ParamList.SelectedItems.Count > 0) Plot_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Creates one option for each row and column pair. For example, 3 rows and 2 columns give
        /// 6 options, steps 1 to 3. With zero rows, maxRow is 1, so the columns are still listed
        /// once as step 1.
        /// </summary>
        private void BuildOptionsFromRecipeData() {
            _options.Clear();
            if (_recipeData == null || _recipeData.Columns.Count == 0) return;
            int maxRow = Math.Max(1, _recipeData.Rows.Count);
            for (int r = 0; r < maxRow; r++) {
                foreach (DataColumn col in _recipeData.Columns) {
                    string columnName = col.ColumnName ?? "";
                    _options.Add(new ParamOption {
                        StepIndex = r,
                        Control = columnName,
                        ParamName = "step" + r + "_" + columnName,
                        Display = "Step " + (r + 1) + " - " + columnName,
                    });
                }
            }
        }

        /// <summary>
        /// Walks the history in order and keeps a run only if it has a value for the selected
        /// objective and a number for every selected parameter.
        /// </summary>
        private List<Observation> ExtractObservations(IList<ParamOption> selected) {
            var obs = new List<Observation>();
            if (_history == null) return obs;

            var objs = _objectives;
            // With no objectives, a single composite "Score" objective maximized is assumed, and
            // this is what GetObjectiveValue receives.
            if (objs == null || objs.Count == 0) objs = new List<ObjectiveResolver.ObjectiveSpec>{ new ObjectiveResolver.ObjectiveSpec { Name = "Score", Direction = "max", Kind = "composite" } };
            int target = (_selectedObjectiveIndex >= 0 && _selectedObjectiveIndex < objs.Count) ? _selectedObjectiveIndex : 0;

            for (int i = 0; i < _history.Count; i++) {
                JObject run = _history[i] as JObject;
                if (run == null) continue;
                double? score = ObjectiveResolver.GetObjectiveValue(run, _schema, objs, target);
                // Runs without a value for the target objective are skipped, whatever parameters
                // they hold.
                if (!score.HasValue) continue;

                JArray content = null;
                // Content is accepted under either key casing, either as a JSON array or as a
                // token whose text parses as one; text that is not an array leaves content null.
                var contentTok = run["Content"] ?? run["content"];
                if (contentTok is JArray ca) content = ca;
                else if (contentTok != null && contentTok.Type != JTokenType.Null) {
                    try { content = JArray.Parse(contentTok.ToString()); } catch { content = null; }
                }

                double[] paramValues;
                // With no parameters selected, a run is kept on its score alone, with an empty
                // value array.
                if (selected == null || selected.Count == 0) {
                    paramValues = Array.Empty<double>();
                } else {
                    paramValues = new double[selected.Count];
                    bool ok = true;
                    if (content == null) ok = false;
                    else {
                        for (int p = 0; p < selected.Count; p++) {
                            var opt = selected[p];
                            // The first unreadable parameter drops the whole run: a step out of
                            // range, a step that is not an object, a missing control or a
                            // non-numeric value. Selecting more parameters can therefore shrink
                            // the number of observations.
                            if (opt.StepIndex < 0 || opt.StepIndex >= content.Count) { ok = false; break; }
                            var step = content[opt.StepIndex] as JObject;
                            if (step == null) { ok = false; break; }
                            var cTok = step[opt.Control];
                            if (cTok == null) { ok = false; break; }
                            double v;
                            // The token's text is parsed with the invariant culture and
                            // NumberStyles.Any, so both 1.5 and "1.5" read as 1.5.
                            if (!double.TryParse(Convert.ToString(cTok, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out v)) { ok = false; break; }
                            paramValues[p] = v;
                        }
                    }
                    if (!ok) continue;
                }

                // i + 1 keeps the run's original history position even when earlier runs were
                // skipped.
                obs.Add(new Observation { Index = i + 1, Score = score.Value, ParamValues = paramValues });
            }
            return obs;
        }

        private void Plot_Click(object sender, RoutedEventArgs e) {
            // Reads the current multi-selection in list order; that order decides which parameter
            // becomes X, Y or Z.
            List<ParamOption> selList = ParamList?.SelectedItems?.Cast<ParamOption>()?.ToList() ?? new List<ParamOption>();
            var obs = ExtractObservations(selList);

            // The 3D host is shown only for exactly three parameters with data; every other case,
            // including no data, shows the 2D plot host.
            bool wants3D = selList.Count == 3 && obs.Count > 0;
            View3DHost.Visibility = wants3D ? Visibility.Visible : Visibility.Collapsed;
            PlotHost.Visibility = wants3D ? Visibility.Collapsed : Visibility.Visible;

            // With no observations, both the 2D plot and the 3D scene are cleared, so no stale
            // chart stays visible.
            if (obs.Count == 0) {
                PlotHost.Plot.Clear();
                PlotHost.Plot.Title("", true);
                PlotHost.Refresh();
                ScatterRoot.Children.Clear();
                AxesRoot.Children.Clear();
                WireframeRoot.Children.Clear();
                ClearProjectedLabels();
                StatusText.Text = LocalizationService.Get("Str_OptPath_NoData");
                return;
            }

            bool showScatter, showLine;
            // When neither the Both nor the Line radio button is checked, scatter-only is used.
            if (BothRadio.IsChecked == true) { showScatter = true; showLine = true; }
            else if (LineRadio.IsChecked == true) { showScatter = false; showLine = true; }
            else { showScatter = true; showLine = false; }

            int n = selList.Count;
            if (n == 1) {
                Plot1ParamScottPlot(obs, selList[0], showScatter, showLine);
            } else if (n == 2) {
                Plot2ParamScottPlot(obs, selList[0], selList[1], showScatter, showLine);
            } else if (n == 3) {
                Render3DScatter(obs, selList[0], selList[1], selList[2]);
            } else {
                // Reached when zero or four or more parameters are selected; only four or more
                // marks the title as a fallback.
                PlotIndexVsScoreScottPlot(obs, showScatter, showLine, fallback: n >= 4);
            }
            StatusText.Text = LocalizationService.Format("Str_OptPath_PlotPoints", obs.Count);
        }

        /// <summary>
        /// Plots score against the one-based history index. Line and markers are switched off by a
        /// zero line width or a zero marker size rather than by separate plottables.
        /// </summary>
        private void PlotIndexVsScoreScottPlot(List<Observation> obs, bool scatter, bool line, bool fallback) {
            var plot = PlotHost.Plot;
            plot.Clear();
            double[] xs = obs.Select(o => (double)o.Index).ToArray();
            double[] ys = obs.Select(o => o.Score).ToArray();
            plot.AddScatter(xs, ys,
                color: System.Drawing.Color.FromArgb(37, 99, 235),
                lineWidth: line ? 2 : 0,
                markerSize: scatter ? 7 : 0);
            plot.XAxis.Label("History index");
            plot.YAxis.Label(CurrentObjectiveAxisLabel());
            string title = LocalizationService.Get("Str_OptPath_Title_Index");
            if (fallback) title += " (≥4 params → fallback)";
            plot.Title(title);
            plot.Legend(false);
            // A failure while fitting the axes is ignored, so the plot still refreshes.
            try { plot.AxisAuto(); } catch { }
            PlotHost.Refresh();
        }

        /// <summary>
        /// Observations are sorted by the parameter value, so a line joins the points in ascending
        /// X order rather than in run order.
        /// </summary>
        private void Plot1ParamScottPlot(List<Observation> obs, ParamOption p, bool scatter, bool line) {
            var pl = PlotHost.Plot;
            pl.Clear();
            var sorted = obs.OrderBy(o => o.ParamValues[0]).ToList();
            double[] xs = sorted.Select(o => o.ParamValues[0]).ToArray();
            double[] ys = sorted.Select(o => o.Score).ToArray();
            pl.AddScatter(xs, ys,
                color: System.Drawing.Color.FromArgb(37, 99, 235),
                lineWidth: line ? 2 : 0,
                markerSize: scatter ? 7 : 0);
            pl.XAxis.Label(p.Display);
            pl.YAxis.Label(CurrentObjectiveAxisLabel());
            pl.Title(LocalizationService.Get("Str_OptPath_Title_Param"));
            pl.Legend(false);
            try { pl.AxisAuto(); } catch { }
            PlotHost.Refresh();
        }

        /// <summary>
        /// Draws the first parameter on X and the second on Y, coloured by score. When a line is
        /// requested, it is a translucent grey path in run order, unsorted, drawn beneath the
        /// points.
        /// </summary>
        private void Plot2ParamScottPlot(List<Observation> obs, ParamOption p1, ParamOption p2, bool scatter, bool line) {
            var pl = PlotHost.Plot;
            pl.Clear();
            var cm = ScottPlot.Drawing.Colormap.Viridis;
            double minS = obs.Min(o => o.Score), maxS = obs.Max(o => o.Score);
            // Equal scores give range 1, so every point gets norm 0 and the lowest colormap
            // colour. For example, scores 2, 4 and 6 give norms 0, 0.5 and 1.
            double range = (maxS - minS) <= 0 ? 1.0 : (maxS - minS);

            if (line) {
                double[] xs = obs.Select(o => o.ParamValues[0]).ToArray();
                double[] ys = obs.Select(o => o.ParamValues[1]).ToArray();
                pl.AddScatter(xs, ys,
                    color: System.Drawing.Color.FromArgb(120, 156, 163, 175),
                    lineWidth: 1.5f, markerSize: 0);
            }
            if (scatter) {
                foreach (var o in obs) {
                    double norm = (o.Score - minS) / range;
                    var col = cm.GetColor(norm);
                    pl.AddPoint(o.ParamValues[0], o.ParamValues[1],
                        color: col, size: 9, markerShape: MarkerShape.filledCircle);
                }
            }
            // The colorbar shows raw score limits, while point colours use the normalized values
            // computed above.
            var bar = pl.AddColorbar(cm);
            bar.MinValue = minS;
            bar.MaxValue = maxS;
            bar.Label = CurrentObjectiveAxisLabel();
            pl.XAxis.Label(p1.Display);
            pl.YAxis.Label(p2.Display);
            pl.Title(LocalizationService.Get("Str_OptPath_Title_TwoParam"));
            pl.Legend(false);
            try { pl.AxisAuto(); } catch { }
            PlotHost.Refresh();
        }

        /// <summary>
        /// Rebuilds the whole 3D scene. Each parameter and the score are rescaled into 0 to 1, so
        /// the data fills the unit box that the camera orbits.
        /// </summary>
        private void Render3DScatter(List<Observation> obs, ParamOption p1, ParamOption p2, ParamOption p3) {
            ScatterRoot.Children.Clear();
            AxesRoot.Children.Clear();
            WireframeRoot.Children.Clear();
            ClearProjectedLabels();

            double xMin = obs.Min(o => o.ParamValues[0]), xMax = obs.Max(o => o.ParamValues[0]);
            double yMin = obs.Min(o => o.ParamValues[1]), yMax = obs.Max(o => o.ParamValues[1]);
            double zMin = obs.Min(o => o.ParamValues[2]), zMax = obs.Max(o => o.ParamValues[2]);
            double sMin = obs.Min(o => o.Score), sMax = obs.Max(o => o.Score);
            // A zero span becomes 1, so identical values sit at 0 on that axis instead of dividing
            // by zero.
            double dx = SafeRange(xMax - xMin), dy = SafeRange(yMax - yMin), dz = SafeRange(zMax - zMin), dS = SafeRange(sMax - sMin);

            BuildBoundingBox(WireframeRoot, Color.FromRgb(203, 213, 225), 0.003);
            // The axis rods are red for X, green for Y and blue for Z, matching the colours of the
            // axis title labels below.
            BuildAxisRod(AxesRoot, new Point3D(0, 0, 0), new Point3D(1, 0, 0), Color.FromRgb(220, 38, 38), 0.008);
            BuildAxisRod(AxesRoot, new Point3D(0, 0, 0), new Point3D(0, 1, 0), Color.FromRgb(22, 163, 74), 0.008);
            BuildAxisRod(AxesRoot, new Point3D(0, 0, 0), new Point3D(0, 0, 1), Color.FromRgb(37, 99, 235), 0.008);

            // Five ticks at fractions 0, 0.25, 0.5, 0.75 and 1, each labelled min + f × span. For
            // example, X from 10 to 30 gives 10, 15, 20, 25 and 30. With a zero span the labels
            // run from min to min + 1.
            int tickN = 5;
            for (int ti = 0; ti < tickN; ti++) {
                double f = (double)ti / (tickN - 1);
                BuildAxisRod(AxesRoot, new Point3D(f, 0, 0), new Point3D(f, -0.04, 0), Color.FromRgb(156, 163, 175), 0.0035);
                BuildAxisRod(AxesRoot, new Point3D(0, f, 0), new Point3D(-0.04, f, 0), Color.FromRgb(156, 163, 175), 0.0035);
                BuildAxisRod(AxesRoot, new Point3D(0, 0, f), new Point3D(-0.03, -0.03, f), Color.FromRgb(156, 163, 175), 0.0035);
                string xLbl = Fmt(xMin + f * dx), yLbl = Fmt(yMin + f * dy), zLbl = Fmt(zMin + f * dz);
                AddProjectedLabel(xLbl, new Point3D(f, -0.07, 0), HorizontalAlignment.Center, VerticalAlignment.Top, "#374151", 10);
                AddProjectedLabel(yLbl, new Point3D(-0.07, f, 0), HorizontalAlignment.Right, VerticalAlignment.Center, "#374151", 10);
                AddProjectedLabel(zLbl, new Point3D(-0.05, -0.05, f), HorizontalAlignment.Right, VerticalAlignment.Center, "#374151", 10);
            }

            // Axis titles are anchored just past the ends of the axes, at coordinate 1.1.
            AddProjectedLabel(p1.Display, new Point3D(1.1, -0.07, 0), HorizontalAlignment.Left, VerticalAlignment.Center, "#DC2626", 11, bold: true);
            AddProjectedLabel(p2.Display, new Point3D(-0.07, 1.1, 0), HorizontalAlignment.Right, VerticalAlignment.Center, "#16A34A", 11, bold: true);
            AddProjectedLabel(p3.Display, new Point3D(-0.05, -0.05, 1.1), HorizontalAlignment.Right, VerticalAlignment.Bottom, "#2563EB", 11, bold: true);

            var cm = ScottPlot.Drawing.Colormap.Viridis;
            // Each observation becomes a small cube moved to its normalized position. Its colormap
            // colour is converted from System.Drawing to a WPF colour and frozen together with the
            // shared specular layer.
            foreach (var o in obs) {
                double nx = (o.ParamValues[0] - xMin) / dx;
                double ny = (o.ParamValues[1] - yMin) / dy;
                double nz = (o.ParamValues[2] - zMin) / dz;
                double ns = (o.Score - sMin) / dS;
                var col = cm.GetColor(ns);
                Color mc = Color.FromRgb(col.R, col.G, col.B);
                var m = BuildCubeMesh(0.025);
                var brush = new SolidColorBrush(mc);
                brush.Freeze();
                var diffuse = new DiffuseMaterial(brush);
                diffuse.Freeze();
                var group = new MaterialGroup();
                group.Children.Add(diffuse);
                group.Children.Add(s_specular);
                group.Freeze();
                // BackMaterial keeps the faces lit when seen from the inside or with reversed
                // winding.
                var gm = new GeometryModel3D(m, group) { BackMaterial = group };
                gm.Transform = new TranslateTransform3D(nx, ny, nz);
                ScatterRoot.Children.Add(new ModelVisual3D { Content = gm });
            }

            LegendX.Text = "X: " + p1.Display;
            LegendY.Text = "Y: " + p2.Display;
            LegendZ.Text = "Z: " + p3.Display;
            CbHeader.Text = CurrentObjectiveAxisLabel();
            CbMaxText.Text = Fmt(sMax);
            // The middle colorbar text is the average of the score limits and is not taken from
            // any observation.
            CbMidText.Text = Fmt((sMax + sMin) / 2.0);
            CbMinText.Text = Fmt(sMin);

            // Labels are positioned now and again on every camera move and resize.
            UpdateProjectedLabels();
        }

        /// <summary>
        /// Fmt keeps at most three decimals with the invariant culture; for example, 1.23456
        /// becomes "1.235" and 2.5 becomes "2.5".
        /// </summary>
        private static double SafeRange(double r) { return r <= 0 ? 1 : r; }
        private static string Fmt(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Samples the colormap at 16 evenly spaced points. StartPoint at the bottom places offset
        /// 0, the low end of the colormap, at the bottom of CbRect and the high end at the top.
        /// </summary>
        private void BuildColorbarGradient() {
            var cm = ScottPlot.Drawing.Colormap.Viridis;
            var brush = new LinearGradientBrush {
                StartPoint = new Point(0, 1),
                EndPoint = new Point(0, 0),
            };
            int n = 16;
            for (int i = 0; i < n; i++) {
                double t = (double)i / (n - 1);
                var col = cm.GetColor(t);
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(col.R, col.G, col.B), t));
            }
            brush.Freeze();
            CbRect.Fill = brush;
        }

        /// <summary>
        /// Draws the 12 edges of the unit cube as thin rods: four at z = 0, four at z = 1 and four
        /// vertical edges joining them.
        /// </summary>
        private void BuildBoundingBox(ModelVisual3D root, Color color, double thickness) {
            Point3D[] p = {
                new Point3D(0, 0, 0), new Point3D(1, 0, 0), new Point3D(1, 1, 0), new Point3D(0, 1, 0),
                new Point3D(0, 0, 1), new Point3D(1, 0, 1), new Point3D(1, 1, 1), new Point3D(0, 1, 1)
            };
            int[][] edges = new int[][] {
                new int[] {0,1}, new int[] {1,2}, new int[] {2,3}, new int[] {3,0},
                new int[] {4,5}, new int[] {5,6}, new int[] {6,7}, new int[] {7,4},
                new int[] {0,4}, new int[] {1,5}, new int[] {2,6}, new int[] {3,7},
            };
            foreach (var e in edges) BuildAxisRod(root, p[e[0]], p[e[1]], color, thickness);
        }

        /// <summary>
        /// Builds a square prism of side thickness from one point to another. n1 and n2 are
        /// perpendicular to the direction and to each other, and they span each end square. The
        /// cross-product reference is X when the direction's Z component exceeds 0.9, and Z
        /// otherwise.
        /// </summary>
        private static void BuildAxisRod(ModelVisual3D root, Point3D from, Point3D to, Color color, double thickness) {
            Vector3D dir = to - from;
            // Zero-length rods are skipped, because their direction cannot be normalized.
            if (dir.Length <= 1e-9) return;
            Vector3D uRef = Math.Abs(dir.Z) > 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 0, 1);
            Vector3D n1 = Vector3D.CrossProduct(dir, uRef);
            n1.Normalize();
            Vector3D n2 = Vector3D.CrossProduct(dir, n1);
            n2.Normalize();

            double half = thickness / 2.0;
            Point3D[] corners = new Point3D[8];
            // Corners 0 to 3 ring the start point and corners 4 to 7 ring the end point in the
            // same order, which the face indices below rely on.
            for (int end = 0; end < 2; end++) {
                Point3D c = end == 0 ? from : to;
                corners[end * 4 + 0] = c + (-n1 - n2) * half;
                corners[end * 4 + 1] = c + (n1 - n2) * half;
                corners[end * 4 + 2] = c + (n1 + n2) * half;
                corners[end * 4 + 3] = c + (-n1 + n2) * half;
            }

            var mesh = new MeshGeometry3D();
            foreach (var cpt in corners) mesh.Positions.Add(cpt);
            // Twelve triangles form two end caps and four sides; the BackMaterial set below keeps
            // each face visible whichever way it winds.
            int[] faces = {
                0, 1, 2,  0, 2, 3,
                4, 6, 5,  4, 7, 6,
                0, 4, 5,  0, 5, 1,
                1, 5, 6,  1, 6, 2,
                2, 6, 7,  2, 7, 3,
                3, 7, 4,  3, 4, 0
            };
            foreach (int i in faces) mesh.TriangleIndices.Add(i);

            var brush = new SolidColorBrush(color);
            brush.Freeze();
            var mat = new DiffuseMaterial(brush);
            var gm = new GeometryModel3D(mesh, mat) { BackMaterial = mat };
            root.Children.Add(new ModelVisual3D { Content = gm });
        }

        /// <summary>
        /// Builds a cube centred at the origin with edge length size, using 8 shared vertices and
        /// 12 triangles; 0.025 gives corners at ±0.0125. The caller's translation moves the centre
        /// onto the data point.
        /// </summary>
        private static MeshGeometry3D BuildCubeMesh(double size) {
            double h = size / 2.0;
            var mesh = new MeshGeometry3D();
            Point3D[] v = {
                new Point3D(-h, -h, -h), new Point3D(h, -h, -h),
                new Point3D(h, h, -h), new Point3D(-h, h, -h),
                new Point3D(-h, -h, h), new Point3D(h, -h, h),
                new Point3D(h, h, h), new Point3D(-h, h, h),
            };
            foreach (var pt in v) mesh.Positions.Add(pt);
            int[] faces = {
                0, 1, 2,  0, 2, 3,
                4, 6, 5,  4, 7, 6,
                0, 3, 7,  0, 7, 4,
                1, 5, 6,  1, 6, 2,
                3, 2, 6,  3, 6, 7,
                0, 4, 5,  0, 5, 1,
            };
            foreach (int i in faces) mesh.TriangleIndices.Add(i);
            return mesh;
        }

        /// <summary>
        /// Removes only the tracked TextBlocks from the canvas and blanks the legend and colorbar
        /// value texts; CbHeader keeps its previous text.
        /// </summary>
        private void ClearProjectedLabels() {
            foreach (var (tb, _, _, _) in _projectedLabels) LabelCanvas.Children.Remove(tb);
            _projectedLabels.Clear();
            LegendX.Text = ""; LegendY.Text = ""; LegendZ.Text = "";
            CbMaxText.Text = ""; CbMidText.Text = ""; CbMinText.Text = "";
        }

        /// <summary>
        /// The text is added with no position yet; UpdateProjectedLabels places it. colorHex is
        /// parsed by BrushConverter, so it takes forms such as "#374151".
        /// </summary>
        private void AddProjectedLabel(string text, Point3D anchor3D, HorizontalAlignment hAlign, VerticalAlignment vAlign,
            string colorHex, double fontSize, bool bold = false) {
            var tb = new TextBlock {
                Text = text,
                FontSize = fontSize,
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(colorHex),
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            };
            LabelCanvas.Children.Add(tb);
            _projectedLabels.Add((tb, anchor3D, hAlign, vAlign));
        }

        /// <summary>
        /// Does nothing until View3D has a size, because projection needs its width and height.
        /// Labels whose anchor lies behind the camera are collapsed rather than drawn.
        /// </summary>
        private void UpdateProjectedLabels() {
            if (View3D.ActualWidth <= 0 || View3D.ActualHeight <= 0) return;
            foreach (var (tb, anchor, hAlign, vAlign) in _projectedLabels) {
                Point pt2D = Project3DTo2D(anchor);
                if (double.IsNaN(pt2D.X) || double.IsNaN(pt2D.Y)) { tb.Visibility = Visibility.Collapsed; continue; }
                tb.Visibility = Visibility.Visible;
                // Measuring with unlimited space gives the text's natural size, which the
                // alignment offsets need even before layout has run.
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double w = tb.DesiredSize.Width, h = tb.DesiredSize.Height;
                double left = pt2D.X, top = pt2D.Y;
                // The alignment says which side of the text sits on the anchor: Center subtracts
                // half the width and Right subtracts the whole width. For example, a text 40 wide
                // with Center and an anchor at x = 100 gets left = 80.
                if (hAlign == HorizontalAlignment.Center) left -= w / 2; else if (hAlign == HorizontalAlignment.Right) left -= w;
                if (vAlign == VerticalAlignment.Center) top -= h / 2; else if (vAlign == VerticalAlignment.Bottom) top -= h;
                Canvas.SetLeft(tb, left);
                Canvas.SetTop(tb, top);
            }
        }

        /// <summary>
        /// Rebuilds the camera's orthonormal basis from Cam and applies a perspective divide, with
        /// FieldOfView taken as the horizontal angle. For a 45° field of view in an 800×400 view,
        /// halfW ≈ 0.414 and halfH ≈ 0.207, and a point on the view axis maps to (400, 200).
        /// </summary>
        private Point Project3DTo2D(Point3D worldPt) {
            double vw = View3D.ActualWidth, vh = View3D.ActualHeight;
            if (vw <= 0 || vh <= 0) return new Point(double.NaN, double.NaN);
            Vector3D f = Cam.LookDirection;
            if (f.Length < 1e-9) return new Point(double.NaN, double.NaN);
            f.Normalize();
            Vector3D up = Cam.UpDirection;
            if (up.Length < 1e-9) up = new Vector3D(0, 0, 1);
            up.Normalize();
            Vector3D right = Vector3D.CrossProduct(f, up);
            // When the look direction is parallel to the up vector, Y is used as up so that right
            // is not zero.
            if (right.Length < 1e-9) { up = new Vector3D(0, 1, 0); right = Vector3D.CrossProduct(f, up); }
            right.Normalize();
            // Up is recomputed from right and forward, so the three axes are exactly perpendicular
            // even if the camera's up vector was tilted.
            up = Vector3D.CrossProduct(right, f); up.Normalize();

            Vector3D toPt = worldPt - Cam.Position;
            double xCam = Vector3D.DotProduct(toPt, right);
            double yCam = Vector3D.DotProduct(toPt, up);
            double zCam = Vector3D.DotProduct(toPt, f);
            // Points on or behind the camera plane return NaN, which the caller treats as hidden.
            if (zCam <= 1e-6) return new Point(double.NaN, double.NaN);

            double fovRad = Cam.FieldOfView * Math.PI / 180.0;
            double aspect = vw / vh;
            double halfW = Math.Tan(fovRad / 2.0);
            double halfH = halfW / aspect;

            double ndcX = xCam / (zCam * halfW);
            double ndcY = yCam / (zCam * halfH);
            double sx = (ndcX + 1.0) * 0.5 * vw;
            // Normalized Y is flipped because screen Y grows downward.
            double sy = (1.0 - ndcY) * 0.5 * vh;
            return new Point(sx, sy);
        }

        private void View3DHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            _lastMouse = e.GetPosition(View3DHost);
            // Capturing the mouse keeps move events arriving while the drag leaves the viewport.
            View3DHost.CaptureMouse();
        }

        private void View3DHost_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            _lastMouse = null;
            View3DHost.ReleaseMouseCapture();
        }

        private void View3DHost_MouseMove(object sender, MouseEventArgs e) {
            if (e.LeftButton != MouseButtonState.Pressed || _lastMouse == null) return;
            var pos = e.GetPosition(View3DHost);
            double dx = pos.X - _lastMouse.Value.X;
            double dy = pos.Y - _lastMouse.Value.Y;
            // Each pixel turns the view by 0.5°, so a 20-pixel drag to the right adds 10° of yaw.
            // Pitch is clamped to ±89° so the view direction never lines up with the fixed Z up
            // vector.
            _yawDeg += dx * 0.5;
            _pitchDeg -= dy * 0.5;
            if (_pitchDeg > 89) _pitchDeg = 89;
            if (_pitchDeg < -89) _pitchDeg = -89;
            _lastMouse = pos;
            UpdateCamera();
        }

        private void View3DHost_MouseWheel(object sender, MouseWheelEventArgs e) {
            // Each wheel notch scales the distance by 0.9 or 1.1 within 0.8 to 15; for example,
            // 3.6 zooms in to 3.24.
            double factor = e.Delta > 0 ? 0.9 : 1.1;
            _camDistance = Math.Max(0.8, Math.Min(15.0, _camDistance * factor));
            UpdateCamera();
        }

        private void View3DHost_SizeChanged(object sender, SizeChangedEventArgs e) {
            // A resize changes both the aspect ratio and the pixel mapping, so every label is
            // re-projected.
            UpdateProjectedLabels();
        }

        /// <summary>
        /// Places the camera on a sphere of radius _camDistance around _lookAt, with Z as up. For
        /// example, yaw 0 and pitch 0 at distance 3.6 give the position (4.1, 0.5, 0.5) looking
        /// along −X. The labels are then re-projected against the new camera.
        /// </summary>
        private void UpdateCamera() {
            double yawRad = _yawDeg * Math.PI / 180.0;
            double pitchRad = _pitchDeg * Math.PI / 180.0;
            double d = _camDistance;
            double cx = _lookAt.X, cy = _lookAt.Y, cz = _lookAt.Z;
            double ex = cx + d * Math.Cos(pitchRad) * Math.Cos(yawRad);
            double ey = cy + d * Math.Cos(pitchRad) * Math.Sin(yawRad);
            double ez = cz + d * Math.Sin(pitchRad);
            Cam.Position = new Point3D(ex, ey, ez);
            Cam.LookDirection = new Vector3D(cx - ex, cy - ey, cz - ez);
            Cam.UpDirection = new Vector3D(0, 0, 1);
            UpdateProjectedLabels();
        }

        /// <summary>
        /// Empties the 3D groups, the canvas and the label list on close; each step is guarded, so
        /// a failure in one does not stop the rest or the base call.
        /// </summary>
        protected override void OnClosed(EventArgs e) {
            try { ScatterRoot?.Children.Clear(); } catch { }
            try { AxesRoot?.Children.Clear(); } catch { }
            try { WireframeRoot?.Children.Clear(); } catch { }
            try { LabelCanvas?.Children.Clear(); } catch { }
            try { _projectedLabels?.Clear(); } catch { }
            base.OnClosed(e);
        }
    }
}
