/*
 * Base view model for one logging chart. Its commands zoom, pan, move the cursor, toggle rollover
 * and the time axis, and split or delete the layout pane. Zoom and pan read and write the
 * inherited SharedXVisibleRange and clamp it to TimeMinimum and TimeMaximum; they do nothing while
 * logging is recording. Logging events from the base class call the abstract hooks, such as
 * StartLogging, StopLogging, LoadLoggedSeriesData and OnLoadedLogFileChanged, and then raise
 * ShowRollover again because it depends on recording status. InitPlot copies title settings from
 * ChartConfig, and it runs when the config is set, on the first load, after the properties dialog
 * is accepted and when a device loads.
 */
using Prism.Commands;
using System.Collections.ObjectModel;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.ViewportManagers;
using CyreZa.Core;
using SciChart.Data.Model;
using Prism.Services.Dialogs;
using SciChart.Charting.Model.ChartSeries;
using System;
using SciChart.Charting.Visuals;

namespace CyreZa
{
    /// <summary>
    /// Subclasses supply the series data, cursor movement, Y limits and chart disposal through the
    /// abstract members below; everything else here works only through those hooks and the
    /// inherited logging state.
    /// </summary>
    public abstract class BaseChartViewModel : BaseLoggingViewModel
    {
        #region MemberVariables------------------------------------------------------------------------------

        /// <summary>
        /// Stays null until a subclass or binding assigns it.
        /// </summary>
        protected ObservableCollection<IRenderableSeriesViewModel> _renderableSeriesCollection;
        /// <summary>
        /// Starts at Never so the X axis follows SharedXVisibleRange, which the zoom and pan
        /// commands set, instead of ranging itself.
        /// </summary>
        protected AutoRange _axisXRangeMode = AutoRange.Never;
        protected AutoRange _axisYRangeMode;
        /// <summary>
        /// Set to a default DoubleRange in the constructor so the Equals call in the
        /// AxisYVisibleRange setter never runs on null.
        /// </summary>
        protected DoubleRange _axisYVisibleRange;
        /// <summary>
        /// True until the first OnLoaded runs InitPlot; later Loaded events skip it.
        /// </summary>
        protected bool _loadRequired = true;
        protected ILoggingLayoutItem _layoutItem = null;
        protected ILoggingChart _chartConfig = null;
        /// <summary>
        /// Created for each instance and exposed as ViewPortManager; ZoomExtents animates through
        /// it.
        /// </summary>
        protected CustomViewPortManager _customViewPortManager = null;
        protected IDialogs _dialogs = null;
        /// <summary>
        /// Static, so the value is shared by every chart view model, but only the instance whose
        /// setter ran raises PropertyChanged.
        /// </summary>
        private static bool _showLiveValues = true;

        #endregion

        #region Constructor----------------------------------------------------------------------------------

        public BaseChartViewModel(IDialogs dialogs) : base()
        {
            _dialogs = dialogs;
            _customViewPortManager = new CustomViewPortManager();
            _axisYVisibleRange = new DoubleRange();

            // None of these commands has a CanExecute predicate; each handler checks its own
            // conditions, such as recording status or a null LayoutItem, and returns early.
            CommandZoomIn = new DelegateCommand(ZoomIn);
            CommandZoomOut = new DelegateCommand(ZoomOut);
            CommandZoomExtents = new DelegateCommand(ZoomExtents);
            CommandProperties = new DelegateCommand(Properties);
            CommandCursorLeft = new DelegateCommand(CursorLeft);
            CommandCursorRight = new DelegateCommand(CursorRight);
            CommandPanLeft = new DelegateCommand(PanLeft);
            CommandPanRight = new DelegateCommand(PanRight);
            CommandToggleRollover = new DelegateCommand(ToggleRollover);
            CommandToggleTimeAxis = new DelegateCommand(ToggleTimeAxis);
            CommandSplitHorizontal = new DelegateCommand(SplitHorizontal);
            CommandSplitVertical = new DelegateCommand(SplitVertical);
            CommandDeleteView = new DelegateCommand(DeleteView);
            CommandRemoveSplit = new DelegateCommand(RemoveSplit);
        }

        #endregion

        #region Public Properties----------------------------------------------------------------------------

        public ObservableCollection<IRenderableSeriesViewModel> RenderableSeriesCollection
        {
            get { return _renderableSeriesCollection; } 
            set  {  SetProperty(ref _renderableSeriesCollection, value); }
        }

        public AutoRange AxisXRangeMode
        {
            get { return _axisXRangeMode; }
            set { SetProperty(ref _axisXRangeMode, value); }
        }

        /// <summary>
        /// The chart auto-ranges Y only while recording with a plot set to Auto. In every other
        /// case it reports Never, so the Y range stays wherever it was last set.
        /// </summary>
        public AutoRange AxisYRangeMode
        {
            get 
            {
                if(IsRecording)
                {
                    // The null-conditional chain makes a missing config or missing plot properties
                    // fall through to Never.
                    if (_chartConfig?.PlotProperties?.YAxisRangeMode == AxisRangeModes.Auto)
                    {
                        return AutoRange.Always;
                    }
                }
                return AutoRange.Never;
            }
        }

        public DoubleRange AxisYVisibleRange
        {
            get { return _axisYVisibleRange; }
            set 
            {
                // Assigns and notifies only when the new range differs, so setting the same range
                // raises no PropertyChanged.
                if (_axisYVisibleRange.Equals(value) == false)
                {
                    _axisYVisibleRange = value;
                    RaisePropertyChanged(nameof(AxisYVisibleRange));
                }
            }
        }

        public ILoggingLayoutItem LayoutItem
        {
            get { return _layoutItem; }
            set 
            {  
                // Raises no change notification; after changing it, call RefreshCanSplit so
                // CanSplit and CanRemoveSplit bindings update.
                _layoutItem = value;
            }
        }

        public ILoggingChart ChartConfig
        {
            get { return _chartConfig; }
            set
            {
                // InitPlot runs whether or not SetProperty saw a change, so assigning the same
                // config still reapplies the title settings.
                SetProperty(ref _chartConfig, value);
                InitPlot();
            }
        }

        public IViewportManager ViewPortManager
        {
            get { return _customViewPortManager; }
        }

        public bool ShowLiveValues
        {
            get { return _showLiveValues; }
            set { SetProperty(ref _showLiveValues, value); }
        }

        public bool ShowTimeAxis
        {
            // Reads and writes the logging config rather than per-chart state;
            // OnLoggingConfigChanged raises this property again when that config changes
            // elsewhere.
            get { return _logging.Config.ShowTimeAxis; }
            set 
            {  
                _logging.Config.ShowTimeAxis = value;
                RaisePropertyChanged(nameof(ShowTimeAxis));
            }
        }

        public bool ShowLegend
        {
            get { return true; }
        }

        public bool RolloverEnabled
        {
            get { return _logging.Config.RolloverEnabled; }
            set
            {
                // ShowRollover is derived from this value, so both notifications are raised.
                _logging.Config.RolloverEnabled = value;
                RaisePropertyChanged(nameof(RolloverEnabled));
                RaisePropertyChanged(nameof(ShowRollover));
            }
        }

        public bool ShowRollover
        {
            get
            {
                // Rollover stays hidden while recording even if it is enabled, and reappears when
                // recording stops.
                if(_logging.Status == DataLoggingStatus.Recording)
                {
                    return false;
                }
                return RolloverEnabled;
            }
        }

        private static float _zoomPercent
        {
            // Turns the configured percentage into a fraction on every read, e.g. ZoomPercent 20
            // gives 0.2.
            get  {return  CyreZa.Core.Factory.DataLogger.Config.ZoomPercent / 100.00f; }
        }

        public double ZoomStep
        {
            get 
            {
                // The step is a share of the current visible width, e.g. a range of 10..30 has
                // Diff 20, and at 20% the step is 4.
                double diff = SharedXVisibleRange.Diff;
                double step = diff * _zoomPercent;
                return step;
            }
        }

        public bool CanSplit
        {
            get
            {
                return (LayoutItem != null) && (LayoutItem is ILoggingChart) && ((LayoutItem as ILoggingChart).CanSplit);
            }
        }

        public bool CanRemoveSplit
        {
            get
            {
                return (LayoutItem != null) && (LayoutItem is ILoggingChart) && ((LayoutItem as ILoggingChart).CanRemoveSplit);
            }
        }

        public virtual bool IsTimePlot
        {
            get { return false; }
        }

        #endregion

        #region Commands-------------------------------------------------------------------------------------

        public DelegateCommand CommandZoomIn { get; }
        public DelegateCommand CommandZoomOut { get; }
        public DelegateCommand CommandZoomExtents { get; }
        public DelegateCommand CommandProperties { get; }
        public DelegateCommand CommandCursorLeft { get; }
        public DelegateCommand CommandCursorRight { get; }
        public DelegateCommand CommandPanLeft { get; }
        public DelegateCommand CommandPanRight { get; }
        public DelegateCommand CommandToggleRollover { get; }
        public DelegateCommand CommandToggleTimeAxis { get; }
        public DelegateCommand CommandSplitHorizontal { get; }
        public DelegateCommand CommandSplitVertical { get; }
        public DelegateCommand CommandDeleteView { get; }
        public DelegateCommand CommandRemoveSplit { get; }


        #endregion

        #region Public Functions-----------------------------------------------------------------------------

        /*
         ********************************************************************************
         * Public Functions
         ********************************************************************************
         */
        public virtual void InitPlot()
        {
            // Without a config or plot properties there is nothing to apply, so the title keeps
            // its current values.
            if(ChartConfig == null)
            {
                return;
            }
            if (ChartConfig.PlotProperties == null)
            {
                return;
            }

            // A null title clears any title shown before, so turning ShowTitle off takes effect.
            if(ChartConfig.PlotProperties.ShowTitle == true)
            {
                ChartTitle = ChartConfig.PlotProperties.Title;
            }
            else
            {
                ChartTitle = null;
            }
            TitleSize = ChartConfig.PlotProperties.TitleSize;
        }

        protected virtual void ZoomExtents()
        {
            // Zooming to extents is ignored during recording.
            if (_logging.Status == DataLoggingStatus.Recording)
            {
                return;
            }
            ViewPortManager.AnimateZoomExtentsX(TimeSpan.FromMilliseconds(200));
        }

        protected virtual void ZoomIn()
        {
            if (_logging.Status == DataLoggingStatus.Recording)
            {
                return;
            }
            double min = SharedXVisibleRange.AsDoubleRange().Min;
            double max = SharedXVisibleRange.AsDoubleRange().Max;
            // Each end moves by half a step, so the width shrinks by one full step, e.g. 10..30
            // with step 4 becomes 12..28.
            double halfStep = ZoomStep / 2.0f;
            min = min + halfStep;
            max = max - halfStep;

            double timeMin = TimeMinimum;
            double timeMax = TimeMaximum;
            // If the step is at least the width (ZoomPercent of 100 or more), min meets or passes
            // max, so a tiny window just past min is used instead.
            if (max <= min)
            {
                max = min + 0.001; //pretty small
            }
            // Both ends are clamped to the logged time limits, so the window never shows time
            // outside TimeMinimum..TimeMaximum.
            if (min < timeMin)
            {
                min = timeMin;
            }
            if (max > timeMax)
            {
                max = timeMax;
            }

            SharedXVisibleRange = new DoubleRange(min, max);
        }

        protected virtual void ZoomOut()
        {
            if (_logging.Status == DataLoggingStatus.Recording)
            {
                return;
            }
            double min = SharedXVisibleRange.AsDoubleRange().Min;
            double max = SharedXVisibleRange.AsDoubleRange().Max;
            // Each end moves outward by half a step, e.g. 10..30 with step 4 becomes 8..32 before
            // clamping.
            double halfStep = ZoomStep / 2.0f;
            min = min - halfStep;
            max = max + halfStep;
            double timeMin = TimeMinimum;
            double timeMax = TimeMaximum;
            if (max <= min)
            {
                max = min + 0.001; //pretty small
            }
            if (min < timeMin)
            {
                min = timeMin;
            }
            if (max > timeMax)
            {
                max = timeMax;
            }

            SharedXVisibleRange = new DoubleRange(min, max);
        }

        public virtual void ShowProperties()
        {
            Properties();
        }

        protected virtual void Properties()
        {
            // Only an accepted dialog applies changes: InitPlot refreshes the title, the series
            // are reloaded with the new settings, and then every binding is refreshed.
            if (_dialogs.ShowChartProperties(ChartConfig))
            {
                InitPlot();
                LoadLoggedSeriesData();
                RaisePropertyChanged(string.Empty); //change all
            }
        }

        protected virtual void CursorLeft()
        {
            // The sign gives the direction; the size and meaning of one step belong to the
            // subclass's MoveCursor.
            MoveCursor(-1);
        }

        protected virtual void CursorRight()
        {
            MoveCursor(1);
        }

        protected virtual void PanLeft()
        {
            if (_logging.Status == DataLoggingStatus.Recording)
            {
                return;
            }

            double min = SharedXVisibleRange.AsDoubleRange().Min;
            double max = SharedXVisibleRange.AsDoubleRange().Max;

            // Both ends shift by a full step, but clamping only moves min, so near the left limit
            // the window narrows, e.g. limit 0, range 2..22, step 4 gives -2..18, clamped to
            // 0..18.
            min = min - ZoomStep;
            max = max - ZoomStep;

            double timeMin = TimeMinimum;
            double timeMax = TimeMaximum;
            if (max <= min)
            {
                max = min + 0.001; //pretty small
            }
            if (min < timeMin)
            {
                min = timeMin;
            }
            if (max > timeMax)
            {
                max = timeMax;
            }

            SharedXVisibleRange = new DoubleRange(min, max);
        }

        protected virtual void PanRight()
        {
            if (_logging.Status == DataLoggingStatus.Recording)
            {
                return;
            }

            double min = SharedXVisibleRange.AsDoubleRange().Min;
            double max = SharedXVisibleRange.AsDoubleRange().Max;

            // Mirror of PanLeft: near the right limit only max is clamped, so the window narrows
            // instead of sliding.
            min = min + ZoomStep;
            max = max + ZoomStep;

            double timeMin = TimeMinimum;
            double timeMax = TimeMaximum;
            if (max <= min)
            {
                max = min + 0.001; //pretty small
            }
            if (min < timeMin)
            {
                min = timeMin;
            }
            if (max > timeMax)
            {
                max = timeMax;
            }

            SharedXVisibleRange = new DoubleRange(min, max);
        }

        protected virtual void ToggleRollover()
        {
            // Goes through the property so the logging config is updated and both rollover
            // notifications are raised.
            RolloverEnabled = !RolloverEnabled;
        }

        protected virtual void ToggleTimeAxis()
        {
            // Goes through the property so the logging config is written and the notification is
            // raised.
            ShowTimeAxis = !ShowTimeAxis;
        }

        protected virtual void SplitHorizontal()
        {
            // The pattern check fails for null as well, and the commands below do nothing when the
            // layout item is not a chart.
            if ((LayoutItem != null) && (LayoutItem is ILoggingChart))
            {
                ILoggingChart chart = (LayoutItem as ILoggingChart);
                chart.SplitHorizontally();
                // Splitting changes whether more splits or a removal are allowed, so both flags
                // are raised again for the bound menu items.
                RaisePropertyChanged(nameof(CanSplit));
                RaisePropertyChanged(nameof(CanRemoveSplit));
            }
        }

        protected virtual void SplitVertical()
        {
            if ((LayoutItem != null) && (LayoutItem is ILoggingChart))
            {
                ILoggingChart chart = (LayoutItem as ILoggingChart);
                chart.SplitVertically();
                RaisePropertyChanged(nameof(CanSplit));
                RaisePropertyChanged(nameof(CanRemoveSplit));
            }
        }

        protected virtual void DeleteView()
        {
            if ((LayoutItem != null) && (LayoutItem is ILoggingChart))
            {
                ILoggingChart chart = (LayoutItem as ILoggingChart);
                // The notifications are raised after Delete returns.
                chart.Delete();
                RaisePropertyChanged(nameof(CanSplit));
                RaisePropertyChanged(nameof(CanRemoveSplit));
            }
        }

        protected virtual void RemoveSplit()
        {
            if ((LayoutItem != null) && (LayoutItem is ILoggingChart))
            {
                ILoggingChart chart = (LayoutItem as ILoggingChart);
                chart.RemoveSplit();
                RaisePropertyChanged(nameof(CanSplit));
                RaisePropertyChanged(nameof(CanRemoveSplit));
            }
        }


        /// <summary>
        /// For callers outside this class that changed the layout or LayoutItem and need the split
        /// flags re-read.
        /// </summary>
        public virtual void RefreshCanSplit()
        {
            RaisePropertyChanged(nameof(CanSplit));
            RaisePropertyChanged(nameof(CanRemoveSplit));
        }

        #endregion

        #region Abstract Functions---------------------------------------------------------------------------

        /// <summary>
        /// Hooks each concrete chart must implement; the commands and event handlers in this class
        /// call them.
        /// </summary>
        protected abstract DoubleRange FindYRangeLimits();

        protected abstract void MoveCursor(int posChange);

        protected abstract bool SurfaceCanInteract();

        protected abstract void DisposeChart();

        public abstract void StartLogging();

        public abstract void StopLogging();

        protected abstract void LoadLoggedSeriesData();

        protected abstract void OnLoadedLogFileChanged(LogFileEventArgs e);

        #endregion

        #region XAML Events----------------------------------------------------------------------------------

        public override void OnDispose()
        {
            // Disposal is handed entirely to the subclass.
            DisposeChart();
        }

        public override void OnLoaded()
        {
            // Loaded can fire again after Unloaded; _loadRequired limits InitPlot to the first
            // time.
            _isLoaded = true;
            if(_loadRequired == true)
            {
                InitPlot();
                _loadRequired = false;
            }
        }

        public override void OnUnloaded()
        {
            _isLoaded = false;
        }

        #endregion

        #region Logging Events-------------------------------------------------------------------------------

        override protected void OnNewDeviceLoaded(object sender, DeviceEventArgs e)
        {
            if (e.Device != null)
            {
                // InitPlot is run through the factory's dispatcher action rather than directly on
                // the thread that raised the event; events with no device are ignored.
                Core.Factory.RunDispatcherAction(() => 
                {
                    InitPlot(); //update legend;
                }
                );

            }
        }

        override protected void OnUnitsChanged(object sender, UnitsTypeEventArgs e)
        {
            // The base handler runs first, then every series is reloaded so the data reflects the
            // new units.
            base.OnUnitsChanged(sender, e);
            LoadLoggedSeriesData(); //easy to reload everything
        }

        override protected void OnLoggingConfigChanged(object sender, LoggingConfigEventArgs e)
        {
            base.OnLoggingConfigChanged(sender, e);
            // A config change may alter RolloverEnabled or ShowTimeAxis, which are read from that
            // config, so their bindings are refreshed.
            RaisePropertyChanged(nameof(ShowRollover));
            RaisePropertyChanged(nameof(ShowTimeAxis));
        }

        override protected void OnLoggingStarted(object sender, LoggingEventArgs e)
        {
            // The subclass switches to live mode first; ShowRollover is raised afterwards because
            // recording hides the rollover.
            StartLogging();
            RaisePropertyChanged(nameof(ShowRollover));
        }

        override protected void OnLoggingStopped(object sender, LoggingEventArgs e)
        {
            StopLogging();
            RaisePropertyChanged(nameof(ShowRollover));
        }

        override protected void OnLoggingFileLoaded(object sender, LogFileEventArgs e)
        {
            // The subclass takes in the new file before StopLogging runs, and ShowRollover is
            // refreshed last.
            OnLoadedLogFileChanged(e);

            StopLogging();
            RaisePropertyChanged(nameof(ShowRollover));
        }

        protected virtual void OnLoggedSeriesDataLoaded()
        {
            // Closes the waiting dialog keyed by the LoadLogFile type name with an OK result;
            // subclasses call this once their series data has loaded.
            Factory.Dialogs.CloseWaitingDialog(WaitingDialogTypes.LoadLogFile.ToString(), ButtonResult.OK);
        }

        #endregion
    }
}
