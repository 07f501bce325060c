using System.Collections.Concurrent;
using Valvario.Common;

namespace CyreZa.Core;

/// <summary>
///     A class for holding values to create a scatter point plot in a logger.
/// </summary>
public class ScatterDataSeries
{
    /// <summary>
    /// The keys are X values, so points are grouped by X and sorted by X, not by time.
    /// </summary>
    private readonly SortedDictionary<float, ScatterPointsCollection> _scatterPoints;

    /// <summary>
    ///     Initializes a new instance of the <see cref="ScatterDataSeries" /> class.
    /// </summary>
    public ScatterDataSeries()
    {
        _scatterPoints = new SortedDictionary<float, ScatterPointsCollection>();
    }

    /// <summary>
    ///     Gets or sets the name of the data series.
    /// </summary>
    public string? SeriesName { get; set; }

    /// <summary>
    ///     Gets the number of points (x values) in this series.
    /// </summary>
    public int PointsCounts => ScatterPoints.Count;

    /// <summary>
    ///     Gets the collection of sorted scatter points.
    /// </summary>
    public SortedDictionary<float, ScatterPointsCollection> ScatterPoints => _scatterPoints;

    /// <summary>
    /// This lock guards only the dictionary; the exposed ScatterPoints property can be read without
    /// it.
    /// </summary>
    private readonly object pointsLock = new();

    /// <summary>
    ///     Clears all of the scatter data points to make room for a new set of data.
    /// </summary>
    public void ClearPoints()
    {
        lock (pointsLock)
        {
            _scatterPoints.Clear();
        }
    }

    /// <summary>
    ///     Inserts a point containing x and y values into the scatter points collection.
    /// </summary>
    /// <param name="time">The time to associate with the point to insert.</param>
    /// <param name="x">The x value to insert into the scatter points series.</param>
    /// <param name="y">The y value to insert into the scatter points series.</param>
    /// <param name="z">Optional Z value for the option of using a color map. Defaults to zero.</param>
    public void InsertPoint(float time, float x, float y, float z = 0f)
    {
        // A NaN in any part drops the whole point, because a NaN key would break dictionary
        // ordering.
        if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsNaN(time))
        {
            return;
        }

        lock (pointsLock)
        {
            var dataPoint = new ScatterPoint
            {
                XValue = x,
                YValue = y,
                ZValue = z,
                Time = time
            };

            // If the collection of scatter points already contains the x point to insert, append to its collection of y values.
            if (_scatterPoints.TryGetValue(x, out var existingCollection))
            {
                // Points with equal X pile up in one collection; each new ScatterPoint is a new
                // reference, so Contains never finds a duplicate.
                existingCollection.AddYValue(dataPoint);
            }
            else
            {
                var yCollection = new ScatterPointsCollection(x);

                yCollection.AddYValue(dataPoint);
                // The key was just found to be absent under the same lock, so TryAdd always
                // succeeds here.
                _scatterPoints.TryAdd(x, yCollection);
            }
        }
    }
}

/// <summary>
///     A class to contain XYZ data for scatter point logging.
/// </summary>
public class ScatterPoint
{
    /// <summary>
    ///     Gets or sets the Y point.
    /// </summary>
    public float YValue { get; set; }

    /// <summary>
    ///     Gets or sets the X point.
    /// </summary>
    public float XValue { get; set; }

    /// <summary>
    ///     Gets or sets the Z point.
    /// </summary>
    public float ZValue { get; set; }

    /// <summary>
    ///     Gets or sets the time that the value was found.
    /// </summary>
    public float Time { get; set; }
}

/// <summary>
///     A class for storing x values and a collection of scatter points associated with the x value.
/// </summary>
public class ScatterPointsCollection
{
    /// <summary>
    /// YPoints exposes this list directly, so callers can change it without taking _yLock.
    /// </summary>
    private readonly List<ScatterPoint> _yPoints;

    private readonly object _yLock = new();

    /// <summary>
    ///     Initializes a new instance of the <see cref="ScatterPointsCollection" /> class.
    /// </summary>
    public ScatterPointsCollection()
    {
        _yPoints = new List<ScatterPoint>();
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="ScatterPointsCollection" /> class.
    /// </summary>
    /// <param name="xValue">The x value to associate with this point.</param>
    public ScatterPointsCollection(float xValue)
    {
        _yPoints = new List<ScatterPoint>();

        XValue = xValue;
    }

    /// <summary>
    ///     Gets the enumerable collection of the raw Y values inside the scatter points collection.
    /// </summary>
    public List<ScatterPoint> YPoints => _yPoints;

    /// <summary>
    ///     Gets or sets the x point.
    /// </summary>
    public float XValue { get; set; }

    /// <summary>
    ///     Gets the number of Y collection points in the scatter points collection.
    /// </summary>
    public int YValuesCount => _yPoints.Count;

    /// <summary>
    ///     Adds a Y value to the scatter points collection. This function will only insert the point if it doesn't
    ///     already exist.
    /// </summary>
    /// <param name="point">The Y value to add to the dictionary.</param>
    public void AddYValue(ScatterPoint point)
    {
        if (point == null)
        {
            return;
        }

        lock (_yLock)
        {
            // Contains compares references, so two points with equal values are both kept.
            if (!_yPoints.Contains(point))
            {
                _yPoints.Add(point);
            }
        }
    }

    /// <summary>
    ///     Removes the given Y value from the collection.
    /// </summary>
    /// <param name="point">The Y values to remove from the scatter points collection.</param>
    public void RemoveYValue(ScatterPoint point)
    {
        if (point == null)
        {
            return;
        }

        lock (_yLock)
        {
            if (_yPoints.Contains(point))
            {
                _yPoints.Remove(point);
            }
        }
    }

    /// <summary>
    ///     Clears all of the Y values in the scatter points collection.
    /// </summary>
    public void ClearYValues()
    {
        lock (_yLock)
        {
            _yPoints.Clear();
        }
    }
}
