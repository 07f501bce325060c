using System;
using System.Collections.Generic;
using Valvario.Common;
using Syncfusion.Windows.Tools.Controls;
using CyreZa.Core;
using System.Windows;

namespace CyreZa;

/// <summary>
/// Class to make it simple to add new dockable windows or just store a sizes/locations
/// </summary>
public class ViewLayout
{
    /// <summary>
    /// Keyed by the name passed to GetDockLayout, so each window name gets one DockLayout and one
    /// pair of storage keys for the life of the process.
    /// </summary>
    private readonly Dictionary<string, IDockLayout> _dockLayouts = new();
    private readonly Dictionary<string, IViewSize> _viewSizes = new();

    private ViewLayout()
    {

    }
    /// <summary>
    /// For singleton instance
    /// </summary>
    private static readonly ViewLayout _instance = new();

    /// <summary>
    /// For the singleton instance
    /// </summary>
    public static ViewLayout GetViewLayout()
    {
        return _instance;
    }

    /// <summary>
    /// Use GetDockLayout() instead of this so the stored values are applied.
    /// </summary>
    public static IDockLayout 
        DockRuntimes = new DockLayout(StoragePaths.Views, "ViewRuntimesWidth", "ViewRuntimesState", 260, DockStates.Dock);
    
    public static IDockLayout
        DockLogManager = new DockLayout(StoragePaths.Views, "ViewLogManagerWidth", "ViewLogManagerState", 260, DockStates.Dock);

    public static IDockLayout 
        DockTuningNav = new DockLayout(StoragePaths.Views, "ViewTuningNavWidth", "ViewTuningNavState", 230, DockStates.Dock);

    public static IDockLayout
        DockCanStudioNav = new DockLayout(StoragePaths.Views, "ViewCANStudioNavWidth", "ViewCANStudioNavState", 230, DockStates.Dock);

    public static IDockLayout 
        DockEventLog = new DockLayout(StoragePaths.Views, "ViewEventLogHeight", "ViewEventLogState", 160, DockStates.Dock);

    public static IDockLayout 
        DockGaugesPanel = new DockLayout(StoragePaths.Views, "ViewGaugesPanelHeight", "ViewGaugesPanelState", 400, DockStates.Dock);

    public static IViewSize
        TuningTableContent = new ViewSize(StoragePaths.Views, "ViewTuningTableWidth", "ViewTuningTableHeight", 700);

    public static IViewSize
        TuningTableSurface = new ViewSize(StoragePaths.Views, "ViewTableSurfaceWidth", "ViewTableSurfaceHeight", 600);

    public static IViewSize
        TuningTableHelp = new ViewSize(StoragePaths.Views, "ViewTableHelpWidth", "ViewTableHelpHeight", 400);

    public static IViewSize
        TuningSettingsContent = new ViewSize(StoragePaths.Views, "ViewTuningSettingsWidth", "ViewTuningSettingsHeight", 700);

    public static IViewSize
        TuningCANStreamContent = new ViewSize(StoragePaths.Views, "ViewTuningCANStreamWidth", "ViewTuningCANStreamHeight", 700);

    public static IViewSize
        TuningIoConfigContent = new ViewSize(StoragePaths.Views, "ViewTuningIoConfigWidth", "ViewTuningIoConfigHeight", 700);

    public static IViewSize
        RuntimeListValueCol = new ViewSize(StoragePaths.Views, "ViewRuntimesListValueColWidth", "ViewRuntimesListValueColHeight");

    /// <summary>
    /// This shares its height key with RuntimeListValueCol, so writing the height of one changes
    /// what the other reads.
    /// </summary>
    public static IViewSize
        RuntimeListUnitCol = new ViewSize(StoragePaths.Views, "ViewRuntimesListUnitColWidth", "ViewRuntimesListValueColHeight");

    public static IViewSize
        TuningVariableNameCol = new ViewSize(StoragePaths.Views, "ViewTuningVaribaleNameColWidth", "ViewTuningVaribaleNameColHeight", 300);

    public static IViewSize
        ScriptManagerContent = new ViewSize(StoragePaths.Views, "ViewScriptManagerWidth", "ViewScriptManagerHeight", 700);
    
    public static IViewSize
        GpLogicViewContent = new ViewSize(StoragePaths.Views, "ViewGpLogicWidth", "ViewGpLogicHeight", 700);
    

    /// <summary>
    /// Get the dock layout for selected window. These contain size and default values.
    /// This will check for stored values and create a DockLayout to store size and state if not exist.
    /// Use stored values if none supplied.
    /// </summary>
    /// <param name="defSize">NaN means use stored value if it exists</param>
    /// <param name="defState">Unknown means use stored value if it exists</param>
    public IDockLayout GetDockLayout(string name, double defSize = 200, DockStates defState = DockStates.Dock)
    {
        // found stored layout already
        if (_dockLayouts.TryGetValue(name, out IDockLayout dl))
        {
            return dl;
        }
        // not found in existing stored layouts, create a new one
        var stored = new DockLayout(StoragePaths.Views, $"{name}Size", $"{name}State", defSize, defState);
        _dockLayouts.TryAdd(name, stored);
        return stored;
    }

    /// <summary>
    /// Check the stored layout for a dock state.
    /// </summary>
    public DockState GetDockState(string name, DockStates defState = DockStates.Dock)
    {
        // NaN is passed as the size default, so if this call creates the layout, "NaN" becomes the
        // stored size default.
        var layout = GetDockLayout(name, double.NaN, defState);
        // Resetting to the default only happens when Unknown is what is stored or cached; a
        // recognised stored state is returned as is.
        if (layout.State == DockStates.NoSet)
        {
            layout.State = defState;
        }
        return (DockState)layout.State;
    }

    /// <summary>
    /// Get the size of a docked window, otherwise return default value for this. 
    /// Replace and save if not found.
    /// </summary>
    public double GetDockedSize(string name, double defSize = 200)
    {
        // Passing Unknown as the state default means the first call here decides the stored state
        // default for this name.
        var layout = GetDockLayout(name, defSize, DockStates.NoSet);
        // Reads are clamped to 40..5000, so NaN can only come from the cached field when no store
        // exists.
        if (double.IsNaN(layout.DockedSize)) 
        { 
            layout.DockedSize = defSize;
        }
        return layout.DockedSize;
    }

    /// <summary>
    /// Set or update the stored dock size for this window
    /// </summary>
    public void SetDockSize(string name, double size)
    {
        // Uses the default size and state if this name has not been seen yet.
        var layout = GetDockLayout(name);
        layout.DockedSize = size;
    }

    /// <summary>
    /// Set or update the stored dock state of this window
    /// </summary>
    public void SetDockState(string name, DockState state)
    {
        var layout = GetDockLayout(name);
        layout.State = (DockStates)state;
    }
}

/// <summary>
/// Store and retrive the width and height of non-dockable content such as tabs controls.
/// </summary>
public class ViewSize : IViewSize
{
    /// <summary>
    /// -1 marks "no value yet"; it is only returned when there is no store, since stored text is
    /// clamped to at least 20.
    /// </summary>
    private double _width = -1;
    private double _height = -1;
    private IStoredConfig _storedWidth;
    private IStoredConfig _storedHeight;

    public double Width { get => GetWidth(); set => SetWidth(value); }
    public double Height { get => GetHeight(); set => SetHeight(value); }


    public ViewSize(StoragePaths path, string widthKey, string heightKey, double defWidth = -1, double defHeight = -1)
    {
        // The -1 defaults are stored as text too, so reading before any write clamps them up to
        // 20.
        _storedWidth = Factory.CreateStoredConfig(path, widthKey, defWidth.ToString());
        _storedHeight = Factory.CreateStoredConfig(path, heightKey, defHeight.ToString());

    }

    /// <summary>
    /// Get the stored size, bound between reasonable min and max values.
    /// </summary>
    private double GetWidth()
    {
        double size = _width;
        string? s = _storedWidth?.ReadValue();
        if (s != null)
        {
            // Stored text is re-parsed on every read; text that is not a number throws.
            size = double.Parse(s)
                .LimitToRange(20, 5000);
        }
        return size;
    }

    /// <summary>
    /// Store the width, bound between reasonable min and max values
    /// </summary>
    private void SetWidth(double w)
    {
        // Rounding to whole units keeps the stored text short, e.g. 10.4 is clamped to 20 and
        // 812.6 is stored as 813.
        _width = Math.Round(w.LimitToRange(20, 5000), 0);
        _storedWidth?.WriteValue(_width.ToString());
    }

    /// <summary>
    /// Get the stored size, bound between reasonable min and max values.
    /// </summary>
    private double GetHeight()
    {
        double size = _height;
        string? s = _storedHeight?.ReadValue();
        if (s != null)
        {
            size = double.Parse(s)
                .LimitToRange(20, 5000);
        }
        return size;
    }

    /// <summary>
    /// Store the height, bound between reasonable min and max values
    /// </summary>
    private void SetHeight(double h)
    {
        _height = Math.Round(h.LimitToRange(20, 5000), 0);
        _storedHeight?.WriteValue(_height.ToString());
    }

 

}
