/*
 * Stores a series as a list of LoggingDataPoint objects, each holding a time and a value, plus a
 * separate list of increasing time points. Append accepts only times strictly after LatestXValue,
 * so stored times strictly increase. Under pPointsLock it updates the latest point, the
 * valid-point count and the time-point list. Lookups by time scan linearly for the first point at
 * or after the given time, and lookups by index clamp out-of-range indexes to the first or last
 * point. Load clears this series and replays another series' non-NaN points through Append.
 */
using Valvario.Common;

namespace CyreZa.Core;

/// <summary>
///     A class that represents a series of data values and times.
/// </summary>
public class LoggingDataSeries : LoggingDataSeriesBase
{
    /// <summary>
    /// Times are added only when greater than _latestTime or when the list is empty, so entries
    /// strictly increase.
    /// </summary>
    private readonly List<float> _timePoints = new();

    private readonly List<LoggingDataPoint> _dataPoints;

    /// <summary>
    /// Newest entry in _timePoints; ClearAllTimePoints resets it to 0.
    /// </summary>
    private float _latestTime;

    /// <summary>
    /// Counts stored points whose value is not NaN; ClearData resets it to zero.
    /// </summary>
    private int _validPointsCount;

    /// <summary>
    ///     Initializes a new instance of the <see cref="LoggingDataSeries" /> class.
    /// </summary>
    public LoggingDataSeries()
    {
        // Capacity is INITIAL_LOGGING_CAPACITY / 2 = 4096 points.
        _dataPoints = new List<LoggingDataPoint>(INITIAL_LOGGING_CAPACITY / 2);
    }

    /// <summary>
    ///     Gets the list of data points.
    /// </summary>
    public IReadOnlyCollection<LoggingDataPoint> DataPoints => _dataPoints.AsReadOnly();

    /// <summary>
    ///     Gets the list of time points.
    /// </summary>
    public IReadOnlyCollection<float> TimePoints => _timePoints.AsReadOnly();

    /// <inheritdoc />
    public override long TimePointsCount => _timePoints.Count;

    /// <inheritdoc />
    public override long PointsCount => DataPoints.Count;

    /// <inheritdoc />
    public override int ValidPointsCount => _validPointsCount;

    /// <inheritdoc />
    public override void ClearData()
    {
        if (_timePoints.Count > 0)
        {
            // ClearAllTimePoints takes pPointsLock separately, so time points and data points are
            // cleared under two lock acquisitions.
            ClearAllTimePoints();
        }

        lock (pPointsLock)
        {
            _dataPoints.Clear();

            // Resetting pLatestX to NaN lets the next Append through, since any comparison with
            // NaN is false.
            pLatestX = float.NaN;
            pLatestY = float.NaN;
            _validPointsCount = 0;
        }
    }

    /// <inheritdoc />
    public override void ClearAllTimePoints()
    {
        lock (pPointsLock)
        {
            _timePoints.Clear();
            _latestTime = 0;
        }
    }

    /// <summary>
    ///     Gets the data point at the given time.
    /// </summary>
    /// <param name="time">The time to find a data point at.</param>
    public LoggingDataPoint? GetDataPoint(float time)
    {
        lock (pPointsLock)
        {
            // Linear search for the first point with TimeX at or after the given time: times [10,
            // 20, 30] and time 15 return the point at 20; a time past the end gives null.
            return _dataPoints.Find(d => d.TimeX >= time);
        }
    }

    /// <inheritdoc />
    public override float GetYValueAtTime(float time, bool replaceNaN = true)
    {
        var point = GetDataPoint(time);

        // replaceNaN is not used here; a stored NaN value is returned as is.
        return point == null ? LatestYValue : point.ValueY;
    }

    /// <inheritdoc />
    public override void Append(float time, float yValue, bool forceSaveUnchanged = false)
    {
        // Appends with a time at or before the latest time are ignored. LatestXValue starts as
        // NaN, so this check never rejects the first append on a new series or after ClearData.
        if (time <= LatestXValue)
        {
            return;
        }

        lock (pPointsLock)
        {
            pLatestX = time;
            // The latest point is updated under the same lock as the list add, so readers see both
            // change together.
            pLatestY = yValue;

            _dataPoints.Add(new LoggingDataPoint(time, yValue));

            if (!float.IsNaN(yValue))
            {
                _validPointsCount++;
            }

            // The Count check admits the first time even when it is not above 0, for example -5 on
            // a cleared list.
            if (time > _latestTime || _timePoints.Count == 0)
            {
                _timePoints.Add(time);
                _latestTime = time;
            }
        }
    }

    /// <inheritdoc />
    public override float[] GetAllTimePoints()
    {
        float[] points;

        lock (pPointsLock)
        {
            points = _timePoints.ToArray();
        }

        return points;
    }

    /// <inheritdoc />
    public override float[] GetAllXPoints()
    {
        float[] points;

        lock (pPointsLock)
        {
            // Times are copied under the lock so the array matches one consistent state of the
            // list.
            var count = _dataPoints.Count;
            points = new float[count];

            for (var index = 0; index < count; index++)
            {
                points[index] = _dataPoints[index].TimeX;
            }
        }

        return points;
    }

    /// <inheritdoc />
    public override float[] GetAllYPoints()
    {
        float[] points;

        lock (pPointsLock)
        {
            var count = _dataPoints.Count;
            points = new float[count];

            for (var index = 0; index < count; index++)
            {
                points[index] = _dataPoints[index].ValueY;
            }
        }

        return points;
    }

    /// <inheritdoc />
    public override float GetTime(int index)
    {
        // PointsCount is read before the lock, so emptiness is checked again inside it.
        if (PointsCount < 1)
        {
            return 0f;
        }

        float point;

        lock (pPointsLock)
        {
            if (_dataPoints.Count < 1)
            {
                return 0f;
            }

            // Clamped to the ends: with 4 points, index 7 reads point 3 and index -1 reads point
            // 0.
            point = _dataPoints[index.LimitToRange(0, (int)PointsCount - 1)].TimeX;
        }

        return point;
    }

    /// <inheritdoc />
    public override float GetYValue(int index, bool replaceNaN = true)
    {
        if (PointsCount < 1)
        {
            return 0f;
        }

        float point;

        lock (pPointsLock)
        {
            if (_dataPoints.Count < 1)
            {
                return 0f;
            }

            // Uses the same clamping as GetTime; replaceNaN is not used, so a stored NaN value is
            // returned as is.
            point = _dataPoints[index.LimitToRange(0, (int)PointsCount - 1)].ValueY;
        }

        return point;
    }

    /// <inheritdoc />
    public override float[] GetAllYPointsInRange(float xMin, float xMax)
    {
        var points = new List<float>();

        // The count is read before the lock is taken, so the loop also stops at the list's current
        // end.
        var pointsCount = (int)PointsCount;

        lock (pPointsLock)
        {
            for (var index = 0; index < pointsCount && index < _dataPoints.Count; index++)
            {
                // Bounds are inclusive at both ends.
                if (_dataPoints[index].TimeX >= xMin && _dataPoints[index].TimeX <= xMax)
                {
                    points.Add(_dataPoints[index].ValueY);
                }
            }

            return points.ToArray();
        }
    }

    /// <inheritdoc />
    public override bool Load(ILoggingDataSeries seriesData)
    {
        // Existing data is always discarded first, so loading replaces this series rather than
        // adding to it.
        ClearData();

        var xPoints = seriesData.GetAllXPoints();
        var yPoints = seriesData.GetAllYPoints();

        // Extra entries in the longer array are ignored.
        var count = Math.Min(xPoints.Length, yPoints.Length);

        for (var index = 0; index < count; index++)
        {
            if (!float.IsNaN(yPoints[index]))
            {
                // Append also drops any point whose time is not after the previous accepted one.
                Append(xPoints[index], yPoints[index], false);
            }
        }

        // Returns true even when no points were accepted.
        return true;
    }

    /// <inheritdoc />
    public override float[] FindYLimits(float tMin = float.MinValue, float tMax = float.MaxValue)
    {
        // Starts at the opposite extremes so the first value replaces both; NaN values fail both
        // comparisons and never change them.
        var limits = new[] { float.MaxValue, float.MinValue };
        var yPoints = GetAllYPointsInRange(tMin, tMax);

        if (yPoints.Length < 1)
        {
            // With no points in range the limits default to 0 to 100.
            return new[] { 0, 100f };
        }

        foreach (var point in yPoints)
        {
            if (point < limits[0])
            {
                limits[0] = point;
            }

            if (point > limits[1])
            {
                limits[1] = point;
            }
        }

        return limits;
    }

    /// <inheritdoc />
    public override bool CopyPointsFrom(ILoggingDataSeries dataSeries)
    {
        // Returns false and leaves this series unchanged.
        return false;
    }
}
