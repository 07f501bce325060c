namespace CyreZa.Core;

/// <summary>
/// Which chart to split
/// </summary>
public enum DataLoggingChartSplitLocations
{
    /// <summary>
    /// Split location not set
    /// </summary>
    None,

    /// <summary>
    /// Primary chart
    /// </summary>
    Primary,

    /// <summary>
    /// Secondary chart
    /// </summary>
    Secondary,

    /// <summary>
    /// Both charts
    /// </summary>
    Both
}
