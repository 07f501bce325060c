/*
 * Shows a dialog of gauge tabs built from a runtimes layout that every instance shares through
 * static fields. LoadLayout reads the current device's layout path and loads the file only when
 * that path differs from the last one loaded. RefreshTabs then rebuilds Tabs, filtered by
 * developer mode, device type and ShowAllTabs. A timer started in OnLoaded feeds live data to the
 * tabs, and tabsLock keeps its callbacks apart from rebuilding, moving and selecting tabs.
 * Dispose, reached through OnClosed, detaches the device and timer handlers.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Timers;
using Timer = System.Timers.Timer;
using Prism.Commands;
using Prism.Mvvm;
using Valvario.Common;
using CyreZa.Core.Languages;

namespace CyreZa.Core
{
    public class RuntimesDialogViewModel : BindableBase
    {
        /// <summary>
        /// Static, so every instance and the static SaveLayout work on the same layout object.
        /// </summary>
        private static GaugesLayout _layout;

        public static GaugesLayout Layout
        {
            get
            {
                return _layout;
            }
        }

        /// <summary>
        /// Makes Dispose run its cleanup only once, even when it is called more than once.
        /// </summary>
        private bool disposed = false;
        private IDialogs _dialogs;
        private ApplicationController _appController;
        private DataLogging _logging;
        private Timer _refreshTimer;

        /// <summary>
        /// The timer's Elapsed handler runs on a thread-pool thread, so this lock keeps live
        /// updates from iterating Tabs while they are being rebuilt, moved or selected.
        /// </summary>
        private readonly object tabsLock = new object();

        private string _title;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private ObservableCollection<IGaugeTab> _gaugeTabs = new ObservableCollection<IGaugeTab>();
        public ObservableCollection<IGaugeTab> Tabs
        {
            get { return _gaugeTabs; }
            // RefreshTabs swaps in a new collection instead of only clearing the old one, and this
            // setter tells bindings about the swap.
            set { SetProperty(ref _gaugeTabs, value); }
        }

        private IGaugeTab _currentTab;
        public IGaugeTab CurrentTab 
        { 
            get { return _currentTab; } 
            set { SetProperty(ref _currentTab, value); } 
        }

        private bool _showAllTabs = false;
        public bool ShowAllTabs
        {
            get { return _showAllTabs; }
            set
            {
                // SetProperty returns true only when the value actually changed, so the tabs are
                // refiltered only on a real toggle.
                if (SetProperty(ref _showAllTabs, value))
                {
                    LoadLayout();
                }
            }
        }

        public bool LayoutIsEditable 
        {
            get { return AppConfig.DeveloperMode; }
        }

        public DelegateCommand CommandClose { get; }
        public DelegateCommand CommandLoggingToggle { get; }
        public DelegateCommand CommandAddTab { get; }
        public DelegateCommand CommandDeleteTab { get; }
        public DelegateCommand CommandTabProperties { get; }
        public DelegateCommand CommandMoveTabLeft { get; }
        public DelegateCommand CommandMoveTabRight { get; }
        public DelegateCommand CommandNextTabLeft { get; }
        public DelegateCommand CommandNextTabRight { get; }

        public RuntimesDialogViewModel(IDialogs dialogs)
        {
            _dialogs = dialogs;
            _appController = ApplicationController.GetInstance();
            _logging = DataLogging.Instance();
            Title = StringsGeneral.Runtimes;

            CommandClose = new DelegateCommand(RequestClose);
            CommandLoggingToggle = new DelegateCommand(ToggleLogging);
            CommandTabProperties = new DelegateCommand(ShowProperties);
            CommandAddTab = new DelegateCommand(AddTab);
            CommandDeleteTab = new DelegateCommand(DeleteTab);
            CommandMoveTabLeft = new DelegateCommand(MoveTabLeft);
            CommandMoveTabRight = new DelegateCommand(MoveTabRight);
            CommandNextTabLeft = new DelegateCommand(NextTabLeft);
            CommandNextTabRight = new DelegateCommand(NextTabRight);

            _refreshTimer = new Timer();
            // Interval is in milliseconds, so a refresh rate of 10 per second gives 1000 / 10 =
            // 100 ms between updates.
            _refreshTimer.Interval = 1000f / AppConfig.GaugeRefreshRate;
            _refreshTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnRefreshTimerElapsed);
            // This handler is detached again in Dispose.
            _appController.NewDeviceLoaded += OnNewDeviceLoaded;
        }

        /// <summary>
        /// Static like _layout, so a layout already loaded by any instance is not read again for
        /// the same path.
        /// </summary>
        private static string _loadedLayoutPath = "";
        public void LoadLayout()
        {
            var layoutPath = _appController?.CurrentDevice?.RuntimesLayoutPath;

            // A null or unchanged path keeps the current layout but still refreshes the tabs. If
            // loading returns null, the old layout and path stay, so the next call tries the file
            // again.
            if (layoutPath != null && layoutPath != _loadedLayoutPath)
            {
                var loadedLayout = Factory.Files.LoadRuntimesViewLayout(layoutPath);
                if (loadedLayout != null)
                {
                    _layout = loadedLayout;
                    _loadedLayoutPath = layoutPath;
                }
            }

            RefreshTabs();
        }

        public static void SaveLayout()
        {
            // A prompt appears only when the layout is flagged as changed and developer mode is
            // on. Otherwise nothing is written.
            if (_layout?.SaveRequired == true)
            {
                if (AppConfig.DeveloperMode)
                {
                    if (Factory.Dialogs.AskQuestion("Save Runtimes View Layout", "Save Runtimes View Layout?", 
                        StringsGeneral.Save, StringsGeneral.DontSave))
                    {
                        Factory.Files.SaveRuntimesViewLayout(_layout);
                    }
                }
            }
        }

        private void RefreshTabs()
        {
            // Records whether the timer was running so it restarts only in that case. Stopping it
            // first keeps ticks from queuing up during the rebuild.
            bool refreshWasEnabled = _refreshTimer?.Enabled == true;
            _refreshTimer?.Stop();

            lock (tabsLock)
            {
                CurrentTab = null;
                
                // Tabs is bound to the UI, so the old collection is cleared on the dispatcher
                // thread. Waiting makes sure the clear finishes before the collection is replaced.
                Factory.RunDispatcherActionAndWait(() =>
                {
                    Tabs?.Clear();
                });
                Tabs = new ObservableCollection<IGaugeTab>();

                if (_layout != null)
                {
                    var currentDevice = _appController.CurrentDevice?.DeviceType.ToString();
                    if (_layout != null)
                    {
                        foreach (var tab in _layout.Tabs)
                        {
                            // Tabs whose header starts with "[Dev]" appear only in developer mode.
                            if (!tab.Header.StartsWith("[Dev]") || AppConfig.DeveloperMode)
                            {
                                // Unless ShowAllTabs is set, a tab is kept when HasData(false) is
                                // false for either the current device type or the tab's device. It
                                // is also kept when both have data and are equal. For example, a
                                // tab for a different device type is skipped.
                                if (ShowAllTabs)
                                {
                                    Tabs.Add(tab);
                                }
                                else if (!currentDevice.HasData(false) || !tab.Device.HasData(false))
                                {
                                    Tabs.Add(tab);
                                }
                                else if (currentDevice.HasData(false) && tab.Device.HasData(false) && currentDevice == tab.Device)
                                {
                                    Tabs.Add(tab);
                                }
                            }
                        }
                    }
                }


                foreach (var tab in Tabs)
                {
                    tab.ShowGauges();
                }
            }

            // CurrentTab was cleared above, so the first tab becomes selected after a rebuild. If
            // Tabs is empty, the selection stays null.
            if (CurrentTab == null && Tabs.Count > 0)
            {
                CurrentTab = Tabs[0];
            }

            if (refreshWasEnabled)
            {
                _refreshTimer?.Start();
            }
        }

        private void RequestClose()
        {
            _dialogs?.ToggleRuntimesDialog();
        }

        private void ToggleLogging()
        {
            // Only the Stopped and Recording statuses switch logging. Any other status is left
            // alone.
            if (_logging?.Status == DataLoggingStatus.Stopped)
            {
                _logging?.Start();
            }
            else if (_logging?.Status == DataLoggingStatus.Recording)
            {
                _logging?.Stop(false);
            }
        }

        public void ShowProperties()
        {
            if (CurrentTab == null) return;

            // Tabs are rebuilt only when the properties dialog returns true.
            if (_dialogs.ShowGaugeTabProperties(CurrentTab, _layout)) RefreshTabs();
        }

        public void AddTab()
        {
            if (_layout == null) return;

            // Passing a null tab makes the properties dialog create a new tab in _layout.
            if (_dialogs.ShowGaugeTabProperties(null, _layout)) RefreshTabs();
        }

        public void DeleteTab()
        {
            if (CurrentTab == null) return;

            if (_dialogs.AskQuestion("Delete Tab",
                StringsGeneral.DeleteTab + ": " + CurrentTab.Header + "?",
                StringsGeneral.Delete, "Cancel"))
            {
                // The tab is removed from its own parent layout, and then the visible tabs are
                // rebuilt from that layout.
                var layout = CurrentTab?.ParentLayout;
                layout?.RemoveTab(CurrentTab);
                RefreshTabs();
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

        /// <summary>
        /// Moves the selected tab by the given offset, clamped to the list. With three tabs and the
        /// first one selected, -1 gives index -1, which is clamped to 0, so Move(0, 0) changes
        /// nothing.
        /// </summary>
        private void MoveTab(int positionChange)
        {
            lock (tabsLock)
            {
                if (CurrentTab == null) return;

                Factory.Logger.Log($"Moving gauge tab by {positionChange} places.", LogLevel.Debug);
                var indexOfCurrentTab = Tabs.IndexOf(CurrentTab);
                var indexToMoveTo = indexOfCurrentTab + positionChange;
                indexToMoveTo = indexToMoveTo.LimitToRange(0, Tabs.Count - 1);

                Tabs.Move(indexOfCurrentTab, indexToMoveTo);

                // Rewrites each tab's Index to its new position before ReorderTabs passes the
                // order on to the layout.
                foreach (var tab in Tabs)
                {
                    tab.Index = Tabs.IndexOf(tab);
                }

                _layout.ReorderTabs(Tabs);
            }
        }

        public void NextTabLeft()
        {
            NextTab(-1);
        }

        public void NextTabRight()
        {
            NextTab(1);
        }

        protected void NextTab(int selectionChange)
        {
            lock (tabsLock)
            {
                // If nothing is selected, the first tab is selected before applying the offset.
                // With no tabs, the method returns.
                if (CurrentTab == null)
                {
                    CurrentTab = Tabs.FirstOrDefault();
                    if (CurrentTab == null) return;
                }

                Factory.Logger.Log($"Changing selected runtime tab by {selectionChange} places.", LogLevel.Informative);
                var indexOfCurrentTab = Tabs.IndexOf(CurrentTab);
                var indexToSelect = indexOfCurrentTab + selectionChange;
                // The index is clamped, not wrapped, so moving right from the last tab leaves the
                // selection on the last tab.
                indexToSelect = indexToSelect.LimitToRange(0, Tabs.Count - 1);

                CurrentTab = Tabs[indexToSelect];
            }
        }

        public void Dispose()
        {
            if (!disposed)
            {
                _appController.NewDeviceLoaded -= OnNewDeviceLoaded;

                if (_refreshTimer != null)
                {
                    _refreshTimer.Elapsed -= OnRefreshTimerElapsed;
                    // Setting the field to null makes the later ?. calls in OnLoaded, OnUnloaded
                    // and RefreshTabs do nothing after disposal.
                    _refreshTimer?.Dispose();
                    _refreshTimer = null;
                }
                disposed = true;
            }
        }

        /// <summary>
        /// The selected tab gets a full live update, while every other tab only gets
        /// UpdateLiveHistoricalGauges.
        /// </summary>
        private void OnRefreshTimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (tabsLock)
            {
                CurrentTab?.UpdateLiveGaugeData();
                foreach (var tab in Tabs)
                {
                    if (tab != CurrentTab)
                    {
                        tab.UpdateLiveHistoricalGauges();
                    }
                }
            }
        }

        private void OnNewDeviceLoaded(object sender, DeviceEventArgs e)
        {
            // Events that carry no device are ignored.
            if (e.Device == null) return;
            LoadLayout();
        }

        public void OnLoaded()
        {
            LoadLayout();

            // The timer starts only after the layout and tabs are loaded.
            _refreshTimer?.Start();
        }

        public void OnUnloaded()
        {
            // The timer is only stopped here, not disposed, so a later OnLoaded can start it
            // again.
            _refreshTimer?.Stop();
        }

        public void OnClosed()
        {
            Dispose();
        }
    }
}
