// Stand-in for the LiveCharts package, written for this project: the series list and the point
// type of the chart.
using System.Collections.ObjectModel;
using LiveCharts.Configurations;
using LiveCharts.Wpf;

namespace LiveCharts
{
    /// <summary>
    /// The series of a chart, with the mapper that turns each value of their Values into X and Y.
    /// </summary>
    public class SeriesCollection : ObservableCollection<LineSeries>
    {
        public SeriesCollection(IXyMapper mapper)
        {
            Mapper = mapper;
        }

        public IXyMapper Mapper { get; }
    }

    /// <summary>
    /// A value of a series once mapped.
    /// </summary>
    public class ChartPoint
    {
        public double X { get; set; }

        public double Y { get; set; }
    }
}
