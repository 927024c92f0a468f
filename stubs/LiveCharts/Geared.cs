// Stand-in for the Geared add-on of the LiveCharts package, written for this project.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using LiveCharts.Wpf;

namespace LiveCharts.Geared
{
    public class GLineSeries : LineSeries
    {
    }

    /// <summary>
    /// The values of a series. AddRange tells the listeners once, as a reset.
    /// </summary>
    public class GearedValues<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            CheckReentrancy();
            foreach (T item in items)
            {
                Items.Add(item);
            }
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
