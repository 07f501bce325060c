/*
 * Stores a time series as two parallel float lists, times in TimeX and values in ValueY. Each
 * Append either adds a new time slot or, when the new time is within 0.0005 of the last stored
 * time, overwrites the value in the last slot. ValueY is padded with NaN up to TimeX's length, so
 * after Append both lists have the same length. Readers take pPointsLock and copy only up to the
 * shorter list's count. GetYValue can step back over NaN entries to an earlier real value.
 */
using Valvario.Common;

namespace CyreZa.Core;

/// <summary>
///     A faster implementation of a logging data series.
/// </summary>
public class FastLoggingDataSeries : LoggingDataSeriesBase
{
    /// <summary>
    /// Time axis with one entry per slot; entries are added by Append and Load and removed by
    /// ClearAllTimePoints.
    /// </summary>
    private readonly List<float> _timeX = new();

    /// <summary>
    /// Counts appends whose value is not NaN, including appends that overwrite the last slot;
    /// ClearData resets it to zero.
    /// </summary>
    private int _validPointsCount;

    /// <summary>
    ///     Initializes a new instance of the <see cref="FastLoggingDataSeries" /> class.
    /// </summary>
    public FastLoggingDataSeries()
    {
        // Capacity is INITIAL_LOGGING_CAPACITY / 2, so 8192 / 2 = 4096, while TimeX starts with
        // the default capacity.
        ValueY = new List<float>(INITIAL_LOGGING_CAPACITY / 2);

        ClearData();
    }

    /// <summary>
    ///     Gets the list of X point values.
    /// </summary>
    public List<float> TimeX => _timeX;

    /// <summary>
    ///     Gets the list of Y point values.
    /// </summary>
    public List<float> ValueY { get; private set; }

    /// <inheritdoc />
    public override long TimePointsCount => _timeX.Count;

    /// <inheritdoc />
    public override long PointsCount => _timeX.Count;

    /// <inheritdoc />
    public override int ValidPointsCount => _validPointsCount;

    /// <inheritdoc />
    public override void ClearData()
    {
        if (TimeX.Count > 0)
        {
            // ClearAllTimePoints takes pPointsLock on its own, so times and values are cleared
            // under two separate lock acquisitions.
            ClearAllTimePoints();
        }

        lock (pPointsLock)
        {
            ValueY.Clear();
            // Only the latest Y is reset; pLatestX keeps the last appended time.
            pLatestY = float.NaN;
            _validPointsCount = 0;
        }
    }

    /// <inheritdoc />
    public override void ClearAllTimePoints()
    {
        lock (pPointsLock)
        {
            TimeX.Clear();
        }
    }

    /// <inheritdoc />
    public override float GetTime(int index)
    {
        lock (pPointsLock)
        {
            // The index is clamped to the ends: with 5 points, index 9 reads TimeX[4] and index -2
            // reads TimeX[0]; an empty series gives 0.
            return PointsCount < 1 ? 0 : TimeX[index.LimitToRange(0, TimeX.Count - 1)];
        }
    }

    /// <inheritdoc />
    public override float GetYValue(int index, bool replaceNaN = true)
    {
        lock (pPointsLock)
        {
            if (ValueY.Count < 1)
            {
                return 0;
            }

            // Out-of-range indexes are not clamped here; they return the latest appended Y
            // instead.
            if (index < 0 || index >= ValueY.Count)
            {
                return LatestYValue;
            }

            var value = ValueY[index];

            if (replaceNaN)
            {
                // Walks back to the nearest earlier non-NaN value: values [3, NaN, NaN] at index 2
                // give 3; if index 0 is also NaN, NaN is returned.
                while (float.IsNaN(value) && index > 0)
                {
                    index--;
                    value = ValueY[index];
                }
            }

            return value;
        }
    }

    /// <inheritdoc />
    public override float GetYValueAtTime(float time, bool replaceNaN = true)
    {
        // Linear scan for the first time at or after the requested one: times [0, 1, 2] and time
        // 1.5 give index 2; a time past the end gives -1.
        var index = TimeX.FindIndex(t => t >= time);

        if (index < 0 || index >= ValueY.Count)
        {
            return LatestYValue;
        }

        return GetYValue(index, replaceNaN);
    }

    /// <inheritdoc />
    public override void Append(float time, float yValue, bool forceSaveUnchanged = false)
    {
        lock (pPointsLock)
        {
            // Is -1 on an empty list, but the Count check below short-circuits before it is used.
            var timeXIndex = TimeX.Count - 1;

            // A new slot opens only when the time is more than 0.0005 past the last one: after
            // 1.0, time 1.0003 overwrites slot 0 while 1.001 adds slot 1.
            if (TimeX.Count < 1 || time > TimeX[timeXIndex] + .0005f)
            {
                TimeX.Add(time);
                pLatestX = time;
            }

            // Fills new slots with NaN so the value write below always lands on the last time
            // slot.
            while (ValueY.Count < TimeX.Count)
            {
                ValueY.Add(float.NaN);
            }

            var valueYIndex = ValueY.Count - 1;

            if (ValueY.Count > 0)
            {
                ValueY[valueYIndex] = yValue;
            }

            pLatestY = yValue;

            if (!float.IsNaN(yValue))
            {
                _validPointsCount++;
            }
        }
    }

    /// <inheritdoc />
    public override float[] GetAllTimePoints()
    {
        return GetAllXPoints();
    }

    /// <inheritdoc />
    public override float[] GetAllXPoints()
    {
        float[] points;

        lock (pPointsLock)
        {
            // Both lists are cut to the shorter length so X and Y arrays pair up index for index.
            var count = Math.Min(TimeX.Count, ValueY.Count);
            points = new float[count];

            for (var index = 0; index < count; index++)
            {
                points[index] = TimeX[index];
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
            var count = Math.Min(TimeX.Count, ValueY.Count);
            points = new float[count];

            for (var index = 0; index < count; index++)
            {
                points[index] = ValueY[index];
            }
        }

        return points;
    }

    /// <inheritdoc />
    public override float[] GetAllYPointsInRange(float xMin, float xMax)
    {
        var points = new List<float>();

        lock (pPointsLock)
        {
            var count = Math.Min(TimeX.Count, ValueY.Count);

            for (var index = 0; index < count; index++)
            {
                // Bounds are inclusive at both ends and the scan is linear over all slots.
                if (TimeX[index] >= xMin && TimeX[index] <= xMax)
                {
                    points.Add(ValueY[index]);
                }
            }

            return points.ToArray();
        }
    }

    /// <inheritdoc />
    public override bool Load(ILoggingDataSeries seriesData)
    {
        var xPoints = seriesData.GetAllXPoints();
        var yPoints = seriesData.GetAllYPoints();

        // xPoints and yPoints should never have different counts, so minCount will always be whatever the count of either array is.
        var minCount = Math.Min(xPoints.Length, yPoints.Length);

        // The length check runs before any state is touched, so a mismatch leaves this series
        // unchanged.
        if (xPoints.Length != yPoints.Length)
        {
            Factory.Logger.Log("Can't load data from a series that doesn't have matching point counts.", LogLevel.Warning);

            return false;
        }

        // If this data series is empty, copy the time values over.
        if (ValueY.Count == 0 && TimeX.Count == 0)
        {
            lock (pPointsLock)
            {
                for (var i = 0; i < minCount; i++)
                {
                    TimeX.Add(xPoints[i]);
                }
            }
        }

        // Loading is rejected when values already exist or when the existing time count differs
        // from the source's point count.
        if (ValueY.Count > 0 || TimePointsCount != seriesData.PointsCount)
        {
            Factory.Logger.Log("Can't load data into a series that isn't cleared", LogLevel.Warning);

            return false;
        }

        if (ValueY.Count == 0 && TimePointsCount == seriesData.PointsCount)
        {
            for (var i = 0; i < minCount; i++)
            {
                lock (pPointsLock)
                {
                    // Each value is added under its own lock acquisition, so readers can see a
                    // partly loaded series.
                    ValueY.Add(yPoints[i]);
                }
            }
        }

        return true;
    }

    /// <inheritdoc />
    public override float[] FindYLimits(float tMin = float.MinValue, float tMax = float.MaxValue)
    {
        // Seeded with the opposite extremes so the first real value replaces both; NaN values fail
        // both comparisons and never change them.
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
