/*
 * Keeps a bindable, filterable list of runtime items, built from one of three sources: the
 * selected CAN network's signals, the current device's firmware runtimes, or the active log's
 * runtimes. Filter edits, the live/logged toggle, device, log-file and CAN network events, and the
 * add and delete commands all end in InitList. InitList disposes the old items and swaps in a new
 * collection. Event handlers are attached in OnNavigatedTo and detached in OnNavigatedFrom, so the
 * list only follows outside changes while navigated to. A refresh timer is started by OnLoaded,
 * stopped by OnUnloaded and Dispose, and paused around each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Timers;
using Valvario.Common;
using CyreZa.Core;
using CyreZa.Core.Languages;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using SciChart.Charting.Model.DataSeries;


namespace CyreZa
{
    public class RuntimeListFastViewModel : BindableBase, INavigationAware, IDisposable
    {
        #region Fields

        /// <summary>
        /// _isLoaded is set by OnLoaded and cleared by OnUnloaded; InitList reads it to decide
        /// whether to restart the refresh timer after a rebuild.
        /// </summary>
        bool _disposed, _isLoaded;
        readonly ApplicationController? _appController;
        readonly DataLogging? _logging;
        readonly CanStudio? _canStudio;
        readonly IDialogs? _dialogs;
        string _title;
        ObservableCollection<RuntimeListItem>? _visibleRuntimes;
        /// <summary>
        /// Guards the dispose-and-rebuild of the item list in InitList so two rebuilds cannot
        /// interleave.
        /// </summary>
        readonly object _runtimesLock = new();
        string _filterText, _countText;
        RuntimeListItem? _selectedItem;
        bool _showLoggedValues;
        System.Timers.Timer? _refreshTimer;

        #endregion Fields

        #region Properties

        public RuntimeListItem? SelectedItem
        {
            get => _selectedItem;
            set => SetProperty(ref _selectedItem, value);
        }

        public string? Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public ObservableCollection<RuntimeListItem>? VisibleRuntimes
        {
            get => _visibleRuntimes;
            set => SetProperty(ref _visibleRuntimes, value);
        }

        public string FilterText
        {
            get => _filterText;
            set
            {
                if (SetProperty(ref _filterText, value))
                {
                    // The rebuild runs inline and only when the text really changed, because
                    // SetProperty returns false for an equal value.
                    InitList();
                }
            }
        }

        public string CountText
        {
            get => _countText;
            set => SetProperty(ref _countText, value);
        }

        public string LiveLoggedText
        {
            // No backing field: the label is derived from ShowLoggedValues, whose setter raises
            // the change notification for it.
            get => ShowLoggedValues ? StringsGeneral.LoggedValues : StringsGeneral.LiveValues;
        }

        public bool ShowLoggedValues
        {
            get => _showLoggedValues;
            set
            {
                if (SetProperty(ref _showLoggedValues, value))
                {
                    RaisePropertyChanged("LiveLoggedText");
                    RaisePropertyChanged("ShowLiveValues");
                    // The rebuild is queued through Factory.RunDispatcherAction rather than run
                    // inline; this setter is also reached from app-state and logging-stopped
                    // handlers.
                    Factory.RunDispatcherAction(InitList);
                }
            }
        }

        public bool ShowLiveValues
        {
            get => !ShowLoggedValues;
        }

        public bool DeveloperMode
        {
            get => AppConfig.DeveloperMode;
        }

        #endregion Properties

        #region Commands


        public DelegateCommand CommandRuntimeProperties
        {
            get;
        }

        public DelegateCommand CommandAddRuntime
        {
            get;
        }

        public DelegateCommand CommandDeleteRuntime
        {
            get;
        }

        public DelegateCommand CommandToggleLiveLogged
        {
            get;
        }

        #endregion

        public RuntimeListFastViewModel()
        {
            _appController = Factory.AppController;
            _logging = Factory.DataLogger;
            _canStudio = Factory.CanStudio;
            _dialogs = Factory.Dialogs;


            _refreshTimer = new System.Timers.Timer();
            // Interval is in milliseconds, so a GaugeRefreshRate of 20 gives 1000 / 20 = 50 ms
            // between ticks.
            _refreshTimer.Interval = 1000.0f / AppConfig.GaugeRefreshRate;
            _refreshTimer.Elapsed += RefreshTimer_Elapsed;

            _filterText = "";
            _countText = "";

            VisibleRuntimes = new ObservableCollection<RuntimeListItem>();


            CommandRuntimeProperties = new DelegateCommand(ShowRuntimeProperties);
            CommandAddRuntime = new DelegateCommand(AddRuntime);
            CommandDeleteRuntime = new DelegateCommand(DeleteRuntime);
            CommandToggleLiveLogged = new DelegateCommand(ToggleLiveLogged);
            // The field already starts false, so SetProperty sees no change here and the
            // constructor neither raises notifications nor schedules InitList.
            ShowLoggedValues = false;
        }
        #region Destructor
        ~RuntimeListFastViewModel()
        {
            Dispose();
        }

        #endregion Destructor

        /// <summary>
        /// Rebuilds the list: pauses the timer, disposes and clears the current items under the
        /// lock, builds a fresh collection from the chosen source and filter, updates CountText,
        /// then publishes the new collection.
        /// </summary>
        public void InitList()
        {
            // Temporarily stop the timer to avoid cross-thread operation and to avoid repainting
            // while updating the list.
            _refreshTimer?.Stop();

            // Use a lock to prevent multiple access issues to the resource especially
            // from the refresh timer thread.
            lock (_runtimesLock)
            {
                RuntimesCollection? Runtimes;
                if (VisibleRuntimes != null)
                {
                    Factory.Logger.Log("Disposing of old Runtime List Items", LogLevel.Debug);
                    foreach (RuntimeListItem Item in VisibleRuntimes)
                    {
                        Item.Dispose();
                    }
                    VisibleRuntimes?.Clear();
                }

                // The CAN Studio state takes priority over the live/logged flag. Outside it, live
                // values come from the current device's firmware and logged values from the active
                // log's collection; any missing link in these chains leaves Runtimes null and an
                // empty list.
                if (_appController.CurrentAppState == ApplicationStates.CanStudioOpen)
                {
                    Runtimes = _canStudio.SelectedCanNetwork?.Signals;
                }
                else if (ShowLiveValues)
                {
                    Runtimes = _appController.CurrentDevice?.Firmware?.Runtimes;
                }
                else
                {
                    Runtimes = _appController.ActiveLogRuntimeCollection;
                }

                ObservableCollection<RuntimeListItem> newRuntimes = new ObservableCollection<RuntimeListItem>();
                int totalCount = 0;

                if (Runtimes != null)
                {
                    // Count is clamped at zero, so a negative count shows as 0.
                    totalCount = Runtimes.Count.LimitToRange(0, int.MaxValue);

                    // With no filter every runtime is listed except ID 0. With a filter the
                    // SearchRuntimes results are used as returned, without the ID 0 check. Each
                    // item copies the current ShowLoggedValues.
                    if (FilterText.Length < 1)
                    {
                        foreach (IRuntime Runtime in Runtimes?.Runtimes)
                        {
                            if (Runtime.ID == 0)
                                continue;

                            RuntimeListItem Item = new RuntimeListItem(Runtime);
                            Item.ShowLoggedValues = ShowLoggedValues;
                            newRuntimes.Add(Item);
                        }
                    }
                    else
                    {
                        foreach (IRuntime Item in Runtimes?.SearchRuntimes(FilterText))
                        {
                            RuntimeListItem s = new RuntimeListItem(Item);
                            s.ShowLoggedValues = ShowLoggedValues;
                            newRuntimes.Add(s);
                        }
                    }
                }

                // The total is the source's count, not the number listed. For example, a filter
                // matching 3 of 40 runtimes gives "Showing 3/40", and ID 0 is still counted in the
                // total.
                int visibleCount = newRuntimes.Count;
                CountText = $"{StringsGeneral.Showing} {visibleCount}/{totalCount} {StringsGeneral.Items}";

                // Assigning a whole new collection raises a single VisibleRuntimes change, so
                // bound views switch lists in one step.
                VisibleRuntimes = newRuntimes; // Notification for updated list
            }

            // The timer is restarted only while the view is loaded, so a rebuild on an unloaded
            // view leaves it stopped.
            if (_isLoaded)
            {
                _refreshTimer?.Start();
            }
        }

        public void ToggleLiveLogged()
        {
            ShowLoggedValues = !ShowLoggedValues;
        }

        public void ShowRuntimeProperties()
        {
            _dialogs.ShowRuntimeProperties(SelectedItem?.Runtime);
        }

        /// <summary>
        /// The properties dialog is opened with null for a new runtime; the list is rebuilt only
        /// when the dialog returns true.
        /// </summary>
        public void AddRuntime()
        {
            if (_dialogs.ShowRuntimeProperties(null))
            {
                InitList();
            }
        }

        /// <summary>
        /// After confirmation the selected runtime is removed from the current device's firmware
        /// runtimes; the selection is then cleared and the list rebuilt. With nothing selected the
        /// question, log entry and rebuild still run, but nothing is removed.
        /// </summary>
        public void DeleteRuntime()
        {
            if (_dialogs.AskQuestion("Delete Runtime?", $"Delete Runtime: {SelectedItem?.Runtime?.Label}?", "OK", "Cancel"))
            {
                if (SelectedItem != null)
                    _appController?.CurrentDevice?.Firmware?.Runtimes?.RemoveRuntime(SelectedItem.Runtime);
                Factory.Logger.Log($"Deleted Runtime: {SelectedItem?.Runtime?.Label}", LogLevel.Informative);
                SelectedItem = null;
                InitList();
            }
        }

        #region IDisposable Support

        /// <summary>
        /// The _disposed flag turns repeat calls, including the one from the finalizer, into
        /// no-ops. The timer is stopped before the items are disposed, then unhooked and released.
        /// The device and logging handlers are detached.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _refreshTimer?.Stop();
                if (VisibleRuntimes != null)
                {
                    Factory.Logger.Log("Disposing of RuntimeListFastViewModel", LogLevel.Debug);
                    foreach (RuntimeListItem Item in VisibleRuntimes)
                    {
                        Item.Dispose();
                    }
                    VisibleRuntimes?.Clear();
                }
                if (_refreshTimer != null)
                {
                    _refreshTimer.Elapsed -= RefreshTimer_Elapsed;
                    _refreshTimer.Dispose();
                    _refreshTimer = null;
                }
                _appController.NewDeviceLoaded -= OnNewDeviceLoaded;
                _logging.LogFileLoaded -= OnLogFileLoaded;
                _logging.LoggingStopped -= OnLoggingStopped;
                _disposed = true;
            }
        }

        #endregion

        private void RefreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
        }

        /// <summary>
        /// A load event without a device is ignored; otherwise the rebuild is queued on the
        /// dispatcher.
        /// </summary>
        private void OnNewDeviceLoaded(object sender, DeviceEventArgs e)
        {
            if (e.Device == null)
            {
                return;
            }
            Factory.RunDispatcherAction(InitList);
        }

        /// <summary>
        /// Same pattern as device loading: a null log file is ignored, anything else queues a
        /// rebuild.
        /// </summary>
        private void OnLogFileLoaded(object sender, LogFileEventArgs e)
        {
            if (e.LogFile == null)
            {
                return;
            }
            Factory.RunDispatcherAction(InitList);
        }

        public void OnLoaded()
        {
            _isLoaded = true;
            _refreshTimer?.Start();
        }

        public void OnUnloaded()
        {
            _isLoaded = false;
            _refreshTimer?.Stop();
        }

        /// <summary>
        /// Attaches all outside event handlers, which OnNavigatedFrom detaches again. It then syncs
        /// ShowLoggedValues with the app state; if that changes the flag it queues one rebuild, and
        /// a second rebuild is queued here unconditionally.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _appController.NewDeviceLoaded += OnNewDeviceLoaded;
            _appController.AppStateMachine.StateChanged += OnAppStateStateChanged;
            _logging.LogFileLoaded += OnLogFileLoaded;
            _logging.LoggingStopped += OnLoggingStopped;

            _canStudio.SelectedNetworkChanged += OnCanStudioChanged;
            _canStudio.NetworkSignalsListChanged += OnCanStudioChanged;
            _canStudio.NetworkItemsChanged += OnCanStudioChanged;

            OnDeviceOrAppStateChanged();
            Factory.RunDispatcherAction(InitList);
        }

        private void OnCanStudioChanged(object? sender, ICanNetwork e)
        {
            OnDeviceOrAppStateChanged();
            Factory.RunDispatcherAction(InitList);
        }

        private void OnAppStateStateChanged(object? sender, AppStateEventArgs e)
        {
            OnDeviceOrAppStateChanged();
        }

        /// <summary>
        /// Logged values are shown exactly while the app is in the LogFileOpen state; a change of
        /// the flag triggers a rebuild through its setter.
        /// </summary>
        private void OnDeviceOrAppStateChanged()
        {
            ShowLoggedValues = _appController.CurrentAppState == ApplicationStates.LogFileOpen;
        }

        /// <summary>
        /// Returning true lets navigation reuse this instance instead of creating a new one.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            _appController.NewDeviceLoaded -= OnNewDeviceLoaded;
            _appController.AppStateMachine.StateChanged -= OnAppStateStateChanged;
            _logging.LogFileLoaded -= OnLogFileLoaded;
            _logging.LoggingStopped -= OnLoggingStopped;

            _canStudio.SelectedNetworkChanged -= OnCanStudioChanged;
            _canStudio.NetworkSignalsListChanged -= OnCanStudioChanged;
            _canStudio.NetworkItemsChanged -= OnCanStudioChanged;
        }

        /// <summary>
        /// When logging stops, logged values are shown unless the app is in the LogFileOpen state.
        /// </summary>
        private void OnLoggingStopped(object? sender, LoggingEventArgs e)
        {
            ShowLoggedValues = _appController.CurrentAppState != ApplicationStates.LogFileOpen;
        }
    }
}
