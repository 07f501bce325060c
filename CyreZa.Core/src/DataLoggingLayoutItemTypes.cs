namespace CyreZa.Core;

/// <summary>
/// Data logging layout item types
/// </summary>
public enum DataLoggingLayoutItemTypes
{
    /// <summary>
    /// Tab item
    /// </summary>
    Tab,

    /// <summary>
    /// View item
    /// </summary>
    View,

    /// <summary>
    /// Chart item
    /// </summary>
    Chart,

    /// <summary>
    /// List control
    /// </summary>
    List,
}
