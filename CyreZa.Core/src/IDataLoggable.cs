namespace CyreZa.Core;

/// <summary>
/// Provides loading of logged data and access to its data series.
/// </summary>
public interface IDataLoggable
{
    /// <summary>
    /// The bool result reports whether the log data was loaded.
    /// </summary>
    bool LoadLogData(LogFileData logData);

    /// <summary>
    /// Returns the series so they can be charted or exported.
    /// </summary>
    List<ILoggingDataSeries> GetLoggingDataSeriesCollection();
}
