// Stand-in for the WPF Toolkit's LinearAxis: the range that Chart scales to, where it is set.
namespace System.Windows.Controls.DataVisualization.Charting
{
    public enum AxisOrientation
    {
        None,
        X,
        Y
    }

    public class LinearAxis : FrameworkElement
    {
        double? minimum;
        double? maximum;

        internal event Action Changed;

        public AxisOrientation Orientation { get; set; }

        public bool ShowGridLines { get; set; }

        /// <summary>
        /// Here this is a plain property that raises Changed, unlike the WPF Toolkit's dependency
        /// property.
        /// </summary>
        public double? Minimum
        {
            get { return minimum; }
            set
            {
                minimum = value;
                Changed?.Invoke();
            }
        }

        public double? Maximum
        {
            get { return maximum; }
            set
            {
                maximum = value;
                Changed?.Invoke();
            }
        }
    }
}
