// Stand-in for the WPF Toolkit's charting (the package WPFToolkit.DataVisualization is not served here).
// A plain chart: it draws each AreaSeries as a filled area, scaled to the Y axis' Minimum and Maximum
// where they are set and to the data's range where not, and redraws when the data changes.
// No legend, labels or animation.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls.DataVisualization.Charting
{
    /// <summary>
    /// Subscribes to each added series and axis so their changes repaint it, then on render draws
    /// gridlines and one translucent filled area per non-empty series.
    /// </summary>
    [ContentProperty("Series")]
    public class Chart : FrameworkElement
    {
        static readonly Color[] Colours = { Colors.SteelBlue, Colors.SeaGreen, Colors.IndianRed, Colors.Goldenrod };
        static readonly Pen GridPen = new Pen(Brushes.LightGray, 1);

        public Chart()
        {
            Series.CollectionChanged += (sender, e) => Attach(e, s => ((AreaSeries)s).Changed += InvalidateVisual);
            Axes.CollectionChanged += (sender, e) => Attach(e, a => ((LinearAxis)a).Changed += InvalidateVisual);
        }

        public ObservableCollection<AreaSeries> Series { get; } = new ObservableCollection<AreaSeries>();

        public ObservableCollection<LinearAxis> Axes { get; } = new ObservableCollection<LinearAxis>();

        /// <summary>Kept for the markup: this chart draws no legend.</summary>
        public Style LegendStyle { get; set; }

        void Attach(NotifyCollectionChangedEventArgs e, Action<object> subscribe)
        {
            if (e.NewItems != null)
                foreach (var item in e.NewItems)
                    subscribe(item);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var bounds = new Rect(RenderSize);
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.Gray, 1), bounds);

            var data = Series.Select(s => s.Points().ToList()).ToList();
            var all = data.SelectMany(p => p).ToList();
            var yAxis = Axes.FirstOrDefault(a => a.Orientation == AxisOrientation.Y);
            // Draws four evenly spaced lines whatever the axis' values are, where the toolkit
            // places grid lines at the axis' tick marks.
            if (yAxis != null && yAxis.ShowGridLines)
                for (var i = 1; i < 5; i++)
                    dc.DrawLine(GridPen, new Point(0, bounds.Height * i / 5), new Point(bounds.Width, bounds.Height * i / 5));
            if (all.Count == 0)
                return;

            double xMin = all.Min(p => p.X), xMax = all.Max(p => p.X);
            double yMin = yAxis?.Minimum ?? all.Min(p => p.Y), yMax = yAxis?.Maximum ?? all.Max(p => p.Y);
            if (xMax <= xMin)
                xMax = xMin + 1;
            if (yMax <= yMin)
            {
                yMin -= 0.5;
                yMax = yMin + 1;
            }
            Func<Point, Point> toScreen = p => new Point((p.X - xMin) / (xMax - xMin) * bounds.Width,
                                                         bounds.Height - (p.Y - yMin) / (yMax - yMin) * bounds.Height);

            dc.PushClip(new RectangleGeometry(bounds));
            for (var i = 0; i < data.Count; i++)
            {
                if (data[i].Count == 0)
                    continue;
                var points = data[i].Select(toScreen).ToList();
                var area = new StreamGeometry();
                using (var ctx = area.Open())
                {
                    ctx.BeginFigure(new Point(points[0].X, bounds.Height), true, true);
                    ctx.PolyLineTo(points, true, false);
                    ctx.LineTo(new Point(points[points.Count - 1].X, bounds.Height), true, false);
                }
                // Cycles through four fixed colours, while the toolkit takes series colours from
                // the chart's palette.
                var colour = Colours[i % Colours.Length];
                dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(150, colour.R, colour.G, colour.B)), new Pen(new SolidColorBrush(colour), 1), area);
            }
            dc.Pop();
        }
    }
}
