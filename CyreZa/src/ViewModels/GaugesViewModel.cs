using Prism.Commands;
using Prism.Mvvm;
using CyreZa.Core;
using System;
using System.Collections.ObjectModel;
using System.Timers;
using System.Threading;
using Valvario.Common;
using CyreZa.Core.Languages;
using System.Linq;
using System.Windows;
namespace CyreZa.ViewModels;

public class GaugesViewModel : BindableBase, IDisposable
{
    private bool disposed;
    /// <summary>
    /// Guards GaugeTabs between the UI thread and the timer thread, which reads it in
    /// RefreshTimer_Elapsed.
    /// </summary>
    private readonly object tabsLock = new();

    private System.Timers.Timer? _refreshTimer;
    private ObservableCollection<IGaugeTab> _gaugeTabs = [];
    private ApplicationController _appController;
    private IDialogs _dialogs;
    private Gauges _gauges;
    private IGaugeTab? _currentTab = null;
    private bool _showAllTabs = false;

    public ObservableCollection<IGaugeTab> GaugeTabs { get => _gaugeTabs; 
        set => SetProperty(ref _gaugeTabs, value); }

    public IGaugeTab? CurrentTab
    {
        get => _currentTab;
        set => SetProperty(ref _currentTab, value);
    }
    public bool ShowAllTabs
    {
        get => _showAllTabs;
        set
        {
            if (SetProperty(ref _showAllTabs, value))
            {
                LoadGaugeTabs();
            }
        }
    }

    public DelegateCommand CommandAddTab { get; }
    public DelegateCommand CommandDeleteTab { get; }
    public DelegateCommand CommandTabProperties { get; }
    public DelegateCommand CommandMoveTabLeft { get; }
    public DelegateCommand CommandMoveTabRight { get; }

    public GaugesViewModel()
    {
        _appController = Factory.AppController;
        _appController.NewDeviceLoaded += Master_NewDeviceLoaded;
        _dialogs ??= Factory.Dialogs;
        _gauges ??= Factory.Gauges;
        _gauges.GaugesLayoutChanged += Gauges_GaugesLayoutChanged;

        _refreshTimer = new System.Timers.Timer();
        // The interval is in milliseconds, so a refresh rate of 20 gives a 50 ms tick; a rate of
        // zero gives an infinite interval.
        _refreshTimer.Interval = 1000f/AppConfig.GaugeRefreshRate;
        _refreshTimer.Elapsed += RefreshTimer_Elapsed;

        CommandTabProperties = new DelegateCommand(ShowProperties);
        CommandAddTab = new DelegateCommand(AddTab);
        CommandDeleteTab = new DelegateCommand(DeleteTab);
        CommandMoveTabLeft = new DelegateCommand(MoveTabLeft);
        CommandMoveTabRight = new DelegateCommand(MoveTabRight);

        // force lists to populate
        LoadGaugeTabs();

        NavigationEvents.SelectedNavItemChanged += NavigationEvents_SelectedNavItemChanged;
    }
    

    /// <summary>
    /// Show form to show or edit this tab. 
    /// Show new form if no values.
    /// Places new values in tab.
    /// </summary>
    public void ShowProperties()
    {
        if (CurrentTab == null) 
            return;
        bool ok = _dialogs.ShowGaugeTabProperties(CurrentTab);
        if (ok)
        {
            LoadGaugeTabs();
        }
    }

    /// <summary>
    /// Create a new gauge tab and add to the list.
    /// Can only add when a layout is loaded.
    /// </summary>
    public void AddTab()
    {
        if (_gauges.Layout == null)
        {
            return;
        }
        bool ok = _dialogs.ShowGaugeTabProperties(null);
        if (ok)
        {
            LoadGaugeTabs();
        }
    }

    /// <summary>
    /// Remove the current tab;
    /// </summary>
    public void DeleteTab()
    {
        if (CurrentTab == null) 
            return;

        if (_dialogs!.AskQuestion("Delete Tab",
            $"{StringsGeneral.DeleteTab}: {CurrentTab.Header}?", StringsGeneral.Delete, "Cancel"))
        {
            CurrentTab?.ParentLayout?.RemoveTab(CurrentTab);
            LoadGaugeTabs();
        }
    }

    /// <summary>
    /// Populate the view tabs with data from file using the current device only (if any).
    /// </summary>
    public void LoadGaugeTabs()
    {
        // The timer is stopped so no tick reads the list while it is rebuilt.
        var wasRunning = _refreshTimer?.Enabled ?? false;
        _refreshTimer?.Stop();
        lock (tabsLock)
        {
            CurrentTab = null;
            // Clearing runs on the dispatcher because bound views observe this collection; a new
            // empty list is then assigned so the view rebinds.
            Factory.RunDispatcherActionAndWait(() => GaugeTabs?.Clear());
            GaugeTabs = [];
            // With no layout loaded the list stays empty and no tab is selected.
            if (_gauges?.Layout != null)
            {
                // Null when no device is loaded, and then every tab is shown.
                string? currentDevice = _appController.CurrentDevice?.DeviceType.ToString();

                var layout = _gauges?.Layout;
                // Tabs are kept in layout order; a tab is skipped only when both it and the device
                // name a type and the two differ.
                foreach (var tab in layout!.Tabs)
                {
                    if (ShowAllTabs)
                    {
                        GaugeTabs.Add(tab);
                    }
                    else if (!currentDevice!.HasData())
                    {
                        // not a gauge-able device
                        GaugeTabs.Add(tab);
                    }
                    else if (!tab.Device!.HasData())
                    {
                        // no type attached to this tab
                        GaugeTabs.Add(tab);
                    }
                    else if (currentDevice!.HasData() && tab.Device!.HasData() &&
                        currentDevice == tab.Device)
                    {
                        // both are good and match
                        GaugeTabs.Add(tab);
                    }
                }
            }
            // Gauges are shown only after filtering, so hidden tabs never build their gauges.
            foreach (var tab in GaugeTabs)
            {
                tab.ShowGauges();
            }
        }
        // Outside the lock so setting CurrentTab raises its change notice without holding it.
        if (CurrentTab == null && GaugeTabs.Count > 0)
        {
            CurrentTab = GaugeTabs[0];
        }
        if (wasRunning)
        {
            _refreshTimer?.Start();
        }
    }

    /// <summary>
    /// Move this tab left 
    /// </summary>
    private void MoveTabLeft()
    {
        MoveTab(-1);
    }

    /// <summary>
    /// Move this tab right 
    /// </summary>
    private void MoveTabRight()
    {
        MoveTab(1);
    }

    private void MoveTab(int positionChange)
    {
        if (CurrentTab == null)
            return;
        lock (tabsLock)
        {
            Factory.Logger.Log($"Moving gauge tab by {positionChange} places.");
            var oldIndex = GaugeTabs.IndexOf(CurrentTab);
            var newIndex = oldIndex + positionChange;
            // Clamping turns a move past either end into a no-op, e.g. moving left from index 0
            // stays at 0.
            newIndex = newIndex.LimitToRange(0, GaugeTabs.Count - 1);

            GaugeTabs.Move(oldIndex, newIndex);
            // Indexes are rewritten from the list so the layout's order matches what is shown.
            foreach (var tab in GaugeTabs)
            {
                tab.Index = GaugeTabs.IndexOf(tab);
            }
            // With ShowAllTabs off only the shown tabs are passed, so hidden tabs are not in this
            // list.
            _gauges!.Layout!.ReorderTabs(GaugeTabs);

        }
    }
#region System Events

    public void Dispose()
    {
        if (!disposed)
        {
            _appController.NewDeviceLoaded -= Master_NewDeviceLoaded;
            _gauges!.GaugesLayoutChanged -= Gauges_GaugesLayoutChanged;
            NavigationEvents.SelectedNavItemChanged -= NavigationEvents_SelectedNavItemChanged;
            
            if (_refreshTimer != null)
            {
                _refreshTimer.Elapsed -= RefreshTimer_Elapsed;
                _refreshTimer?.Dispose();
                _refreshTimer = null;
            }
            disposed = true;
        }
    }

    /// <summary>
    /// Live update all gauges on a set interval on timer thread
    /// </summary>
    private void RefreshTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        lock (tabsLock)
        {
            // The selected tab gets a full live update; the others only keep their history
            // current, which keeps each tick cheaper.
            CurrentTab?.UpdateLiveGaugeData();

            foreach (var tab in GaugeTabs)
            {
                if (tab != CurrentTab)
                {
                    tab.UpdateLiveHistoricalGauges();
                }
            }
        }
    }

    /// <summary>
    /// When device is changed update the gauges if default to view all and
    /// this is a normal device the gauge can lookup in Device Descriptor.
    /// </summary>
    private void Master_NewDeviceLoaded(object? sender, DeviceEventArgs e)
    {
        // The timer stays stopped even for a null device, and LoadGaugeTabs is skipped in that
        // case.
        var wasRunning = _refreshTimer?.Enabled ?? false;
        _refreshTimer?.Stop();
        if (e.Device == null)  
            return;
        LoadGaugeTabs();
        if (wasRunning)
        {
            _refreshTimer?.Start();
        }
        // Navigation triggers are rebuilt after the list is reloaded, since they belong to the
        // newly loaded tabs.
        foreach (var tab in GaugeTabs)
        {
            tab.RefreshNavigationTriggers();
        }
    }

    /// <summary>
    /// If the gauae layout has changed make sure the tabs are updated.
    /// </summary>
    private void Gauges_GaugesLayoutChanged(object sender, GaugeLayoutEventArgs e)
    {
        LoadGaugeTabs();
        foreach (var tab in GaugeTabs)
        {
            tab.RefreshNavigationTriggers();
        }
    }

    /// <summary>
    /// Select the gauge tab that has this tab in it's navigation tringgers
    /// so that the tab openeing will bring this tab to the front
    /// </summary>
    private void NavigationEvents_SelectedNavItemChanged(object? sender, NavigationEventArgs e)
    {
        // The first tab whose triggers contain the item is selected; if none does the selection is
        // unchanged.
        foreach (var tab in GaugeTabs)
        {
            if (tab.NavigationTriggers.Contains(e.NavTreeItem))
            {
                CurrentTab = tab;
                break;              
            }
        }
    }

#endregion


    public void OnLoaded()
    {
        // Refresh only starts once the view is loaded, and LoadGaugeTabs pauses it while reloading.
        _refreshTimer?.Start();
    }

    public void OnUnloaded()
    {
    }

}
