namespace CyreZa.Core;

/// <summary>
/// A tab in a logging layout that holds a root view.
/// </summary>
public interface ILoggingTab : ILoggingLayoutItem
{
    /// <summary>
    /// Unique ID of a device that is associated with this tab only.
    /// </summary>
    string Device { get; set; }


    /// <summary>
    /// Visibility of the tab.
    /// </summary>
    bool IsVisible { get; set; }


    /// <summary>
    /// The root view of the tab.
    /// </summary>
    ILoggingView View { get; set; }
}
