// Stand-in for ScottPlot 4's WPF control (assembly ScottPlot.WPF), which is not served here: WpfPlot and the Plot
// members that Views/MultiPaneChart and Views/OptimizationPathWindow call. The plot keeps what is added to it; there is
// no renderer: titles and labels are dropped, the control shows nothing and Render gives a blank bitmap.
using System.Collections.Generic;
using System.Drawing;
using ScottPlot.Plottable;
using ScottPlot.Renderable;

namespace ScottPlot
{
    public enum MarkerShape { none, filledCircle }
    public enum LineStyle { None, Solid }
    public enum Alignment { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Configuration
    {
        /// <summary>
        /// Only stored; nothing here reads it.
        /// </summary>
        public bool DoubleClickBenchmark { get; set; } = true;
    }

    public class WpfPlot : System.Windows.Controls.UserControl
    {
        public Plot Plot { get; } = new Plot();
        public Configuration Configuration { get; } = new Configuration();

        public void Refresh()
        {
        }
    }

    public class Plot
    {
        private readonly List<IPlottable> plottables = new List<IPlottable>();
        public Axis XAxis { get; } = new Axis();
        public Axis YAxis { get; } = new Axis();

        public ScatterPlot AddScatter(double[] xs, double[] ys, Color? color = null, float lineWidth = 1, float markerSize = 5,
            MarkerShape markerShape = MarkerShape.filledCircle, LineStyle lineStyle = LineStyle.Solid, string label = null)
        {
            // Only the x count, colour, line width and marker size are kept. ys, marker shape,
            // line style and label are ignored, unlike ScottPlot, which keeps the data and style
            // in the ScatterPlot it returns.
            return Add(new ScatterPlot(xs) { Color = color ?? Color.Blue, LineWidth = lineWidth, MarkerSize = markerSize });
        }

        public ScatterPlot AddPoint(double x, double y, Color? color = null, float size = 5, MarkerShape markerShape = MarkerShape.filledCircle)
        {
            return Add(new ScatterPlot(new[] { x }) { Color = color ?? Color.Blue, LineWidth = 0, MarkerSize = size });
        }

        public Colorbar AddColorbar(Drawing.Colormap colormap = null)
        {
            // The colormap argument is ignored.
            return Add(new Colorbar());
        }

        private T Add<T>(T plottable) where T : IPlottable
        {
            plottables.Add(plottable);
            return plottable;
        }

        public void Remove(IPlottable plottable) => plottables.Remove(plottable);

        public void Clear() => plottables.Clear();

        public void Title(string label, bool? bold = null, Color? color = null, float? size = null)
        {
        }

        /// <summary>
        /// Legend and AxisAuto change nothing here.
        /// </summary>
        public void Legend(bool enable = true, Alignment? location = null)
        {
        }

        public void AxisAuto()
        {
        }

        public Bitmap Render(int width, int height, bool lowQuality = false, double scale = 1.0)
        {
            var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
                g.Clear(Color.White);
            return bitmap;
        }
    }
}

namespace ScottPlot.Renderable
{
    public class Axis
    {
        public void Label(string label)
        {
        }
    }
}

namespace ScottPlot.Plottable
{
    public interface IPlottable
    {
        bool IsVisible { get; set; }
    }

    public class ScatterPlot : IPlottable
    {
        public Color Color { get; set; }
        public double LineWidth { get; set; }
        public float MarkerSize { get; set; }
        public int MinRenderIndex { get; set; }
        public int MaxRenderIndex { get; set; }
        public bool IsVisible { get; set; } = true;

        public ScatterPlot(double[] xs)
        {
            MaxRenderIndex = xs.Length - 1;
        }
    }

    public class Colorbar : IPlottable
    {
        public double MinValue { get; set; }
        public double MaxValue { get; set; } = 1;
        public string Label { get; set; } = "";
        public bool IsVisible { get; set; } = true;
    }
}

namespace ScottPlot.Drawing
{
    public class Colormap
    {
        // Viridis at 0, 1/4, 1/2, 3/4 and 1.
        public static readonly Colormap Viridis = new Colormap(
            Color.FromArgb(68, 1, 84), Color.FromArgb(59, 82, 139), Color.FromArgb(33, 145, 140), Color.FromArgb(94, 201, 98), Color.FromArgb(253, 231, 37));

        private readonly Color[] stops;

        private Colormap(params Color[] stops)
        {
            this.stops = stops;
        }

        /// <summary>The colour at fraction (0..1) along the map.</summary>
        public Color GetColor(double fraction)
        {
            // Unlike ScottPlot's Viridis lookup table, this interpolates linearly between five
            // stops after clamping fraction to 0..1. For example, 0.6 gives at = 2.4, i = 2 and f
            // = 0.4, so the result lies 40% of the way from the third stop to the fourth.
            double at = System.Math.Max(0, System.Math.Min(1, fraction)) * (stops.Length - 1);
            int i = System.Math.Min((int)at, stops.Length - 2);
            double f = at - i;
            Color a = stops[i], b = stops[i + 1];
            return Color.FromArgb((int)(a.R + (b.R - a.R) * f), (int)(a.G + (b.G - a.G) * f), (int)(a.B + (b.B - a.B) * f));
        }
    }
}
