// Stands in for SciChart.Charting (SciChart.Charting.Model.DataSeries): data series that keep the
// points appended to them, with an optional first-in-first-out capacity. Written from the callers
// (ValvarioRenderable*Series, ChartTimePlotViewModel, ClutchGeometryToolViewModel, ...).
using System.Collections;

namespace SciChart.Charting.Model.DataSeries
{
    /// <summary>What changed in a data series.</summary>
    public enum DataSeriesUpdate
    {
        /// <summary>The data values changed.</summary>
        SeriesDataChanged,
    }

    /// <summary>How much of a data series changed.</summary>
    public enum DataSeriesAction
    {
        /// <summary>Part of the data changed.</summary>
        UpdatePart,
    }

    /// <summary>How the surface adjusts its axes when a series asks it to redraw.</summary>
    public enum RangeMode
    {
        /// <summary>The axes keep their ranges.</summary>
        None,

        /// <summary>The axes are fitted to the data.</summary>
        ZoomToFit,
    }

    /// <summary>Data attached to one point of a series.</summary>
    public interface IPointMetadata
    {
    }

    /// <summary>
    /// A series of X/Y points.
    /// </summary>
    public interface IDataSeries
    {
        /// <summary>The series name.</summary>
        string SeriesName { get; set; }

        /// <summary>The most points kept; the oldest are dropped beyond it. Null keeps every point.</summary>
        int? FifoCapacity { get; set; }

        /// <summary>The X values, oldest first.</summary>
        IList XValues { get; }

        /// <summary>The largest X value, or the type's default while the series is empty.</summary>
        IComparable XMax { get; }

        /// <summary>The smallest Y value, or the type's default while the series is empty.</summary>
        IComparable YMin { get; }

        /// <summary>The largest Y value, or the type's default while the series is empty.</summary>
        IComparable YMax { get; }

        /// <summary>The last Y value appended, or null while the series is empty.</summary>
        IComparable? LatestYValue { get; }

        /// <summary>Removes every point.</summary>
        void Clear();

        /// <summary>Removes every point; the flag is taken in the callers' form and changes nothing.</summary>
        void Clear(bool flag);
    }

    /// <summary>
    /// A series of points with X of type TX and Y of type TY.
    /// </summary>
    public interface IDataSeries<TX, TY> : IDataSeries
    {
        /// <summary>The X values, oldest first.</summary>
        new IList<TX> XValues { get; }
    }

    /// <summary>
    /// A series whose points are appended as X/Y pairs.
    /// </summary>
    public interface IXyDataSeries<TX, TY> : IDataSeries<TX, TY>
    {
        /// <summary>Appends one point.</summary>
        void Append(TX x, TY y);

        /// <summary>Appends one point with its metadata.</summary>
        void Append(TX x, TY y, IPointMetadata metadata);

        /// <summary>Appends the points pairwise.</summary>
        void Append(IEnumerable<TX> x, IEnumerable<TY> y);
    }

    /// <summary>
    /// A series whose X values are evenly spaced, so only Y values are appended.
    /// </summary>
    public interface IUniformXyDataSeries<TY> : IDataSeries<double, TY>
    {
        /// <summary>Appends a point at the next X step.</summary>
        void Append(TY y);
    }

    /// <summary>
    /// The range of a series' data as doubles, read by the surface to fit its axes.
    /// </summary>
    internal interface IDataExtents
    {
        /// <summary>Gives the X and Y extents; false while the series is empty.</summary>
        bool TryGetExtents(out double xMin, out double xMax, out double yMin, out double yMax);

        /// <summary>The X value nearest to x, or null while the series is empty.</summary>
        IComparable? NearestX(double x);
    }

    /// <summary>
    /// The point store behind every series. Appends and reads may come from any thread, so the
    /// lists are only touched under a lock.
    /// </summary>
    public abstract class DataSeries<TX, TY> : IDataSeries<TX, TY>, IDataExtents
    {
        private readonly List<TX> _xValues;
        private readonly List<TY> _yValues;
        private readonly object _lock = new object();
        private int? _fifoCapacity;

        /// <summary>Creates an empty series with room for the given number of points.</summary>
        protected DataSeries(int capacity = 0)
        {
            _xValues = new List<TX>(capacity);
            _yValues = new List<TY>(capacity);
        }

        /// <inheritdoc/>
        public string SeriesName { get; set; }

        /// <summary>Whether X values may arrive out of order. Kept as a setting; points are stored as appended.</summary>
        public bool AcceptsUnsortedData { get; set; }

        /// <inheritdoc/>
        public int? FifoCapacity
        {
            get => _fifoCapacity;
            set
            {
                lock (_lock)
                {
                    _fifoCapacity = value;
                    TrimToCapacity();
                }
            }
        }

        /// <inheritdoc/>
        public IList<TX> XValues => _xValues;

        IList IDataSeries.XValues => (IList)XValues;

        /// <inheritdoc/>
        public IComparable XMax => Extreme(_xValues, 1);

        /// <inheritdoc/>
        public IComparable YMin => Extreme(_yValues, -1);

        /// <inheritdoc/>
        public IComparable YMax => Extreme(_yValues, 1);

        /// <inheritdoc/>
        public IComparable? LatestYValue
        {
            get
            {
                lock (_lock)
                {
                    return _yValues.Count > 0 ? (IComparable?)_yValues[^1] : null;
                }
            }
        }

        /// <inheritdoc/>
        public void Clear()
        {
            lock (_lock)
            {
                _xValues.Clear();
                _yValues.Clear();
            }
        }

        /// <inheritdoc/>
        public void Clear(bool flag) => Clear();

        /// <summary>
        /// Asks the surface showing this series to redraw. Nothing is drawn and the series does not
        /// know its surface, so there is nothing to do.
        /// </summary>
        public void InvalidateParentSurface(RangeMode rangeMode, bool hasDataChanged)
        {
        }

        /// <summary>Appends the points pairwise, stopping at the shorter sequence.</summary>
        protected void AppendPoints(IEnumerable<TX> x, IEnumerable<TY> y)
        {
            lock (_lock)
            {
                using var xs = x.GetEnumerator();
                using var ys = y.GetEnumerator();
                while (xs.MoveNext() && ys.MoveNext())
                {
                    _xValues.Add(xs.Current);
                    _yValues.Add(ys.Current);
                }
                TrimToCapacity();
            }
        }

        /// <summary>Appends one point.</summary>
        protected void AppendPoint(TX x, TY y)
        {
            lock (_lock)
            {
                _xValues.Add(x);
                _yValues.Add(y);
                TrimToCapacity();
            }
        }

        bool IDataExtents.TryGetExtents(out double xMin, out double xMax, out double yMin, out double yMax)
        {
            lock (_lock)
            {
                xMin = xMax = yMin = yMax = 0;
                if (_xValues.Count == 0)
                {
                    return false;
                }
                xMin = Convert.ToDouble(Extreme(_xValues, -1));
                xMax = Convert.ToDouble(Extreme(_xValues, 1));
                yMin = Convert.ToDouble(Extreme(_yValues, -1));
                yMax = Convert.ToDouble(Extreme(_yValues, 1));
                return true;
            }
        }

        IComparable? IDataExtents.NearestX(double x)
        {
            lock (_lock)
            {
                IComparable? nearest = null;
                double best = double.MaxValue;
                foreach (var value in _xValues)
                {
                    double distance = Math.Abs(Convert.ToDouble(value) - x);
                    if (distance < best)
                    {
                        best = distance;
                        nearest = (IComparable)value;
                    }
                }
                return nearest;
            }
        }

        /// <summary>The smallest (sign -1) or largest (sign 1) value, or the type's default when empty.</summary>
        private IComparable Extreme<T>(List<T> values, int sign)
        {
            lock (_lock)
            {
                var comparer = Comparer<T>.Default;
                T best = values.Count > 0 ? values[0] : default;
                foreach (var value in values)
                {
                    if (comparer.Compare(value, best) * sign > 0)
                    {
                        best = value;
                    }
                }
                return (IComparable)best;
            }
        }

        /// <summary>Drops the oldest points beyond the FIFO capacity.</summary>
        private void TrimToCapacity()
        {
            if (_fifoCapacity is int capacity && _xValues.Count > capacity)
            {
                int excess = _xValues.Count - Math.Max(capacity, 0);
                _xValues.RemoveRange(0, excess);
                _yValues.RemoveRange(0, excess);
            }
        }
    }

    /// <summary>
    /// A series of X/Y points appended in pairs.
    /// </summary>
    public class XyDataSeries<TX, TY> : DataSeries<TX, TY>, IXyDataSeries<TX, TY>
    {
        /// <summary>Creates an empty series.</summary>
        public XyDataSeries()
        {
        }

        /// <summary>Creates an empty series with room for the given number of points.</summary>
        protected XyDataSeries(int capacity) : base(capacity)
        {
        }

        /// <inheritdoc/>
        public void Append(TX x, TY y) => AppendPoint(x, y);

        /// <summary>Appends one point; the metadata is taken in the callers' form and not kept.</summary>
        public void Append(TX x, TY y, IPointMetadata metadata) => AppendPoint(x, y);

        /// <inheritdoc/>
        public void Append(IEnumerable<TX> x, IEnumerable<TY> y) => AppendPoints(x, y);
    }

    /// <summary>
    /// A series of X/Y points where X and Y share one type.
    /// </summary>
    public class XyDataSeries<TAllPoints> : XyDataSeries<TAllPoints, TAllPoints>
    {
        /// <summary>Creates an empty series with room for the given number of points.</summary>
        public XyDataSeries(int capacity) : base(capacity)
        {
        }
    }

    /// <summary>
    /// A series whose X values start at a given value and grow by a fixed step per point appended,
    /// dropped points included.
    /// </summary>
    public class UniformXyDataSeries<TY> : DataSeries<double, TY>, IUniformXyDataSeries<TY>
    {
        private readonly double _xStart;
        private readonly double _xStep;
        private readonly object _appendLock = new object();
        private long _appended;

        /// <summary>Creates an empty series with room for the given number of points.</summary>
        public UniformXyDataSeries(double xStart, double xStep, int capacity) : base(capacity)
        {
            _xStart = xStart;
            _xStep = xStep;
        }

        /// <inheritdoc/>
        public void Append(TY y)
        {
            lock (_appendLock)
            {
                AppendPoint(_xStart + _appended * _xStep, y);
                _appended++;
            }
        }
    }
}
