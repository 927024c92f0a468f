// Stand-in for the MigraDoc package (namespace MigraDoc.DocumentObjectModel.Shapes.Charts),
// written for this project: a line chart's data and settings, drawn with PdfSharp.Charting by
// the stand-in renderer.
using System.Collections.Generic;

namespace MigraDoc.DocumentObjectModel.Shapes.Charts
{
    public enum ChartType
    {
        Line
    }

    public enum TickMarkType
    {
        None,
        Inside,
        Outside,
        Cross
    }

    public enum MarkerStyle
    {
        None
    }

    public class AxisTitle
    {
        public string Caption { get; set; }
    }

    public class TickLabels
    {
        /// <summary>
        /// .NET numeric format of the labels, for example "##0.# V".
        /// </summary>
        public string Format { get; set; }
    }

    public class Axis
    {
        public AxisTitle Title { get; } = new AxisTitle();
        public TickMarkType MajorTickMark { get; set; } = TickMarkType.Outside;
        public LineFormat LineFormat { get; } = new LineFormat();
        public TickLabels TickLabels { get; } = new TickLabels();

        /// <summary>
        /// Scale limits and step; NaN (the default) lets the chart choose.
        /// </summary>
        public double MinimumScale { get; set; } = double.NaN;
        public double MaximumScale { get; set; } = double.NaN;
        public double MajorTick { get; set; } = double.NaN;
    }

    public class Series
    {
        internal readonly List<double> Values = new List<double>();

        public string Name { get; set; }
        public MarkerStyle MarkerStyle { get; set; }
        public LineFormat LineFormat { get; } = new LineFormat();

        public void Add(double value)
        {
            Values.Add(value);
        }
    }

    public class SeriesCollection
    {
        internal readonly List<Series> Items = new List<Series>();

        public Series AddSeries()
        {
            var series = new Series();
            Items.Add(series);
            return series;
        }
    }

    /// <summary>
    /// The labels under the X axis, one per value; a blank shows nothing.
    /// </summary>
    public class XSeries
    {
        internal readonly List<string> Labels = new List<string>();

        public void Add(string label)
        {
            Labels.Add(label);
        }

        public void AddBlank()
        {
            Labels.Add(null);
        }
    }

    public class XValues
    {
        internal readonly List<XSeries> Items = new List<XSeries>();

        public XSeries AddXSeries()
        {
            var xSeries = new XSeries();
            Items.Add(xSeries);
            return xSeries;
        }
    }

    /// <summary>
    /// The area under the plot; it holds the legend when one is added.
    /// </summary>
    public class TextArea
    {
        internal bool HasLegend { get; private set; }

        public void AddLegend()
        {
            HasLegend = true;
        }
    }

    public class Chart
    {
        internal Chart(ChartType type)
        {
            Type = type;
        }

        internal ChartType Type { get; }

        public Unit Width { get; set; } = Unit.FromCentimeter(10);
        public Unit Height { get; set; } = Unit.FromCentimeter(7);
        public Axis XAxis { get; } = new Axis();
        public Axis YAxis { get; } = new Axis();
        public XValues XValues { get; } = new XValues();
        public SeriesCollection SeriesCollection { get; } = new SeriesCollection();
        public TextArea FooterArea { get; } = new TextArea();
    }
}
