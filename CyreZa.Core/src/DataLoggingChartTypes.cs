namespace CyreZa.Core;

/// <summary>
/// Datalogging chart types
/// </summary>
public enum DataLoggingChartTypes
{
    /// <summary>
    /// Time Plot charts
    /// </summary>
    TimePlot,

    /// <summary>
    /// Scatter plots
    /// </summary>
    ScatterPlot,

    /// <summary>
    /// List of data
    /// </summary>
    List
}
