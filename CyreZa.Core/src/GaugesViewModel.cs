/*
 * Shows the gauge tabs of a layout loaded for the current device and keeps their live values
 * refreshed. The layout and its path are static, so every instance and the static SaveLayout share
 * them. LoadGaugesLayout reloads only when the device's layout path changes, then rebuilds the tab
 * list and the navigation triggers. RefreshGaugeTabs pauses the refresh timer, filters the
 * layout's tabs into a new collection under tabsLock, and selects the first tab. Timer ticks, tab
 * moves and rebuilds all take the same lock. A navigation selection can switch to a tab that lists
 * that item as a trigger.
 */
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Timers;

namespace CyreZa.Core
{
    public class GaugesViewModel : BindableBase, IDisposable
    {
        private static GaugesLayout _layout;
        private bool disposed = false;
        private System.Timers.Timer _refreshTimer;
        private ApplicationController _appController;
        private IDialogs _dialogs;
        private ObservableCollection<IGaugeTab> _gaugeTabs = new ObservableCollection<IGaugeTab>();
        private IGaugeTab _currentTab;
        /// <summary>
        /// The setter rebuilds the tab list only when SetProperty reports that the value changed.
        /// </summary>
        private bool _showAllTabs;

        public static GaugesLayout Layout
        {
            get => _layout;
        }

        public ObservableCollection<IGaugeTab> GaugeTabs
        {
            get => _gaugeTabs;
            set => SetProperty(ref _gaugeTabs, value);
        }

        public IGaugeTab CurrentTab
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
                    RefreshGaugeTabs();
                }
            }
        }

        /// <summary>
        /// Commands
        /// </summary>
        public DelegateCommand CommandAddTab { get; }
        public DelegateCommand CommandDeleteTab { get; }
        public DelegateCommand CommandTabProperties { get; }
        public DelegateCommand CommandMoveTabLeft { get; }
        public DelegateCommand CommandMoveTabRight { get; }

        private static string _loadedLayoutPath = "";

        /// <summary>
        /// Taken by the rebuild, the move, the navigation-trigger refresh and each timer tick, so a
        /// tick never walks GaugeTabs while it is being replaced.
        /// </summary>
        private readonly object tabsLock = new object();

        public GaugesViewModel()
        {
            _appController = Factory.AppController;
            _appController.NewDeviceLoaded += OnNewDeviceLoaded;
            _dialogs = Factory.Dialogs;

            _refreshTimer = new System.Timers.Timer();
            // The interval comes from the configured refresh rate per second; a rate of 4, for
            // example, gives 1000 / 4 = 250 ms.
            _refreshTimer.Interval = 1000 / AppConfig.GaugeRefreshRate;
            _refreshTimer.Elapsed += OnRefreshTimerElapsed;

            CommandTabProperties = new DelegateCommand(ShowProperties);
            CommandAddTab = new DelegateCommand(AddTab);
            CommandDeleteTab = new DelegateCommand(DeleteTab);
            CommandMoveTabLeft = new DelegateCommand(MoveTabLeft);
            CommandMoveTabRight = new DelegateCommand(MoveTabRight);
            RefreshGaugeTabs();

            // This is a static event, so the instance stays subscribed until Dispose detaches it.
            NavigationEvents.SelectedNavItemChanged += OnSelectedNavItemChanged;
        }

        public void LoadGaugesLayout()
        {
            // Only if there is a new device
            if (_appController?.CurrentDevice?.GaugeLayoutPath is string layoutPath && layoutPath != _loadedLayoutPath)
            {
                // Loading happens only when the path differs from the one last loaded. A null
                // result keeps the previous layout and path, so the next call tries again. The
                // tabs are rebuilt either way.
                var layout = Factory.Files.LoadGaugeLayout(layoutPath);
                if (layout != null)
                {
                    _layout = layout;
                    _loadedLayoutPath = layoutPath;
                }
            }

            RefreshGaugeTabs();
            RefreshNavigationTriggers();
        }

        public static void SaveLayout()
        {
            // Custom layout is created, save it when leaving the PANEL
            if (_layout?.SaveRequired ?? false)
            {
                // Runs only when the layout reports SaveRequired. AskSaveGaugeLayout chooses
                // between prompting and saving silently, and declining the prompt leaves the
                // layout unsaved.
                if (AppConfig.AskSaveGaugeLayout)
                {
                    if (Factory.Dialogs.AskQuestion("Save Gauge Layout",
                            Languages.StringsGeneral.SaveGaugeLayoutOnExit,
                            Languages.StringsGeneral.Save,
                            Languages.StringsGeneral.DontSave))
                        Factory.Files.SaveGaugeLayout(_layout);
                }
                else
                    Factory.Files.SaveGaugeLayout(_layout);
            }
        }

        public void ShowProperties()
        {
            if (CurrentTab == null) return;
            // Tabs are rebuilt only when the dialog returns true.
            if (_dialogs.ShowGaugeTabProperties(CurrentTab, _layout))
                RefreshGaugeTabs();
        }

        public void AddTab()
        {
            if (_layout == null) return;
            // Passing null instead of a tab has the properties dialog work on a new tab for the
            // shared layout.
            if (_dialogs.ShowGaugeTabProperties(null, _layout))
                RefreshGaugeTabs();
        }

        public void DeleteTab()
        {
            if (CurrentTab == null) return;
            // When confirmed, the tab is removed from its own ParentLayout and the list is
            // rebuilt.
            if (_dialogs.AskQuestion("Delete Tab", $"{Languages.StringsGeneral.DeleteTab}: {CurrentTab.Header}?", Languages.StringsGeneral.Delete, "Cancel") == true)
            {
                var layout = CurrentTab?.ParentLayout;
                layout?.RemoveTab(CurrentTab);
                RefreshGaugeTabs();
            }
        }

        public void RefreshGaugeTabs()
        {
            // Pause timer
            bool timerWasEnabled = _refreshTimer?.Enabled ?? false;
            // The timer is stopped during the rebuild and restarted at the end only if it was
            // running before.
            _refreshTimer?.Stop();

            lock (tabsLock)
            {
                CurrentTab = null;

                // The old collection is cleared on the dispatcher, and the call waits for that
                // before the property is pointed at a new collection.
                Factory.RunDispatcherActionAndWait(() => GaugeTabs?.Clear());
                GaugeTabs = new ObservableCollection<IGaugeTab>();
                var layout = _layout;
                if (layout != null)
                {
                    // Initialize new ones - order is based on the order in the layout
                    string currentDevice = _appController.CurrentDevice?.DeviceType.ToString();
                    foreach (var tab in layout?.Tabs)
                    {
                        // Tabs whose header starts with "[Dev]" appear only in developer mode;
                        // other tabs always reach the device checks.
                        if (tab.Header.StartsWith("[Dev]") == false || AppConfig.DeveloperMode == true)
                        {
                            // The checks are tried in order: show every tab, then keep all tabs
                            // when the current device type fails HasData, then keep tabs whose
                            // Device fails HasData, then keep tabs whose Device equals the current
                            // device type.
                            if (ShowAllTabs)
                                GaugeTabs.Add(tab);
                            else if (!currentDevice.HasData())
                                GaugeTabs.Add(tab);
                            else if (!tab.Device.HasData())
                                GaugeTabs.Add(tab);
                            else if (currentDevice.HasData() && tab.Device.HasData() && currentDevice == tab.Device)
                                GaugeTabs.Add(tab);
                        }
                    }
                }

                // Updates or Reformat the UI Elements - Crazy slow for big devices!

                foreach (var tab in GaugeTabs)
                {
                    // ShowGauges runs for every kept tab while the lock is still held.
                    tab.ShowGauges();
                }
            }

            // CurrentTab was cleared at the start, so after a rebuild the first tab is always
            // selected when any exist.
            if (CurrentTab == null && GaugeTabs.Count > 0)
                CurrentTab = GaugeTabs[0];

            if (timerWasEnabled)
                _refreshTimer?.Start();
        }

        private void RefreshNavigationTriggers()
        {
            lock (tabsLock)
            {
                foreach (var tab in GaugeTabs)
                {
                    tab.RefreshNavigationTriggers();
                }
            }
        }

        private void MoveTabLeft()
        {
            MoveTab(-1);
        }

        private void MoveTabRight()
        {
            MoveTab(1);
        }

        private void MoveTab(int positionChange)
        {
            lock (tabsLock)
            {
                if (CurrentTab == null) return;

                Factory.Logger.Log($"Moving gauge tab by {positionChange} places.", LogLevel.Debug);
                var currentIndex = GaugeTabs.IndexOf(CurrentTab);
                var newIndex = currentIndex + positionChange;
                // The target is clamped to the list bounds; moving the first tab left gives -1,
                // which is clamped to 0, so Move(0, 0) leaves the order as it was.
                newIndex = newIndex.LimitToRange(0, GaugeTabs.Count - 1);
                GaugeTabs.Move(currentIndex, newIndex);
                foreach (var tab in GaugeTabs)
                {
                    // Each tab's Index is rewritten to its new position before the layout reorders
                    // its tabs from this list.
                    tab.Index = GaugeTabs.IndexOf(tab);
                }
                _layout.ReorderTabs(GaugeTabs);
            }
        }

        public void Dispose()
        {
            // The flag makes repeated calls do nothing.
            if (disposed) return;

            _appController.NewDeviceLoaded -= OnNewDeviceLoaded;
            NavigationEvents.SelectedNavItemChanged -= OnSelectedNavItemChanged;

            if (_refreshTimer != null)
            {
                _refreshTimer.Elapsed -= OnRefreshTimerElapsed;
                _refreshTimer?.Dispose();
                _refreshTimer = null;
            }

            disposed = true;
        }

        #region Events

        //timer for refreshing live data

        private void OnRefreshTimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (tabsLock)
            {
                // The selected tab gets a full live update, while every other tab updates only its
                // historical gauges.
                CurrentTab?.UpdateLiveGaugeData();

                foreach (var tab in GaugeTabs)
                {
                    if (tab != CurrentTab)
                        tab.UpdateLiveHistoricalGauges();
                }
            }
        }

        private void OnNewDeviceLoaded(object sender, DeviceEventArgs e)
        {
            // Stop timer. This can't happen until we are on a specific device
            bool timerWasEnabled = _refreshTimer?.Enabled ?? false;
            _refreshTimer?.Stop();

            // For a null device the handler returns with the timer left stopped.
            if (e.Device == null) return;
            LoadGaugesLayout();

            if (timerWasEnabled)
                _refreshTimer?.Start();
        }

        private void OnSelectedNavItemChanged(object sender, NavigationEventArgs e)
        {
            // Find the tab if it uses this runtime as a nav-trigger
            foreach (var tab in GaugeTabs)
            {
                // The first tab whose triggers contain the selected item becomes current; this
                // loop does not take tabsLock.
                if (tab.NavigationTriggers.Contains(e.NavTreeItem))
                {
                    CurrentTab = tab;
                    return;
                }
            }
        }

        public void OnLoaded()
        {
            // The timer starts before the layout loads; RefreshGaugeTabs then pauses it and starts
            // it again because it was running.
            _refreshTimer?.Start();
            LoadGaugesLayout();
        }

        public void OnUnloaded()
        {
            // We are writing the custom gauge tabs to file on ON-EXIT
        }
        #endregion


    }
}
