using System.Runtime.InteropServices;


namespace CyreZa.Core;

/// <summary>
/// Provides array-based logged runtime data used for plotting and data logging.
/// </summary>
public interface ILoggingDataSeries
{
    #region Attributes

    /// <summary>
    /// Reading type stored in this series.
    /// </summary>
    LoggedDataTypes StoredDataType { get; set; }

    /// <summary>
    /// Target runtime abbreviation for the streaming data.
    /// </summary>
    string TargetRuntimeAbbreviation { get; set; }

    /// <summary>
    /// Target runtime ID for the streaming data.
    /// </summary>
    int TargetRuntimeId { get; set; }


    /// <summary>
    /// Label for the data series.
    /// </summary>
    string SeriesName { get; set; }

    /// <summary>
    /// Enumeration list ID to look up label/value of non-numeric data.
    /// </summary>
    int EnumListID { get; set; }

    /// <summary>
    /// Runtime data type associated with the source, e.g., such as real or unsigned
    /// integer.
    /// </summary>
    Valvario.Common.RuntimeTypes DataType { get; set; }

    /// <summary>
    /// Number of decimal places recommended to display values.
    /// </summary>
    int Decimals { get; set; }

    /// <summary>
    /// Latest logged X value in seconds.
    /// </summary>
    float LatestXValue { get; }

    /// <summary>
    /// Latest logged Y value from source.
    /// </summary>
    float LatestYValue { get; }

    #endregion


    #region Methods


    /// <summary>
    /// Adds a new data point and executes any KeepLastNPoints logic
    /// </summary>
    /// <param name="time">Time in seconds of the given Y value.</param>
    /// <param name="yValue">The Y data value.</param>
    void Append(float time, float yValue, bool forceSaveUnchanged = false);

    /// <summary>
    /// Appends the first count entries of each array, so both arrays need at least count items.
    /// </summary>
    void AppendRange(float[] times, float[] values, int count);

    #region Clearing Data Arrays

    /// <summary>
    /// Empties all data arrays.
    /// </summary>
    void ClearData();

    /// <summary>
    /// Empties the cached Time array of all logged data time points.
    /// </summary>
    void ClearAllTimePoints();

    #endregion


    #region Getting Arrays

    /// <summary>
    /// Returns the cached Time array of all logged data time points.
    /// </summary>
    /// <returns>Returns a deep copied float array of time points.</returns>
    float[] GetAllXPoints();

    /// <summary>
    /// Gets the cached Y array of all logged data values.
    /// </summary>
    /// <returns>Returns a deep copied float array of values.</returns>
    float[] GetAllYPoints();


    /// <summary>
    /// Returns the time in seconds since start of logging for all points.
    /// </summary>
    /// <returns>Returns a deep copied float array of time points.</returns>
    float[] GetAllTimePoints();

    /// <summary>
    /// Returns Y or value points from an X/time range.
    /// This method may not be thread safe.
    /// </summary>
    /// <param name="xMin">X/time minimum.</param>
    /// <param name="xMax">X/time maximum.</param>
    /// <returns>Returns a deep copied float array of time points.</returns>
    float[] GetAllYPointsInRange(float xMin, float xMax);

    #endregion


    #region Specific Values

    /// <summary>
    /// Returns the time of the point at the given index.
    /// </summary>
    float GetTime(int index);

    /// <summary>
    /// When replaceNaN is true, points with no value come back with a replacement value in place of
    /// NaN.
    /// </summary>
    float GetYValue(int index, bool replaceNaN = true);


    /// <summary>
    /// Gets a y-axis value at a given time.
    /// </summary>
    /// <param name="time">Time of the data series to seek.</param>
    float GetYValueAtTime(float time, bool replaceNaN = true);

    #endregion

    #endregion


    #region Properties

    /// <summary>
    /// Time points and value points are counted separately.
    /// </summary>
    long TimePointsCount { get; }

    long PointsCount { get; }

    /// <summary>
    /// Only points that hold valid values are counted.
    /// </summary>
    int ValidPointsCount { get; }

    #endregion

    #region Methods

    /// <summary>
    /// Loads the contents of another series.
    /// </summary>
    bool Load(ILoggingDataSeries seriesData);


    /// <summary>
    /// Recalculates/refreshes all attributes, performing linear interpolation on Y axis at the appropriate X times.
    /// Called right when first X or Y arrays are set from outside of this class.
    /// <br/>ONLY INTENDED FOR SERIES THAT HAVE MANY X and Y POINTS.
    /// </summary>
    float[] FindYLimits(float tMin = float.MinValue, float tMax = float.MaxValue);

    /// <summary>
    /// Copies only the points from another series.
    /// </summary>
    bool CopyPointsFrom(ILoggingDataSeries dataSeries);

    #endregion

}


/// <summary>
/// This GUID is the COM identity of the interface, so it must not change.
/// </summary>
[Guid("C8D69FF2-5E51-4E37-9B31-C37AB75D8A7F")]
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IStreamedDataSeriesAutoEvent
{
    /// <summary>
    /// Handlers are added and removed through methods, keeping the interface usable from COM.
    /// </summary>
    void SubscribeNewRowEventHandler(EventHandler newRowHandlerFunc);

    void UnSubscribeNewRowEventHandler(EventHandler newRowHandlerFunc);
}



/// <summary>
/// This GUID is the COM identity of the interface, so it must not change.
/// </summary>
[Guid("D99369B0-EE3D-4565-8E61-A086FA439B48")]
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface ISignalAutoEvents
{
    /// <summary>
    /// Subscribe and unsubscribe methods for the signal added and signal removed handlers.
    /// </summary>
    void SubscribeSignalAddedEventHandler(EventHandler newRowHandlerFunc);

    void UnSubscribeSignalAddedEventHandler(EventHandler newRowHandlerFunc);

    void SubscribeSignalRemovedEventHandler(EventHandler newRowHandlerFunc);

    void UnSubscribeSignalRemovedEventHandler(EventHandler newRowHandlerFunc);
}
