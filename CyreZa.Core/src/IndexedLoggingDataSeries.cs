using Valvario.Common;

namespace CyreZa.Core;

/// <summary>
///     High-performance time series backed by parallel sorted lists with lock-protected reads.
///     Binary search on read; dual-list (time, value) storage for cache-friendly access patterns.
///     Internal locking is required because the logging thread (writer) and UI refresh thread
///     (reader) both access these collections concurrently.
/// </summary>
public class IndexedLoggingDataSeries : LoggingDataSeriesBase
{
    /// <summary>
    /// TimePoints is kept apart from _times; ClearData leaves it alone and only ClearAllTimePoints
    /// empties it.
    /// </summary>
    private readonly IncrementalList<float> _timePoints = new(INITIAL_LOGGING_CAPACITY);
    private readonly List<float> _times;

    private readonly List<float> _values;

    /// <summary>
    ///     Initializes a new instance of the <see cref="IndexedLoggingDataSeries" /> class with pre-allocated capacity.
    /// </summary>
    public IndexedLoggingDataSeries()
    {
        _times = new List<float>(INITIAL_LOGGING_CAPACITY);
        _values = new List<float>(INITIAL_LOGGING_CAPACITY);
    }

    /// <summary>
    ///     Gets the incremental list of time points.
    /// </summary>
    public IncrementalList<float> TimePoints => _timePoints;

    /// <inheritdoc />
    public override long TimePointsCount => _timePoints.Count;

    /// <inheritdoc />
    public override long PointsCount
    {
        get
        {
            lock (pPointsLock)
            {
                return _times.Count;
            }
        }
    }

    /// <inheritdoc />
    public override int ValidPointsCount
    {
        get
        {
            lock (pPointsLock)
            {
                // Append drops NaN values, so every stored point is valid and this equals
                // PointsCount.
                return _times.Count;
            }
        }
    }

    /// <inheritdoc />
    public override void Append(float time, float yValue, bool forceSaveUnchanged = false)
    {
        if (float.IsNaN(time) || float.IsNaN(yValue))
        {
            return;
        }

        // Skip duplicate Y values when not saving unchanged values
        if (yValue == pLatestY && !SaveUnchangedValues && !forceSaveUnchanged)
        {
            pLatestX = time;
            pLatestY = yValue;

            return;
        }

        lock (pPointsLock)
        {
            // If the last point wasn't appended but we need to hold it (FastLoggingDataSeries behavior)
            if (!SaveUnchangedValues && !float.IsNaN(pLatestX))
            {
                AppendPointNoLock(pLatestX, pLatestY);
            }

            if (AppendPointNoLock(time, yValue))
            {
                pLatestX = time;
                pLatestY = yValue;
            }
        }
    }

    /// <summary>
    ///     Appends multiple values at once. The caller owns the arrays and will not modify them.
    /// </summary>
    /// <param name="times">Array of time values, oldest to newest.</param>
    /// <param name="values">Array of Y values corresponding to each time entry.</param>
    /// <param name="count">Number of valid entries to process from the arrays.</param>
    public override void AppendRange(float[] times, float[] values, int count)
    {
        // Zero or negative counts do nothing; a count longer than either array throws.
        if (count < 1)
        {
            return;
        }

        lock (pPointsLock)
        {
            for (var i = 0; i < count; i++)
            {
                var time = times[i];
                var val = values[i];

                if (float.IsNaN(time) || float.IsNaN(val))
                {
                    continue;
                }

                // Points are added directly, so the duplicate-value skip in Append never applies
                // to bulk loads.
                AppendPointNoLock(time, val);
            }

            // Update the latest point from the last successfully appended entry
            if (_times.Count > 0)
            {
                pLatestX = _times[^1];
                pLatestY = _values[^1];
            }
        }
    }

    /// <summary>
    ///     Inserts a point in sorted order. If time is less than the last point, it is dropped to maintain monotonicity.
    /// </summary>
    private bool AppendPointNoLock(float time, float value)
    {
        // If it's out of order, drop it so that the list remains monotonically increasing
        if (_times.Count > 0 && time <= _times[^1])
        {
            return false;
        }

        _times.Add(time);
        _values.Add(value);
        _timePoints.Append(time);
        return true;
    }

    /// <inheritdoc />
    public override void ClearData()
    {
        lock (pPointsLock)
        {
            _times.Clear();
            _values.Clear();
            pLatestX = float.NaN;
            pLatestY = float.NaN;
        }
    }

    /// <inheritdoc />
    public override void ClearAllTimePoints()
    {
        lock (pPointsLock)
        {
            _timePoints.Clear();
        }
    }

    /// <inheritdoc />
    public override float[] FindYLimits(float tMin = float.MinValue, float tMax = float.MaxValue)
    {
        var yPoints = GetAllYPointsInRange(tMin, tMax);

        if (yPoints.Length < 1)
        {
            return new[] { 0, 100f };
        }

        var min = yPoints[0];
        var max = yPoints[0];

        for (var i = 1; i < yPoints.Length; i++)
        {
            if (yPoints[i] < min)
            {
                min = yPoints[i];
            }

            if (yPoints[i] > max)
            {
                max = yPoints[i];
            }
        }

        return new[] { min, max };
    }

    /// <inheritdoc />
    public override float[] GetAllTimePoints()
    {
        lock (pPointsLock)
        {
            return _timePoints.ToArray();
        }
    }

    /// <inheritdoc />
    public override float[] GetAllXPoints()
    {
        lock (pPointsLock)
        {
            return _times.ToArray();
        }
    }

    /// <inheritdoc />
    public override float[] GetAllYPoints()
    {
        lock (pPointsLock)
        {
            return _values.ToArray();
        }
    }

    /// <inheritdoc />
    public override float[] GetAllYPointsInRange(float xMin, float xMax)
    {
        lock (pPointsLock)
        {
            // If both bounds are the full float range, skip the binary search entirely and copy all.
            if (xMin == float.MinValue && xMax == float.MaxValue)
            {
                return _values.ToArray();
            }

            // The range is start inclusive and end exclusive. For times [1,2,3] and a range 2..3,
            // start=1 and end=3, which gives two values.
            var start = LowerBoundNoLock(xMin);
            var end = UpperBoundNoLock(xMax);

            if (end <= start)
            {
                return [];
            }

            var result = new float[end - start];
            _values.CopyTo(start, result, 0, end - start);

            return result;
        }
    }

    private int LowerBoundNoLock(float value)
    {
        var result = _times.BinarySearch(value);

        if (result < 0)
        {
            return ~result;
        }

        return result;
    }

    private int UpperBoundNoLock(float value)
    {
        var result = _times.BinarySearch(value);

        if (result < 0)
        {
            return ~result;
        }

        // An exact match returns one past the match, so the upper bound is included.
        return result + 1;
    }

    /// <inheritdoc />
    public override float GetTime(int index)
    {
        lock (pPointsLock)
        {
            if (index < 0 || index >= _times.Count)
            {
                return 0;
            }

            return _times[index];
        }
    }

    /// <inheritdoc />
    public override float GetYValue(int index, bool replaceNaN = true)
    {
        lock (pPointsLock)
        {
            if (_values.Count < 1)
            {
                return 0;
            }

            if (index < 0 || index >= _values.Count)
            {
                return LatestYValue;
            }

            var value = _values[index];

            if (replaceNaN)
            {
                while (float.IsNaN(value) && index > 0)
                {
                    index--;
                    value = _values[index];
                }
            }

            return value;
        }
    }

    /// <inheritdoc />
    public override float GetYValueAtTime(float time, bool replaceNaN = true)
    {
        lock (pPointsLock)
        {
            if (_times.Count < 1)
            {
                // Unlike the other variants, an empty series returns NaN here, not 0.
                return float.NaN;
            }
            var index = _times.BinarySearch(time);

            if (index >= 0)
            {
                return _values[index];
            }

            if (!replaceNaN)
            {
                return float.NaN;
            }
            // BinarySearch's negative result is the bitwise complement (~index) of the index of the first element
            // strictly greater than the search value.
            var nextIndex = (~index).LimitToRange(0, _times.Count);

            // The value at the time of the search value will be the value "just before" this time.
            if (nextIndex > 0)
            {
                // Stepping back one gives the value held just before the time. A time before the
                // first point still returns index 0, and a time after the last point returns the
                // last value.
                nextIndex--;
            }

            return _values[nextIndex];
        }
    }

    /// <inheritdoc />
    public override bool Load(ILoggingDataSeries seriesData)
    {
        // This only logs a warning; loading still goes ahead, and points not later than the
        // current last time are dropped.
        if (PointsCount > 0)
        {
            Factory.Logger.Log("Can't load data into a data series that isn't cleared.", LogLevel.Warning);
        }

        var xPoints = seriesData.GetAllXPoints();
        var yPoints = seriesData.GetAllYPoints();

        if (xPoints.Length != yPoints.Length)
        {
            Factory.Logger.Log("Can't load data from a series that doesn't have matching point counts.", LogLevel.Warning);

            return false;
        }

        AppendRange(xPoints, yPoints, xPoints.Length);

        return true;
    }

    /// <inheritdoc />
    public override bool CopyPointsFrom(ILoggingDataSeries dataSeries)
    {
        if (dataSeries.PointsCount < 1)
        {
            return false;
        }

        // ClearData leaves _timePoints alone; the fast path below clears it itself.
        ClearData();

        if (dataSeries is IndexedLoggingDataSeries indexedDataSeries)
        {
            // Both the target's and the source's locks are held while the lists are copied.
            lock (pPointsLock)
            lock (indexedDataSeries.pPointsLock)
            {
                _times.Clear();
                _times.AddRange(indexedDataSeries._times);

                _values.Clear();
                _values.AddRange(indexedDataSeries._values);
                
                pLatestX = indexedDataSeries.pLatestX;
                pLatestY = indexedDataSeries.pLatestY;
            }

            _timePoints.Clear();

            foreach (var tp in indexedDataSeries.GetAllTimePoints())
            {
                _timePoints.Append(tp);
            }
        }
        else
        {
            var xPoints = dataSeries.GetAllXPoints();
            var yPoints = dataSeries.GetAllYPoints();

            if (xPoints.Length != yPoints.Length)
            {
                return false;
            }

            AppendRange(xPoints, yPoints, xPoints.Length);
        }

        return true;
    }
}
