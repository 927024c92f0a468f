// Stand-in for the LiveCharts package, written for this project: the chart axes.
using System;
using System.Collections.ObjectModel;

namespace LiveCharts.Wpf
{
    /// <summary>
    /// An axis of a CartesianChart. MinValue and MaxValue are NaN when taken from the data.
    /// </summary>
    public class Axis
    {
        private string title;
        private double minValue = double.NaN;
        private double maxValue = double.NaN;
        private Func<double, string> labelFormatter;
        private Separator separator;

        public Axis()
        {
            Separator = new Separator();
        }

        public string Title { get { return title; } set { title = value; OnChanged(); } }

        public double MinValue { get { return minValue; } set { minValue = value; OnChanged(); } }

        public double MaxValue { get { return maxValue; } set { maxValue = value; OnChanged(); } }

        /// <summary>
        /// Makes the tick labels; null gives the plain number.
        /// </summary>
        public Func<double, string> LabelFormatter { get { return labelFormatter; } set { labelFormatter = value; OnChanged(); } }

        /// <summary>
        /// The grid lines drawn at the ticks of this axis. Never null.
        /// </summary>
        public Separator Separator
        {
            get { return separator; }
            set
            {
                if (separator != null)
                {
                    separator.Changed -= OnChanged;
                }
                separator = value ?? new Separator();
                separator.Changed += OnChanged;
                OnChanged();
            }
        }

        internal event EventHandler Changed;

        internal string Format(double value)
        {
            return labelFormatter != null ? labelFormatter(value) ?? string.Empty : value.ToString("G4");
        }

        private void OnChanged(object sender = null, EventArgs e = null)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class AxesCollection : ObservableCollection<Axis>
    {
    }

    public class Separator
    {
        private bool isEnabled = true;

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        internal event EventHandler Changed;
    }
}
