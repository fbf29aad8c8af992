using ScottPlot;
using ScottPlot.Plottable;
using ScottPlot.Renderable;
using System;
using System.Collections.Generic;
using System.Linq;
using DalvaNia.Core.Interfaces;
using System.Windows.Controls;

namespace DalvaNiaWPF.Views
{
    /// <summary>
    /// Multi-pane chart. Presents one ScottPlot per group (pane) in a uniform grid; every curve
    /// belonging to a group is overlaid on that group's single pane with its own colour.
    /// </summary>
    public partial class MultiPaneChart : UserControl, ICVDChart
    {
        /// <summary>
        /// Per-group pane: a WpfPlot with its own X/Y axis labels and a dictionary of curves that
        /// are overlaid on this pane.
        /// </summary>
        private sealed class PaneState
        {
            public WpfPlot? Host;
            public string XTitle = "";
            public string YTitle = "";
            public readonly Dictionary<string, CurveState> Curves = new(StringComparer.Ordinal);
        }

        private sealed class CurveState
        {
            public ScatterPlot Plot = null!;
            public double[] BufX = null!;
            public double[] BufY = null!;
            public int Count;
            public int DisplayCap;

            // Raw buffer the chart keeps across pushes so the LTTB downsampler can be re-run
            // without losing history. Capacity tracks the `resultpoints` setting (default 14000).
            public double[] RawX = null!;
            public double[] RawY = null!;
            public int RawCount;
            public int RawCap;

            // Render-throttle flag. AppendPoints sets this; RefreshIfDirty re-downsamples and
            // repaints only when set.
            public bool Dirty;
        }

        private readonly Dictionary<string, PaneState> _panes = new(StringComparer.Ordinal);
        private bool _structuralDirty;

        public MultiPaneChart()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reconciles the set of rendered panes with the supplied desired group list: every group
        /// gets its own pane. Panes whose group is no longer listed are removed.
        /// </summary>
        public void SyncGroups(IEnumerable<string> desiredGroups)
        {
            var desired = new HashSet<string>(StringComparer.Ordinal);
            if (desiredGroups != null)
            {
                foreach (var g in desiredGroups)
                {
                    if (!string.IsNullOrEmpty(g)) desired.Add(g);
                }
            }

            // Add missing panes first
            foreach (var group in desired)
            {
                if (!_panes.ContainsKey(group)) AddPane(group);
            }

            // Then remove panes that are no longer listed
            var toRemove = _panes.Keys.Where(k => !desired.Contains(k)).ToList();
            foreach (var group in toRemove)
            {
                RemovePane(group);
            }

            if (toRemove.Count > 0 || desired.Count > _panes.Count - toRemove.Count)
            {
                _structuralDirty = true;
            }

            UpdateUniformGridColumns();
        }

        public void SetAxisTitles(string group, string xTitle, string yTitle)
        {
            if (!_panes.TryGetValue(group, out var p)) return;
            xTitle ??= "";
            yTitle ??= "";
            if (p.XTitle == xTitle && p.YTitle == yTitle) return;

            p.Host!.Plot.XAxis.Label(xTitle);
            p.Host.Plot.YAxis.Label(yTitle);

            // The axes changed meaning; drop the existing curves so their values from the old
            // axes don't smear the new ones.
            foreach (var name in p.Curves.Keys.ToList()) RemoveCurveInternal(p, name);

            p.XTitle = xTitle;
            p.YTitle = yTitle;
            _structuralDirty = true;
        }

        public bool HasGroup(string group) => _panes.ContainsKey(group);

        public bool HasCurve(string group, string curveName)
            => _panes.TryGetValue(group, out var p) && p.Curves.ContainsKey(curveName);

        /// <summary>
        /// Add the named curve to its group pane. Pushes the caller-supplied series as the
        /// initial render via LTTB downsampling. If the curve already exists the call is a
        /// no-op.
        /// </summary>
        public void EnsureCurve(string group, string curveName, double[] xs, double[] ys)
        {
            if (!_panes.TryGetValue(group, out var pane)) return;
            if (pane.Curves.ContainsKey(curveName)) return;

            // Raw capacity from `resultpoints` (default 14000); display cap from `chartpoints`
            // (default 500).
            int rawCap = ResultPointsCap();
            int renderCap = ChartDisplayCap();
            int initialN = Math.Min(xs?.Length ?? 0, ys?.Length ?? 0);

            var state = new CurveState
            {
                RawCap = rawCap,
                RawX = new double[rawCap],
                RawY = new double[rawCap],
                RawCount = 0,
                DisplayCap = renderCap,
                BufX = new double[renderCap],
                BufY = new double[renderCap],
                Count = 0,
            };

            if (initialN > 0)
            {
                if (initialN <= rawCap)
                {
                    Array.Copy(xs, 0, state.RawX, 0, initialN);
                    Array.Copy(ys, 0, state.RawY, 0, initialN);
                    state.RawCount = initialN;
                }
                else
                {
                    state.RawCount = LttbDownsample(xs, ys, initialN, state.RawX, state.RawY, rawCap);
                }
            }

            state.Count = LttbDownsample(state.RawX, state.RawY, state.RawCount, state.BufX,
                                         state.BufY, renderCap);

            var count = state.Count;
            state.Plot = pane.Host!.Plot.AddScatter(
                state.BufX, state.BufY, lineWidth: 1f, markerSize: 5f,
                markerShape: MarkerShape.filledCircle, lineStyle: LineStyle.Solid,
                label: curveName);
            state.Plot.MarkerSize = 0f;
            state.Plot.LineWidth = 1;
            // Colour by name so the same curve keeps the same look.
            state.Plot.Color = ColorForName(curveName);
            state.Plot.MinRenderIndex = 0;
            state.Plot.MaxRenderIndex = Math.Max(0, count - 1);
            state.Plot.IsVisible = count > 0;

            state.Dirty = true;
            pane.Curves[curveName] = state;
            _structuralDirty = true;
        }

        /// <summary>
        /// Append a fresh batch to the raw buffer of <paramref name="curveName"/> in its group pane
        /// and mark the curve dirty so the next RefreshIfDirty re-downsamples and repaints.
        /// <paramref name="removeFromFront"/> points are first dropped from the front of the
        /// raw buffer.
        /// </summary>
        public void AppendPoints(string group, string curveName,
                                 double[] newXs, double[] newYs, int removeFromFront)
        {
            if (!_panes.TryGetValue(group, out var pane)) return;
            if (!pane.Curves.TryGetValue(curveName, out var state)) return;

            int n = Math.Min(newXs?.Length ?? 0, newYs?.Length ?? 0);
            int removeCount = Math.Max(0, removeFromFront);
            if (n == 0 && removeCount == 0) return;

            // Drop the front elements first so the new batch sits at the tail.
            if (removeCount > 0)
            {
                int dropN = Math.Min(removeCount, state.RawCount);
                if (dropN > 0)
                {
                    int kept = state.RawCount - dropN;
                    if (kept > 0)
                    {
                        Array.Copy(state.RawX, dropN, state.RawX, 0, kept);
                        Array.Copy(state.RawY, dropN, state.RawY, 0, kept);
                    }
                    state.RawCount = kept;
                }
            }

            if (n > 0)
            {
                if (n >= state.RawCap)
                {
                    // The new batch alone overflows the buffer; keep just its tail.
                    Array.Copy(newXs, n - state.RawCap, state.RawX, 0, state.RawCap);
                    Array.Copy(newYs, n - state.RawCap, state.RawY, 0, state.RawCap);
                    state.RawCount = state.RawCap;
                }
                else
                {
                    int drop = state.RawCount + n - state.RawCap;
                    if (drop > 0)
                    {
                        int kept = state.RawCount - drop;
                        if (kept > 0)
                        {
                            Array.Copy(state.RawX, drop, state.RawX, 0, kept);
                            Array.Copy(state.RawY, drop, state.RawY, 0, kept);
                        }
                        state.RawCount = kept;
                    }
                    Array.Copy(newXs, 0, state.RawX, state.RawCount, n);
                    Array.Copy(newYs, 0, state.RawY, state.RawCount, n);
                    state.RawCount += n;
                }
            }

            state.Dirty = true;
        }

        public void RemoveCurve(string group, string curveName)
        {
            if (!_panes.TryGetValue(group, out var pane)) return;
            if (RemoveCurveInternal(pane, curveName)) _structuralDirty = true;
        }

        /// <summary>
        /// Wipes the named group's curves without disposing the group's pane itself.
        /// </summary>
        public void ClearGroup(string group)
        {
            if (!_panes.TryGetValue(group, out var pane)) return;
            foreach (var state in pane.Curves.Values)
            {
                state.RawCount = 0;
                state.Dirty = true;
            }
            _structuralDirty = true;
        }

        public void ClearAllCurves()
        {
            foreach (var pane in _panes.Values)
            {
                foreach (var state in pane.Curves.Values)
                {
                    state.RawCount = 0;
                    state.Dirty = true;
                }
            }
            _structuralDirty = true;
        }

        public void ResetAll()
        {
            foreach (var name in _panes.Keys.ToList()) RemovePane(name);
            _panes.Clear();
            PanesPanel.Children.Clear();
            UpdateUniformGridColumns();
            _structuralDirty = true;
        }

        /// <summary>
        /// Re-downsamples and swaps data on every curve flagged Dirty, then re-fits axes on every
        /// pane that changed (or on all panes after a structural change) and refreshes the host.
        /// </summary>
        public void RefreshIfDirty()
        {
            foreach (var pane in _panes.Values)
            {
                bool shouldRefresh = false;
                foreach (var state in pane.Curves.Values)
                {
                    if (!state.Dirty) continue;
                    state.Dirty = false;
                    state.Count = LttbDownsample(state.RawX, state.RawY, state.RawCount,
                                                 state.BufX, state.BufY, state.DisplayCap);
                    int n = state.Count;
                    if (n > 0)
                    {
                        state.Plot.MaxRenderIndex = n - 1;
                        state.Plot.IsVisible = true;
                    }
                    else
                    {
                        state.Plot.MaxRenderIndex = 0;
                        state.Plot.IsVisible = false;
                    }
                    shouldRefresh = true;
                }

                if (shouldRefresh || _structuralDirty)
                {
                    try { pane.Host!.Plot.AxisAuto(); } catch { /* ignore */ }
                    pane.Host!.Refresh();
                }
            }
            _structuralDirty = false;
        }

        /// <summary>
        /// Render the entire multi-pane grid and return it as PNG bytes. The combined bitmap has
        /// the control's size (at least 200 x 200); each pane is rendered into its grid cell.
        /// </summary>
        public byte[] CapturePng()
        {
            try
            {
                int width = (int)Math.Max(200, ActualWidth);
                int height = (int)Math.Max(200, ActualHeight);

                using var ms = new System.IO.MemoryStream();
                using (var combined = new System.Drawing.Bitmap(width, height))
                using (var g = System.Drawing.Graphics.FromImage(combined))
                {
                    int paneCount = _panes.Count;
                    if (paneCount > 0)
                    {
                        int cols = (int)Math.Ceiling(Math.Sqrt(paneCount));
                        int rows = (int)Math.Ceiling((double)paneCount / cols);
                        int paneW = width / cols;
                        int paneH = height / rows;
                        int i = 0;
                        foreach (var pane in _panes.Values)
                        {
                            using (var bmp = pane.Host!.Plot.Render(paneW, paneH, false, 1.0))
                            {
                                g.DrawImage(bmp, (i % cols) * paneW, (i / cols) * paneH, paneW, paneH);
                            }
                            i++;
                        }
                    }
                    combined.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                }
                return ms.ToArray();
            }
            catch
            {
                return null!;
            }
        }

        public void SaveImage(string filePath)
        {
            var bytes = CapturePng();
            if (bytes == null || string.IsNullOrEmpty(filePath)) return;
            System.IO.File.WriteAllBytes(filePath, bytes); // a failed write reaches the caller
        }

        private void AddPane(string group)
        {
            var host = new WpfPlot();
            host.Plot.Title(group, size: 12, bold: true);
            host.Plot.XAxis.Label("");
            host.Plot.YAxis.Label("");
            host.Plot.Legend(location: Alignment.UpperCenter);
            host.Margin = new System.Windows.Thickness(2);
            // Disable ScottPlot's double-click benchmark toggle.
            host.Configuration.DoubleClickBenchmark = false;
            PanesPanel.Children.Add(host);
            _panes[group] = new PaneState { Host = host };
            _structuralDirty = true;
        }

        private void RemovePane(string group)
        {
            if (!_panes.TryGetValue(group, out var pane)) return;
            try { pane.Host?.Plot.Clear(); } catch { /* ignore */ }
            try { pane.Curves.Clear(); } catch { /* ignore */ }
            PanesPanel.Children.Remove(pane.Host);
            _panes.Remove(group);
            _structuralDirty = true;
        }

        private static bool RemoveCurveInternal(PaneState pane, string curveName)
        {
            if (!pane.Curves.TryGetValue(curveName, out var state)) return false;
            try { pane.Host!.Plot.Remove(state.Plot); } catch { /* ignore */ }
            pane.Curves.Remove(curveName);
            return true;
        }

        private void UpdateUniformGridColumns()
        {
            int n = PanesPanel.Children.Count;
            PanesPanel.Columns = n <= 1 ? 1 : (int)Math.Ceiling(Math.Sqrt(n));
        }

        private static int ResultPointsCap()
        {
            int cap = 14000;
            try
            {
                if (Infos.Info.InfoList != null
                    && Infos.Info.InfoList.TryGetValue("resultpoints", out var s)
                    && int.TryParse(s, out int v) && v > 0)
                {
                    cap = v;
                }
            }
            catch
            {
                // Tolerate missing/contended Info; fall back to the default.
            }
            return cap;
        }

        /// <summary>
        /// Render cap for the multi-pane chart from the <c>chartpoints</c> Info key (64..5000).
        /// Default <c>500</c>.
        /// </summary>
        private static int ChartDisplayCap()
        {
            int cap = 500;
            try
            {
                if (Infos.Info.InfoList != null
                    && Infos.Info.InfoList.TryGetValue("chartpoints", out var s)
                    && int.TryParse(s, out int v) && v >= 64 && v <= 5000)
                {
                    cap = v;
                }
            }
            catch { /* fall back to default */ }
            return cap;
        }

        /// <summary>
        /// Largest-Triangle-Three-Buckets in 2D space. Inputs are full slices; outputs go into
        /// preallocated arrays of size <paramref name="dstCap"/>. Returns the actual number of
        /// points written.
        /// </summary>
        private static int LttbDownsample(double[] srcX, double[] srcY, int srcN,
                                          double[] dstX, double[] dstY, int dstCap)
        {
            if (srcN <= 0 || dstCap <= 0) return 0;
            if (srcN <= dstCap || srcN < 3 || dstCap < 3)
            {
                int copy = Math.Min(srcN, dstCap);
                Array.Copy(srcX, 0, dstX, 0, copy);
                Array.Copy(srcY, 0, dstY, 0, copy);
                return copy;
            }

            double bucketSize = (double)(srcN - 2) / (dstCap - 2);

            dstX[0] = srcX[0];
            dstY[0] = srcY[0];
            int anchor = 0;
            int outN = 1;

            for (int i = 0; i < dstCap - 2; i++)
            {
                int rangeStart = (int)Math.Floor((i + 1) * bucketSize) + 1;
                int rangeEnd = (int)Math.Floor((i + 2) * bucketSize) + 1;
                if (rangeEnd > srcN) rangeEnd = srcN;
                int rangeN = rangeEnd - rangeStart;

                double avgX = 0, avgY = 0;
                for (int k = rangeStart; k < rangeEnd; k++)
                {
                    avgX += srcX[k];
                    avgY += srcY[k];
                }
                avgX /= rangeN;
                avgY /= rangeN;

                int bucketStart = (int)Math.Floor(i * bucketSize) + 1;
                int bucketEnd = rangeStart;
                double ax = srcX[anchor];
                double ay = srcY[anchor];

                double maxArea = -1.0;
                int pick = bucketStart;
                for (int k = bucketStart; k < bucketEnd; k++)
                {
                    double area = Math.Abs((ax - avgX) * (srcY[k] - ay)
                                          - (ax - srcX[k]) * (avgY - ay));
                    if (area > maxArea) { maxArea = area; pick = k; }
                }

                dstX[outN] = srcX[pick];
                dstY[outN] = srcY[pick];
                outN++;
                anchor = pick;
            }

            dstX[outN] = srcX[srcN - 1];
            dstY[outN] = srcY[srcN - 1];
            outN++;
            return outN;
        }

        /// <summary>
        /// Stable per-name colour, mapped via hash into HSL hue space with fixed
        /// saturation/lightness.
        /// </summary>
        private static System.Drawing.Color ColorForName(string name)
        {
            return HslToRgb((uint)(name?.GetHashCode() ?? 0) % 360, 0.55, 0.45);
        }

        private static System.Drawing.Color HslToRgb(double h, double s, double l)
        {
            double c = (1 - Math.Abs(2 * l - 1)) * s;
            double hp = h / 60.0;
            double x = c * (1 - Math.Abs(hp % 2 - 1));
            double r1 = 0, g1 = 0, b1 = 0;
            if (hp < 1) { r1 = c; g1 = x; }
            else if (hp < 2) { r1 = x; g1 = c; }
            else if (hp < 3) { g1 = c; b1 = x; }
            else if (hp < 4) { g1 = x; b1 = c; }
            else if (hp < 5) { r1 = x; b1 = c; }
            else { r1 = c; b1 = x; }
            double m = l - c / 2;
            return System.Drawing.Color.FromArgb(
                (int)Math.Round((r1 + m) * 255),
                (int)Math.Round((g1 + m) * 255),
                (int)Math.Round((b1 + m) * 255));
        }
    }
}
