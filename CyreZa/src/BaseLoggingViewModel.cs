using System;
using CyreZa.Core;
using Prism.Mvvm;
using SciChart.Data.Model;

namespace CyreZa
{
    /// <summary>
    ///  Base class that handles UI shared properties across the Logging category.
    ///  Properties like the Chart Title, shared X Visible Range logic along with the Recording
    ///  status are hanlded here to be reused by sub-classes.
    /// </summary>
    public abstract class BaseLoggingViewModel : BindableBase, IDisposable
    {
        #region Static Properties

        /// <summary>
        /// Static, so every logging view shares one range. It is initialised once from the logger's
        /// live window, ending at time 0.
        /// </summary>
        private static DoubleRange _sharedXVisibleRange = new DoubleRange(-Factory.DataLogger.LiveVisibleRange, 0);
        /// <summary>
        /// The lock is per instance, so it does not serialise writes to the static range across
        /// instances.
        /// </summary>
        private readonly object _rangeLock = new object();

        /// <summary>
        /// The slice position and dragging flag are static, so all instances read and write the
        /// same cursor state.
        /// </summary>
        private static double _slicePosition = 0;
        /// <summary>
        /// The per-instance copy is what the binding reads. Broadcast handlers keep it in step with
        /// the static range.
        /// </summary>
        private DoubleRange _xVisibleRange;
        private static bool _draggingSlice = false;

        #endregion

        #region Fields

        protected readonly ApplicationController? _appController;
        protected readonly DataLogging? _logging;

        private string? _chartTitle;
        private int _titleSize;

        private bool _isRecording;
        private bool disposed;
        protected bool _isLoaded;
        #endregion

        #region Properties

        /// <summary>
        ///  Public Chart Title string.
        /// </summary>
        public string? ChartTitle
        {
            get { return _chartTitle; }
            set { SetProperty(ref _chartTitle, value); }
        }

        /// <summary>
        /// Public Title Size integer.
        /// </summary>
        public int TitleSize
        {
            get { return _titleSize; }
            set { SetProperty(ref _titleSize, value); }
        }

        /// <summary>
        /// Lower clamp bound for the range. Without a loaded log of positive duration,
        /// double.MinValue leaves the lower end unclamped.
        /// </summary>
        public double TimeMinimum
        {
            get
            {
                if (_logging.LoadedLogFile != null && _logging.LoadedLogFile.Duration > 0)
                {
                    return _logging.LoadedLogFile.Data.StartTime;
                }
                return double.MinValue;
            }
        }

        public double TimeMaximum
        {
            get
            {
                if (_logging.LoadedLogFile != null && _logging.LoadedLogFile.Duration > 0)
                {
                    return _logging.LoadedLogFile.Data.EndTime;
                }
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Public shared X Visible Range
        /// 
        /// HINT:
        /// This range corresponds to the actual portion of the chart/graph that is currently visible for all charts that are
        /// bound and listening to this property. The chart/graph can be panned along the timeline by assigning different 
        /// MinimumTime and MaximumTime to this range in any of the instance of child classes, with all charts that have
        /// access to this range reflecting the change.
        /// In the case if any child class instance of this abstract class is assigned a different Range, it is responsible for
        /// updating the SharedXVisibleRange property by calling RaisePropertyChanged() and then update the static _sharedXVisibleRange
        /// and raising SharedXVisibleRangeChanged event that will notify all instances of child classes.
        /// </summary>
        public DoubleRange SharedXVisibleRange
        {
            get
            {
                return _xVisibleRange;
            }
            set
            {
                // Changes are ignored while unloaded or during live logging, so a chart cannot pan
                // the range while recording.
                if (!_isLoaded || _logging.Status == DataLoggingStatus.Recording)
                    return;

                // Clamped to the log's time span. For example, a requested range of -5..300 on a
                // 0..120 log becomes 0..120.
                DoubleRange s = value.AsDoubleRange();
                s.SetMinMax(
                    Math.Max(s.Min, TimeMinimum),
                    Math.Min(s.Max, TimeMaximum)
                    );

                lock (_rangeLock)
                {
                    _xVisibleRange = s;

                    _sharedXVisibleRange = s;
                    RaisePropertyChanged("SharedXVisibleRange");
                    // This instance is the sender, so its own handler skips it while every other
                    // instance copies the range.
                    SharedXVisibleRangeChanged?.Invoke(this, _xVisibleRange);
                }

            }
        }

        /// <summary>
        /// Public shared X Visible Range SlicePosition double variable.
        /// </summary>
        public double SlicePosition
        {
            get
            {
                return _slicePosition;
            }
            set
            {
                // Ignored during logging and when the value is unchanged, so the event is not
                // raised again for the same cursor.
                if (_logging.Status != DataLoggingStatus.Recording && _slicePosition != value)
                {
                    SetProperty(ref _slicePosition, value);
                    SlicePositionChanged?.Invoke(this, new SlicePositionEventArgs(_slicePosition));
                }
            }
        }

        /// <summary>
        /// Public shared X Visible Range DraggingSlice bool variable.
        /// </summary>
        public bool DraggingSlice
        {
            get
            {
                return _draggingSlice;
            }
            set
            {
                // Writes the static flag, but only this instance raises a change notification.
                SetProperty(ref _draggingSlice, value);

            }
        }

        /// <summary>
        /// Public bool variable IsRecording.
        /// </summary>
        public bool IsRecording {
            get { return _isRecording; }
            set {
                if (SetProperty(ref _isRecording, value))
                {
                        RaisePropertyChanged("NotRecording");
                }
            }
        }

        /// <summary>
        /// Public bool NotRecording property that is the inverse of IsRecording.
        /// </summary>
        public bool NotRecording
        {
            get
            { return !_isRecording; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Base constructor
        /// 
        /// HINT:
        /// Registering to NewDeviceLoaded from ApplicationController and the static events SharedXVisibleRangeChanged
        /// and SlicePositionChanged. Also when sub-classes are instantiated the registration is done from them by calling
        /// this base constructor.
        /// Since these events are responsible for propagating changes of units, time range and time pointers they are critical
        /// for the whole Logging lifetime.
        /// </summary>
        public BaseLoggingViewModel()
        {
            _appController = Factory.AppController;
            _logging = Factory.DataLogger;
            // Each new instance starts from the current shared range.
            _xVisibleRange = _sharedXVisibleRange;
            _appController.NewDeviceLoaded += OnNewDeviceLoaded;

            // Static events hold a reference to this instance until Dispose unsubscribes, so an
            // undisposed instance stays alive.
            SharedXVisibleRangeChanged += OnSharedXVisibleRangeChanged;
            SlicePositionChanged += OnSlicePositionChanged;

            _logging.LoggingStarted += OnLoggingStarted;
            _logging.LoggingStopped += OnLoggingStopped;
            _logging.Config.LoggingConfigChanged += OnLoggingConfigChanged;
            _logging.LogFileLoaded += OnLoggingFileLoaded;

            Factory.Units.UnitsChanged += OnUnitsChanged;

            // The static position already starts at 0, so this assignment normally raises nothing
            // because of the equality check.
            SlicePosition = 0;
        }

        #endregion

        #region SharedXVisibleRangeChanged EventHandler / call

        
        /// <summary>
        /// Implementation of IDisposable.
        /// </summary>
        public void Dispose()
        {
            // Unhooks everything the constructor added, then gives subclasses a chance to clean
            // up. The flag makes repeat calls do nothing.
            if(!disposed)
            {
                _appController.NewDeviceLoaded -= OnNewDeviceLoaded;
                SharedXVisibleRangeChanged -= OnSharedXVisibleRangeChanged;
                SlicePositionChanged -= OnSlicePositionChanged;

                _logging.LoggingStarted -= OnLoggingStarted;
                _logging.LoggingStopped -= OnLoggingStopped;
                _logging.Config.LoggingConfigChanged -= OnLoggingConfigChanged;
                _logging.LogFileLoaded -= OnLoggingFileLoaded;

                Factory.Units.UnitsChanged -= OnUnitsChanged;

                OnDispose();
                disposed = true;
            }
        }

        /// <summary>
        /// Public shared X Visible Range SharedXVisibleRangeChanged event.
        /// </summary>
        public static event EventHandler<DoubleRange>? SharedXVisibleRangeChanged;

        /// <summary>
        /// Public virtual OnDispose mehtod to be inherited by child classes.
        /// </summary>
        public virtual void OnDispose()
        {
        }

        /// <summary>
        /// Protected virtual method OnNewDeviceLoaded event handler to be used by child classes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnNewDeviceLoaded(object? sender, DeviceEventArgs e)
        {
        }

        /// <summary>
        /// Protected virtual method OnUnitsChaned event hanlder to be used by child classes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnUnitsChanged(object? sender, UnitsTypeEventArgs e)
        {
        }

        /// <summary>
        /// Protected virtual method OnLoggingConfig event handler to be used by child classes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnLoggingConfigChanged(object? sender, LoggingConfigEventArgs e)
        {
            // Forwards each changed config property name, so bindings with matching names on
            // subclasses refresh.
            foreach (String p in e.PropertiesChanged)
            {
                RaisePropertyChanged(p);
            }
        }

        /// <summary>
        /// Protected virtual method OnLoggingStopped event handler to be used by child classes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnLoggingStopped(object? sender, LoggingEventArgs e)
        {
            RaisePropertyChanged("SlicePosition");
            RaisePropertyChanged("SharedXVisibleRange");
        }

        /// <summary>
        /// Protected virtual method OnLoggingStarted event handler to be used by child classes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnLoggingStarted(object? sender, LoggingEventArgs e)
        {
        }

        /// <summary>
        /// Proteted virtual method OnLoggingFileLoaded event handler to be used by child classes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnLoggingFileLoaded(object sender, LogFileEventArgs e)
        {
            RaisePropertyChanged("SlicePosition");
            RaisePropertyChanged("SharedXVisibleRange");
        }

        /// <summary>
        /// Protected virtual method OnSlicePositionChanged presumed event hanlder.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnSlicePositionChanged(object? sender, SlicePositionEventArgs e)
        {
            // The first handler to receive the shared event args pushes the cursor time to the
            // logger; the Handled flag stops later instances from writing it again.
            if (!e.Handled)
            {
                _logging.CursorTime = (float)SlicePosition;
                e.Handled = true;
            }
            // The sender already notified its own binding through SetProperty, so only the other
            // instances refresh here.
            if (sender != this)
            {
                RaisePropertyChanged("SlicePosition");
            }
        }

        /// <summary>
        /// Protected virtual method OnSharedXVisibleRangeChanged event handler to be used by child classes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnSharedXVisibleRangeChanged(object? sender, DoubleRange e)
        {
            // HINT
            // This method is used as the handler for the SharedXVisibleRangeChanged event. Once that event is triggered
            // it means that one of the child class instances has raised the event and all other instances will need to
            // change their SharedXVisibleRange to reflect the same range across the Logging lifetime.
            if (sender != this)
            {
                _xVisibleRange = e;
                _sharedXVisibleRange = e;
                RaisePropertyChanged("SharedXVisibleRange");
            }
        }

        /// <summary>
        /// Public shared X Visible Range SetVisibleRange method.
        /// </summary>
        /// <param name="range"></param>
        public static void SetVisibleRange(DoubleRange range)
        {
            // The sender is null, so every instance, including any that set the range, copies it.
            // No clamping applies here.
            SharedXVisibleRangeChanged?.Invoke(null, range);
        }

        /// <summary>
        /// Public shared X Visible Range GetVisibleRange method.
        /// </summary>
        public static DoubleRange GetVisiblieRange()
        {
            return _sharedXVisibleRange;
        }

        /// <summary>
        /// Public shared X Visible Range RequestSlicePosition method.
        /// </summary>
        /// <param name="requester"></param>
        /// <param name="time"></param>
        public static void RequestSlicePosition(object? requester, double time)
        {
            // Times outside 0..Seconds are silently ignored. Unlike the SlicePosition setter, this
            // is not blocked during logging.
            if (time >= 0 && time <= Factory.DataLogger.Seconds)
            {
                _slicePosition = time;
                SlicePositionChanged?.Invoke(requester, new SlicePositionEventArgs(_slicePosition));
            }
        }

        /// <summary>
        /// Public shared X Visible Range SlicePositionChanged event.
        /// </summary>
        public static event EventHandler<SlicePositionEventArgs>? SlicePositionChanged;

        #endregion

        public virtual void OnLoaded()
        {
            _isLoaded = true;
        }

        public virtual void OnUnloaded()
        {
            _isLoaded = false;
        }

    }
}
