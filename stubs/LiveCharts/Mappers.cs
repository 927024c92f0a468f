// Stand-in for the LiveCharts package, written for this project: the X/Y mappers.
using System;

namespace LiveCharts.Configurations
{
    /// <summary>
    /// Turns a value of a series into its X and Y.
    /// </summary>
    public interface IXyMapper
    {
        /// <summary>
        /// False when the value is not of the mapped type.
        /// </summary>
        bool TryMap(object value, out double x, out double y);
    }

    public static class Mappers
    {
        public static XyMapper<T> Xy<T>()
        {
            return new XyMapper<T>();
        }
    }

    /// <summary>
    /// Maps values of type T through the two given functions.
    /// </summary>
    public class XyMapper<T> : IXyMapper
    {
        private Func<T, double> x = value => 0;
        private Func<T, double> y = value => 0;

        public XyMapper<T> X(Func<T, double> selector)
        {
            x = selector;
            return this;
        }

        public XyMapper<T> Y(Func<T, double> selector)
        {
            y = selector;
            return this;
        }

        public bool TryMap(object value, out double px, out double py)
        {
            if (value is T item)
            {
                px = x(item);
                py = y(item);
                return true;
            }
            px = py = 0;
            return false;
        }
    }
}
