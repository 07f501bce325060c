using System.Windows;
using Valvario.Common;


namespace CyreZa.Core;

/// <summary>
/// A gauge placed on a tab, with its position, size, ranges and the runtimes it shows.
/// </summary>
public interface IGauge : IXmlReadWritable, IDisposable
{
    #region Attributes

    /// <summary>
    /// Lock state of the whole layout, as opposed to IsLocked, which is this gauge's own lock.
    /// </summary>
    bool LayoutIsLocked { get; }

    /// <summary>
    /// The kind of gauge to draw.
    /// </summary>
    GaugeTypes GaugeType { get; }


    /// <summary>
    /// Title text; TitleIsVisible controls whether it is shown.
    /// </summary>
    string Title { get; set; }

    bool TitleIsVisible { get; }


    /// <summary>
    /// the top right position of the button.  It is 0,0 based, and is derived from the main chart's 0,0)
    /// </summary>
    double Top { get; set; }

    /// <summary>
    /// the top right position of the button.  It is 0,0 based, and is derived from the main chart's 0,0)
    /// </summary>
    double Left { get; set; }

    /// <summary>
    /// button height
    /// </summary>
    double Height { get; set; }

    /// <summary>
    /// button width
    /// </summary>
    double Width { get; set; }

    /// <summary>
    /// Locks this gauge on its own, apart from the layout lock.
    /// </summary>
    bool IsLocked { get; set; }

    /// <summary>
    /// The gauge UI user control view for WPF etc.
    /// </summary>
    object GaugeContent { get; }

    /// <summary>
    /// References to the runtimes this gauge shows.
    /// </summary>
    List<RuntimeReference> Runtimes { get; }

    /// <summary>
    /// Sets how DisplayMin and DisplayMax are decided.
    /// </summary>
    AxisRangeModes RangeMode { get; set; }

    double DisplayMin { get; set; }

    double DisplayMax { get; set; }

    /// <summary>
    /// warning or error control band
    /// </summary>
    double WarningMin { get; set; }

    /// <summary>
    /// warning or error control band
    /// </summary>
    double WarningMax { get; set; }

    /// <summary>
    /// amount of history to display for historical running
    /// </summary>
    double TimeRange { get; set; }

    /// <summary>
    /// Historical gauges use TimeRange to show a span of past values.
    /// </summary>
    public bool IsHistoricalGauge { get; }

    #endregion


    #region Methods

    /// <summary>
    /// Copies the runtime references in from another list.
    /// </summary>
    void CopyRuntimesFromList(List<RuntimeReference> sourceList);

    /// <summary>
    /// Raise the gauge properties changed event.
    /// </summary>
    void RaiseGaugePropertiesChangedEvent();

    /// <summary>
    /// Pulls the latest values into the gauge display.
    /// </summary>
    void UpdateLiveData();

    #endregion
}


/// <summary>
/// Gauge content interface for required UI control methods.
/// </summary>
public interface IGaugeContent
{
    /// <summary>
    /// Redraws the control with the latest values.
    /// </summary>
    void UpdateLiveData();

    /// <summary>
    /// Forces a refresh of the gauge content’s drawn/displayed graphics.
    /// </summary>
    void ForceRefreshContent();
}
