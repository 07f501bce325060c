namespace CyreZa.Core;

/// <summary>
///     Base class for all data series that can be plotted with a logger model.
/// </summary>
public abstract class LoggingDataSeriesBase : ILoggingDataSeries
{
    /// <summary>
    ///     The initial capacity of the point lists.
    /// </summary>
    protected const int INITIAL_LOGGING_CAPACITY = 8192;

    /// <summary>
    ///     Used to hold the latest point before appending it.
    /// </summary>
    protected float pLatestX = float.NaN;

    /// <summary>
    ///     Used to hold the latest point before appending it.
    /// </summary>
    protected float pLatestY = float.NaN;

    /// <summary>
    ///     Used to synchronize threads when accessing point list members.
    /// </summary>
    protected readonly object pPointsLock = new();

    /// <summary>
    ///     Initializes a new instance of the <see cref="LoggingDataSeriesBase" /> class.
    /// </summary>
    protected LoggingDataSeriesBase()
    {
    }

    /// <inheritdoc />
    public LoggedDataTypes StoredDataType { get; set; } = LoggedDataTypes.BaseValues;

    /// <inheritdoc />
    public string TargetRuntimeAbbreviation { get; set; } = "";

    /// <inheritdoc />
    public int TargetRuntimeId { get; set; } = -1;

    /// <inheritdoc />
    public string SeriesName { get; set; } = "";

    /// <inheritdoc />
    public int EnumListID { get; set; } = -1;

    /// <inheritdoc />
    public Valvario.Common.RuntimeTypes DataType { get; set; } = Valvario.Common.RuntimeTypes.Int32;

    /// <inheritdoc />
    public int Decimals { get; set; } = -1;

    /// <inheritdoc />
    public abstract long TimePointsCount { get; }

    /// <inheritdoc />
    public abstract long PointsCount { get; }

    /// <inheritdoc />
    public abstract int ValidPointsCount { get; }

    /// <inheritdoc />
    public virtual float LatestXValue => pLatestX;

    /// <inheritdoc />
    public virtual float LatestYValue => pLatestY;

    /// <inheritdoc />
    public virtual bool SaveUnchangedValues => Factory.DataLogger.Config.SaveUnchangedValues;

    /// <inheritdoc />
    public abstract void Append(float time, float yValue, bool forceSaveUnchanged = false);

    /// <inheritdoc />
    public abstract void ClearData();

    /// <inheritdoc />
    public abstract void ClearAllTimePoints();

    /// <inheritdoc />
    public abstract float[] FindYLimits(float tMin = float.MinValue, float tMax = float.MaxValue);

    /// <inheritdoc />
    public abstract float[] GetAllTimePoints();

    /// <inheritdoc />
    public abstract float[] GetAllXPoints();

    /// <inheritdoc />
    public abstract float[] GetAllYPoints();

    /// <inheritdoc />
    public abstract float[] GetAllYPointsInRange(float xMin, float xMax);

    /// <inheritdoc />
    public abstract float GetTime(int index);

    /// <inheritdoc />
    public abstract float GetYValue(int index, bool replaceNaN = true);

    /// <inheritdoc />
    public abstract float GetYValueAtTime(float time, bool replaceNaN = true);

    /// <inheritdoc />
    public abstract bool Load(ILoggingDataSeries seriesData);

    /// <inheritdoc />
    public abstract bool CopyPointsFrom(ILoggingDataSeries dataSeries);

    /// <inheritdoc />
    public virtual void AppendRange(float[] times, float[] values, int count)
    {
        // Only the last entry forces an unchanged value to be saved, so a range that ends flat
        // still records its final point.
        for (var i = 0; i < count; i++)
        {
            Append(times[i], values[i], i == count - 1);
        }
    }
}
