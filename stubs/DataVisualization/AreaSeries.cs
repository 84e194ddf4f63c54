// Stand-in for the WPF Toolkit's AreaSeries: the points that Chart draws as a filled area.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;

namespace System.Windows.Controls.DataVisualization.Charting
{
    /// <summary>
    /// Turns each item into a point by reading two single named properties as doubles, where the
    /// toolkit binds paths and can also plot dates.
    /// </summary>
    public class AreaSeries : FrameworkElement
    {
        IEnumerable itemsSource;

        internal event Action Changed;

        public string IndependentValuePath { get; set; }

        public string DependentValuePath { get; set; }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                var old = itemsSource as INotifyCollectionChanged;
                if (old != null)
                    old.CollectionChanged -= OnCollectionChanged;
                itemsSource = value;
                var observed = value as INotifyCollectionChanged;
                if (observed != null)
                    observed.CollectionChanged += OnCollectionChanged;
                Refresh();
            }
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Refresh();
        }

        public void Refresh()
        {
            Changed?.Invoke();
        }

        internal IEnumerable<Point> Points()
        {
            if (itemsSource == null)
                yield break;
            foreach (var item in itemsSource)
                yield return new Point(Value(item, IndependentValuePath), Value(item, DependentValuePath));
        }

        static double Value(object item, string path)
        {
            return Convert.ToDouble(item.GetType().GetProperty(path).GetValue(item, null), CultureInfo.InvariantCulture);
        }
    }
}
