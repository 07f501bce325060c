using Valvario.Common;

namespace CyreZa.Core;

/// <summary>
/// A tab of gauges inside a layout.
/// </summary>
public interface IGaugeTab : IXmlReadWritable, IDisposable
{
    #region Attributes

    /// <summary>
    /// The layout this tab belongs to.
    /// </summary>
    GaugesLayout ParentLayout { get; set; }

    bool LayoutIsLocked { get; }

    string Header { get; set; }

    /// <summary>
    /// Unique ID of a device that is associated with this tab only.
    /// </summary>
    string Device { get; set; }

    /// <summary>
    /// Add and remove gauges through AddGauge and RemoveGauge so that the matching events are
    /// raised.
    /// </summary>
    List<IGauge> Gauges { get; }

    /// <summary>
    /// Position of the tab within its layout.
    /// </summary>
    int Index { get; set; }


    /// <summary>
    /// Content view of the tab.
    /// </summary>
    object TabPanel { get; }

    /// <summary>
    /// Contains navigation item references that trigger when this tab is active
    /// </summary>
    List<INavTreeItem> NavigationTriggers { get; }

    #endregion


    #region Methods

    /// <summary>
    /// Request the gauges canvas to update this tab's show/hide state.
    /// </summary>
    void ShowGauges();

    /// <summary>
    /// Fills NavigationTriggers by matching against the given navigation items.
    /// </summary>
    void LoadNavigationTriggersFromNavItemList(List<INavTreeItem> navItems);

    /// <summary>
    /// Fetches the trigger references again.
    /// </summary>
    void RefreshNavigationTriggers();

    /// <summary>
    /// The bool result reports whether the gauge was added.
    /// </summary>
    bool AddGauge(IGauge gauge);

    bool RemoveGauge(IGauge gauge);

    void RaiseGaugeAddedEvent(IGauge gauge);

    void RaiseGaugeRemovedEvent(IGauge gauge);

    /// <summary>
    /// Updates the live values of every gauge on the tab.
    /// </summary>
    void UpdateLiveGaugeData();

    /// <summary>
    /// Updates only the historical gauges.
    /// </summary>
    void UpdateLiveHistoricalGauges();

    #endregion
}
