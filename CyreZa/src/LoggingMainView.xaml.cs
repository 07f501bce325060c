/*
 * Shows the logging tabs and an overview chart that traces session time, the session counter and,
 * when a runtime with ID 1 exists for the loaded log's device, that runtime's logged value. Logger
 * events drive the view: LoggingStarted clears the overview and starts a timer, each tick appends
 * the latest values and slides the shared visible range, and LoggingStopped stops the timer,
 * rebuilds the overview and fills it from the loaded log file. InitLoggingView runs on file open,
 * layout change, new device and first Loaded, and picks live or review mode from the logger's
 * current status. Until it finishes, _isLoaded stays false and ticks append nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CyreZa.Core;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.ChartModifiers.ViewportResetModifierObjects;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Model.DataSeries;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Controls;
using Valvario.Common;
using Syncfusion.Windows.Controls.Input;

namespace CyreZa
{
    public partial class LoggingMainView : UserControl
    {
        #region Fields

        /// <summary>
        /// Ticks on the UI dispatcher at Render priority; its interval is read from the logger
        /// again on every start.
        /// </summary>
        DispatcherTimer _LogTimer;
        DataLogging _logging;
        ApplicationController _appController;
        CanStudio _canStudio;
        /// <summary>
        /// Resolved from _overviewRuntimeID and the loaded log's target device; when found, its
        /// values get their own series on the overview.
        /// </summary>
        IRuntime overviewRuntime;
        /// <summary>
        /// Stays false until InitLoggingView completes, and AppendOverview does nothing while it is
        /// false.
        /// </summary>
        bool _isLoaded = false;
        /// <summary>
        /// These series are shared by OverviewSurface and dummySurface, because both are given the
        /// same series collection.
        /// </summary>
        private XyDataSeries<float, float> _timeDataSeries;
        private XyDataSeries<float, float> _sessionDataSeries;
        private XyDataSeries<float, float> _userDataSeries;

        /// <summary>
        /// Replaced with a new list on each InitTabs call.
        /// </summary>
        public List<LoggingTab> Tabs;
        #endregion
        #region Properties

        public IRenderableSeries TimeSeries { get; set; }
        public IRenderableSeries SessionSeries { get; set; }
        public IRenderableSeries UserSeries { get; set; }

        int _overviewRuntimeID = 1;

        #endregion
        #region Life Cycle

        public LoggingMainView()
        {
            InitializeComponent();

            _isLoaded = false;

            _appController = ApplicationController.GetInstance();
            _canStudio = Factory.CanStudio;
            _logging = DataLogging.Instance();
            // Do logger stuff

            _LogTimer = new DispatcherTimer(DispatcherPriority.Render);
            // Sets the starting interval; StartLogging sets it again from the logger.
            _LogTimer.Interval = TimeSpan.FromMilliseconds(_logging.IntervalMillis);

            // Subscribe to events
            _LogTimer.Tick += _LogTimer_Tick;

            _logging.LoggingStarted += Logging_LoggingStarted;
            _logging.LoggingStopped += Logging_LoggingStopped;
            _logging.LogFileOpened += Logging_LogFileOpened;

            _logging.LoggingLayoutChanged += _logging_LoggingLayoutChanged;
            _logging.LoggingLayoutRequiresRebuild += _logging_LoggingLayoutRequiresRebuild;

            _appController.NewDeviceLoaded += _master_NewDeviceLoaded;
        }

        /// <summary>
        /// Runs synchronously on the application dispatcher, so logger events from any thread can
        /// call it, and the caller waits until the overview is rebuilt.
        /// </summary>
        void InitLoggingView() =>
            Application.Current.Dispatcher.Invoke(() => {

                InitOverview();

                // A view initialised while a recording is running goes straight to live mode;
                // otherwise it shows the loaded log.
                if (_logging.Status == DataLoggingStatus.Recording)
                    StartLogging();
                else
                    StopLogging();

                // Set last, so timer ticks only append once the series exist.
                _isLoaded = true;
            });

        /// <summary>
        /// Integrate with LoggingLayout.Tabs
        /// </summary>
        public void InitTabs()
        {
            Tabs = new List<LoggingTab>();
            // Existing tabs are removed before the layout's tabs are shown again.
            tabControlLogging.Items.Clear();

            LoggingLayout layout = DataLogging.Instance().Layout;
            // Without a layout, the tab control is left empty.
            if (layout == null)
                return;
            // LoggingTab.TabControl is static and shared by all tabs; it is set before any tab's
            // Show call.
            LoggingTab.TabControl = this.tabControlLogging;
            foreach (var logTab in layout?.Tabs)
            {
                logTab.Show(false);
            }
        }

        private void InitOverview()
        {
            // The device name is null when no log file is loaded, and the runtime lookup then gets
            // a null device.
            string device = _logging.LoadedLogFile?.TargetDeviceName;
            overviewRuntime = _appController.FindRuntime(_overviewRuntimeID, device);
            // The series are built on the dispatcher, and this method waits for that work to
            // finish.
            Factory.RunDispatcherActionAndWait(() =>
            {
                var overviewSeriesCollection = new ObservableCollection<IRenderableSeries>();

                _timeDataSeries = new XyDataSeries<float, float> { SeriesName = "Time" };
                TimeSeries = new FastLineRenderableSeries
                {
                    DataSeries = _timeDataSeries,
                    Stroke = Colors.White,
                    IsVisible = true
                };

                _sessionDataSeries = new XyDataSeries<float, float> { SeriesName = "Session" };
                SessionSeries = new FastLineRenderableSeries
                {
                    DataSeries = _sessionDataSeries,
                    Stroke = Colors.Green,
                    IsVisible = true
                };

                overviewSeriesCollection.Add(TimeSeries);
                overviewSeriesCollection.Add(SessionSeries);

                // _userDataSeries is always created, but it is added to the chart only when a
                // runtime was found.
                _userDataSeries = new XyDataSeries<float, float> { SeriesName = overviewRuntime?.Label };
                if (overviewRuntime != null)
                {
                    UserSeries = new FastLineRenderableSeries
                    {
                        DataSeries = _userDataSeries,
                        Stroke = Colors.Red,
                        IsVisible = true
                    };
                    overviewSeriesCollection.Add(UserSeries);
                    // When a user series exists, the time line is hidden, leaving session and user
                    // value visible.
                    TimeSeries.IsVisible = false;
                }

                // Both surfaces share one collection; OverviewSurface auto-ranges Y on every
                // change while dummySurface keeps a fixed Y range.
                this.OverviewSurface.RenderableSeries = overviewSeriesCollection;
                dummySurface.RenderableSeries = overviewSeriesCollection;
                OverviewSurface.YAxis.AutoRange = AutoRange.Always;
                dummySurface.YAxis.AutoRange = AutoRange.Never;
            });
        }

        private void AppendOverview()
        {
            if (!_isLoaded)
                return;
            
            // Locking on the type serialises appends across every instance of this view.
            lock (typeof(LoggingMainView))
            {
                // Suspending updates batches the appends so the surface redraws once, when the
                // using block ends.
                using (OverviewSurface.SuspendUpdates())
                {
                    // append new data to the series
                    var time = _logging.Seconds;
                    var session = _logging.SessionCounter;
                    // This is the start of the live window: with Seconds at 125 and
                    // LiveVisibleRange at 30, the visible range becomes 95..125.
                    var hScrollOffset = time - _logging.LiveVisibleRange;
                    _timeDataSeries?.Append(time, time);
                    _sessionDataSeries?.Append(time, session);
                    // NaN means the runtime has no current value, so no point is added; this
                    // series uses the runtime's own latest X, not the logger's Seconds.
                    if (overviewRuntime != null && !float.IsNaN(overviewRuntime.LoggedSeries.LatestYValue))
                    {
                        _userDataSeries?.Append(overviewRuntime.LoggedSeries.LatestXValue, overviewRuntime.LoggedSeries.LatestYValue);
                    }
                    try
                    {
                        var visibleRange = new SciChart.Data.Model.DoubleRange(hScrollOffset, time);
                        // The visible range is set through a static method on
                        // BaseLoggingViewModel; a failure is logged so the tick still reaches
                        // ZoomExtentsY.
                        BaseLoggingViewModel.SetVisibleRange(visibleRange);
                    }
                    catch (Exception ex)
                    {
                        Factory.Logger.Log(ex);
                    }
                    OverviewSurface.ZoomExtentsY();
                }
            }
        }

        void StartLogging()
        {
            // The series are cleared so the live trace starts empty.
            _timeDataSeries?.Clear(); 
            _sessionDataSeries?.Clear();
            _userDataSeries?.Clear();

            // Runs on UI thread
            this.Dispatcher.Invoke(() =>
            {
                // The overview and its scroll control are disabled while recording, so the user
                // cannot pan while the live window slides.
                OverviewSurface.IsEnabled = false;
                scrollOverview.IsEnabled = false;
                OverviewSurface.ZoomExtentsY();
            });

            // The interval is read again so a changed logger interval applies to this recording.
            _LogTimer.Interval = TimeSpan.FromMilliseconds(_logging.IntervalMillis);
            _LogTimer.Start();  
        }

        void StopLogging()
        {
            // The timer stops first so no tick appends while the overview is rebuilt.
            _LogTimer.Stop();

            // Runs on UI thread
            this.Dispatcher.Invoke(() =>
            {
                // Re Init overview
                InitOverview();
                
                OverviewSurface.IsEnabled = true;
                scrollOverview.IsEnabled = true;
                OverviewSurface.ZoomExtentsY();
            });

            _timeDataSeries?.Clear();
            _sessionDataSeries?.Clear();
            _userDataSeries?.Clear();

            // In review mode, time and session are drawn as two points at log start and end, with
            // the session as a flat line at the current counter.
            _timeDataSeries?.Append(_logging.LogStartTime, _logging.LogStartTime);
            _timeDataSeries?.Append(_logging.LogEndTime, _logging.LogEndTime);
            _sessionDataSeries?.Append(_logging.LogStartTime, _logging.SessionCounter);
            _sessionDataSeries?.Append(_logging.LogEndTime, _logging.SessionCounter);
            if (overviewRuntime != null)
            {
                // The user series is filled from the loaded log file's data series, matched by the
                // runtime's Abbreviation.
                var series = Factory.DataLogger.LoadedLogFile?.Data?.TryGetDataSeries(overviewRuntime?.Abbreviation);
                if (series != null)
                {
                    var xValues = series.GetAllXPoints();
                    var yValues = series.GetAllYPoints();
                    // Looping to the shorter of the two arrays keeps indexing in bounds if their
                    // lengths differ; NaN samples are skipped.
                    for (int i = 0; i < Math.Min(xValues.Length, yValues.Length); i++)
                    {
                        float v = yValues[i];
                        if (!float.IsNaN(v))
                            _userDataSeries?.Append(xValues[i], yValues[i]);
                    }
                }
            }
            // BeginInvoke queues the zoom behind the work already on the dispatcher, so it fits
            // the newly appended data.
            this.Dispatcher.BeginInvoke(() => { 
                OverviewSurface.ZoomExtents();
                dummySurface.ZoomExtents(); }
            );
            // The shared visible range is set to the whole log from start to end.
            Factory.RunDispatcherAction(() =>
            {
                BaseLoggingViewModel.SetVisibleRange(new SciChart.Data.Model.DoubleRange(_logging.LogStartTime, _logging.LogEndTime));
            });
        }
        #endregion

        #region Logger Event Handlers
        //-----------------------------------------------------------------------
        // Logger Event Handlers

        void _LogTimer_Tick(object sender, EventArgs e)
        {
            AppendOverview();
        }
        void Logging_LoggingStopped(object sender, LoggingEventArgs e)
        {
            StopLogging();
        }
        void Logging_LoggingStarted(object sender, LoggingEventArgs e)
        {
            StartLogging();
        }
        void Logging_LogFileOpened(object sender, LogFileEventArgs e)
        {
            InitLoggingView();
        }

        #endregion

        private void tabControlLogging_TabClosing(object sender, CancelingRoutedEventArgs e)
        {
        }

        private void tabControlLogging_SelectedItemChangedEvent(object sender, SelectedItemChangedEventArgs e)
        {

        }

        private void _logging_LoggingLayoutRequiresRebuild(object sender, LoggingLayoutEventArgs e)
        {
            // A required rebuild recreates the tabs only; the overview is left as it is.
            InitTabs();
        }

        private void _logging_LoggingLayoutChanged(object sender, LoggingLayoutEventArgs e)
        {
            // A layout change re-initialises the overview and the mode, not the tabs.
            InitLoggingView();
        }

        private void _master_NewDeviceLoaded(object sender, DeviceEventArgs e)
        {
            // Re-initialises only when an event carries a device.
            if (e.Device != null) // Devices array updated
            {
                InitLoggingView();
            }
        }

        private void Ctrl_LoggingMainView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only the first Loaded initialises the view, because nothing resets _isLoaded to
            // false.
            if (!_isLoaded)
                InitLoggingView();
            // The view model hooks run only when the DataContext is a LoggingMainViewModel.
            if (DataContext is LoggingMainViewModel vm)
            {
                vm.OnLoaded();
            }
        }

        private void Ctrl_LoggingMainView_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is LoggingMainViewModel vm)
            {
                vm.OnUnloaded();
            }
        }
    }
}
