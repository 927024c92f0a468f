// Stand-in for the LiveCharts package, written for this project: a line series.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    /// <summary>
    /// A series drawn as a polyline. PointGeometry, Fill, LineSmoothness and LabelPoint are kept
    /// but not drawn.
    /// </summary>
    public class LineSeries
    {
        private string title;
        private IList values;
        private Geometry pointGeometry;
        private Brush stroke;
        private Brush fill;
        private double strokeThickness = 1;
        private double lineSmoothness;
        private int scalesYAt;
        private Func<ChartPoint, string> labelPoint;

        public string Title { get { return title; } set { Set(ref title, value); } }

        /// <summary>
        /// The values, mapped to points by the mapper of the series collection. A collection that
        /// tells its changes (INotifyCollectionChanged) makes the chart redraw.
        /// </summary>
        public IList Values
        {
            get { return values; }
            set
            {
                if (values is INotifyCollectionChanged oldValues)
                {
                    oldValues.CollectionChanged -= OnValuesChanged;
                }
                if (value is INotifyCollectionChanged newValues)
                {
                    newValues.CollectionChanged += OnValuesChanged;
                }
                Set(ref values, value);
            }
        }

        public Geometry PointGeometry { get { return pointGeometry; } set { Set(ref pointGeometry, value); } }

        public Brush Stroke { get { return stroke; } set { Set(ref stroke, value); } }

        public Brush Fill { get { return fill; } set { Set(ref fill, value); } }

        public double StrokeThickness { get { return strokeThickness; } set { Set(ref strokeThickness, value); } }

        public double LineSmoothness { get { return lineSmoothness; } set { Set(ref lineSmoothness, value); } }

        /// <summary>
        /// Index in the chart's AxisY of the axis that scales this series.
        /// </summary>
        public int ScalesYAt { get { return scalesYAt; } set { Set(ref scalesYAt, value); } }

        public Func<ChartPoint, string> LabelPoint { get { return labelPoint; } set { Set(ref labelPoint, value); } }

        /// <summary>
        /// Raised when a property or the content of Values changes.
        /// </summary>
        internal event EventHandler Changed;

        private void Set<T>(ref T field, T value)
        {
            field = value;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void OnValuesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public static class DefaultGeometries
    {
        /// <summary>
        /// No marker on the points.
        /// </summary>
        public static readonly Geometry None = null;
    }
}
