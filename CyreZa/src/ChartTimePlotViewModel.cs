/*
 * Drives a time-based chart of logged values. InitPlot rebuilds one line series per configured Y
 * runtime under _linesLock, then either starts live streaming or loads the stored log. During
 * recording each series is a FIFO buffer fed by its data provider. StopLogging pauses the
 * providers and reloads the full history from the loaded log file, converting stored base or raw
 * values to display values. The cursor steps between samples of the highest-resolution series, and
 * only when recording is off and lines exist. A newly loaded log file re-runs InitPlot on the
 * dispatcher.
 */
using Prism.Commands;
using SciChart.Charting;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Data.Model;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using Valvario.Common;
using CyreZa.Core;
using static CyreZa.Core.Factory;
namespace CyreZa
{
    public class ChartTimePlotViewModel : BaseChartViewModel
    {
        /// <summary>
        /// Set by DisposeChart so the lines are disposed only on its first call.
        /// </summary>
        private bool disposed;
        
        /// <summary>
        /// Readonly and changed only in place with Clear and Add, so anything bound to this
        /// instance sees every rebuild.
        /// </summary>
        private readonly ObservableCollection<ValvarioRenderableLineSeries> _valvarioRenderableLines;
        public ObservableCollection<ValvarioRenderableLineSeries> ValvarioRenderableLines
        {
            get => _valvarioRenderableLines;
        }

        /// <summary>
        /// Tells the base class this chart plots values against time.
        /// </summary>
        public override bool IsTimePlot => true;

        /// <summary>
        /// Guards ValvarioRenderableLines while lines are disposed, rebuilt or refilled from the
        /// log file.
        /// </summary>
        private readonly object _linesLock = new object();

        public ChartTimePlotViewModel(IDialogs dialogs) : base(dialogs)
        {
            _valvarioRenderableLines = new ObservableCollection<ValvarioRenderableLineSeries>();
        }

        /// <summary>
        /// Set up plot series
        /// </summary>
        public override void InitPlot()
        {
            // Without a config or plot properties the method returns before touching the existing
            // lines, so the previous series stay in place.
            if (ChartConfig == null)
                return;
            if (ChartConfig.PlotProperties == null)
                return;

            // Chart stuff    
            if(ChartConfig.PlotProperties.ShowTitle)
                ChartTitle = ChartConfig.PlotProperties.Title;
            else
                ChartTitle = "";

            // Each old line is disposed before the list is cleared, so no old series outlives the
            // rebuild.
            lock (_linesLock)
            {
                // Clear all lines
                foreach (var line in ValvarioRenderableLines)
                {
                    line.Dispose();
                }
                ValvarioRenderableLines.Clear();
            }

            TitleSize = ChartConfig.PlotProperties.TitleSize;
            double lowerYLimit = ChartConfig.PlotProperties.YMin;
            double upperYLimit = ChartConfig.PlotProperties.YMax;
            // Starts from the configured limits; in auto mode LoadLoggedSeriesData later replaces
            // this with the range found in the data.
            AxisYVisibleRange = new DoubleRange(lowerYLimit, upperYLimit);

            // Data series properties
            var newRenderableSeriesList = new ObservableCollection<IRenderableSeriesViewModel>();

            var deviceName = _logging.LoadedLogFile?.TargetDeviceName;
            if (_logging.Status == DataLoggingStatus.Recording)
                deviceName = _appController.CurrentDevice?.DeviceType.ToString();
            else if (_appController.CurrentAppState == ApplicationStates.CanStudioOpen)
                deviceName = "_CanStudio_";

            lock (_linesLock)
            {
                // One series per entry in RuntimesY; entries for which CreateViewModelSeries
                // returns null are skipped, so the chart can hold fewer lines than configured.
                foreach (var runtimeRef in ChartConfig.PlotProperties.RuntimesY)
                {
                    // Create new series, and add it to RenderableSeriesCollection
                    var vmSeries = ValvarioRenderableLineSeries.CreateViewModelSeries(runtimeRef);
                    if (vmSeries != null)
                    {
                        vmSeries.RenderableSeriesViewModel.StyleKey = "LoggingLineSeriesStyle" ;
                        ValvarioRenderableLines.Add(vmSeries);
                        newRenderableSeriesList.Add(vmSeries.RenderableSeriesViewModel);
                    }
                }
            }

            // A new collection is assigned rather than the old one edited, so the surface receives
            // the whole set of series in one property change.
            RenderableSeriesCollection = newRenderableSeriesList;

            RaisePropertyChanged(nameof(ValvarioRenderableLines));

            RaisePropertyChanged(nameof(SharedXVisibleRange));

            // Live recording switches the new series into FIFO streaming; otherwise they are
            // filled from the loaded log file.
            if (_logging.Status == DataLoggingStatus.Recording)
            {
                StartLogging();
            }
            else
            {
                LoadLoggedSeriesData();
            }

            RaisePropertyChanged(nameof(AxisYRangeMode));
            RaisePropertyChanged(nameof(AxisYVisibleRange));

        }


        /// <summary>
        /// Interaction is refused while recording, because the data is still scrolling, and when
        /// there are no lines to move a cursor over.
        /// </summary>
        protected override bool SurfaceCanInteract()
        {
            if (_logging.Status == DataLoggingStatus.Recording)
                return false;

            if (ValvarioRenderableLines.Count < 1)
                return false;

            return true;
        }

        protected override DoubleRange FindYRangeLimits()
        {
            // Custom mode returns the configured limits as they are; only auto mode scans the
            // data.
            if (ChartConfig.PlotProperties.YAxisRangeMode == AxisRangeModes.Custom)
                return new DoubleRange(ChartConfig.PlotProperties.YMin, ChartConfig.PlotProperties.YMax);
            else
            {
                // The scan runs only when the first line already has a value. Otherwise an empty
                // DoubleRange is returned.
                if (ValvarioRenderableLines.Count > 0 && ValvarioRenderableLines[0].DataSeries.LatestYValue != null)
                {
                    float yMin = float.MaxValue;
                    float yMax = float.MinValue;

                    foreach (var series in ValvarioRenderableLines)
                    {
                        // Lines with no value yet are left out. For example, one line spanning
                        // -2..5 and another spanning 0..8 give a range of (-2, 8).
                        if(series.DataSeries.LatestYValue != null)
                        {
                            yMin = Math.Min((float)series.DataSeries.YMin, yMin);
                            yMax = Math.Max((float)series.DataSeries.YMax, yMax);
                        }
                    }
                    return new DoubleRange(yMin, yMax);
                }
                else
                    return new DoubleRange();
            }
        }

        /// <summary>
        /// Keep x in bounds, then update the model
        /// </summary>
        /// <param name="time">time, in seconds.</param>
        public void SetCursorPosition(float time)
        {
            // LimitToRange gets 0 and the current log length in seconds as its bounds before the
            // slice moves.
            SlicePosition = time.LimitToRange(0, _logging.Seconds);
        }

        /// <summary>
        /// Change the position of the vertical slice cursor on a chart.
        /// If negative, then decrement, else increment.
        /// </summary>
        /// <param name="posChange"></param>
        protected override void MoveCursor(int posChange)
        {
            // Stops early while recording or when there are no lines, the same rule the surface
            // uses for interaction.
            if (SurfaceCanInteract() == false)
                return;

            // Find the chart with the highest data rate.
            var loggingDataSeries = Factory.DataLogger.LoadedLogData?.TryGetDataSeries(ValvarioRenderableLineSeries.FindHighestResolutionSeries(ValvarioRenderableLines)?.SeriesRuntime?.Abbreviation);
            if (loggingDataSeries is null)
                return;
            // find its x position that is > SlicePosition
            int newPos = 0;
            var time = loggingDataSeries.GetAllXPoints();
            // Finds the first sample at or after the slice and offsets its index by posChange.
            // With times 0, 0.1, 0.2, 0.3 and the slice at 0.15, index 2 is found, so +1 lands on
            // 0.3 and -1 lands on 0.1. If no sample reaches the slice, newPos stays 0.
            for(int i = 0; i < time.Length; ++i)
            {
                if(time[i] >= SlicePosition)
                {
                    newPos = i = i += posChange;
                    break;
                }
            }

            // Keeps the index inside the array after the offset, so stepping past either end stops
            // at the first or last sample.
            newPos = newPos.LimitToRange(0, time.Length - 1);

            if(newPos >= 0)
            {
                SlicePosition = time[newPos];
            }
        }

        //========================================================================
        // Real Time Streaming Data
        //========================================================================

        public override void StartLogging()
        {
            IsRecording = true;
            ShowLiveValues = true;
            // In auto mode the backing field is reset without a notification; the range change is
            // raised once at the end of this method.
            if (ChartConfig.PlotProperties.YAxisRangeMode == AxisRangeModes.Auto)
                _axisYVisibleRange = new DoubleRange();

            foreach (var lineSeries in ValvarioRenderableLines)
            {
                // The FIFO holds LiveVisibleRange × GaugeRefreshRate points. For example, 10 × 20
                // gives 200 points, and older points drop out as new ones are appended.
                lineSeries.DataSeries.FifoCapacity = (int)(_logging.LiveVisibleRange * AppConfig.GaugeRefreshRate);
                lineSeries.DataSeries.Clear(false);
                // Each buffer is emptied first, so streaming starts from a blank series.
                lineSeries.DataProvider.ResumeUpdates();
            }

            RaisePropertyChanged(nameof(AxisYRangeMode));
            RaisePropertyChanged(nameof(AxisYVisibleRange));
        }

        public override void StopLogging()
        {
            // Providers are paused first so no live point lands in a series while it is refilled
            // from the file.
            IsRecording = false;
            ShowLiveValues = false;
            RaisePropertyChanged(nameof(AxisYRangeMode));

            foreach (var lineSeries in ValvarioRenderableLines)
            {
                lineSeries.DataProvider.PauseUpdates();
            }

            // Once streaming stops, the chart switches to the full recorded history.
            LoadLoggedSeriesData();
        }

        //========================================================================
        // History Data Viewing
        //========================================================================


        /// <summary>
        /// Loads the data for all the series visible in this chart to its dedicated series.
        /// </summary>
        protected override void LoadLoggedSeriesData()
        {
            // Don't bother loading while recording, or if not visible.
            if (IsRecording)
                return;

            // If the view is not loaded, the load is marked as pending and nothing else happens.
            if (_isLoaded == false)
            {
                _loadRequired = true;
                return;
            }

            var logFileData = Factory.DataLogger.LoadedLogData;

            // Chart redraws are suspended while every series is refilled, so the surface redraws
            // once and not after each appended point.
            using (_customViewPortManager?.ChartSurface?.SuspendUpdates()) 
            {
                lock (_linesLock)
                {
                    foreach (var lineSeries in ValvarioRenderableLines)
                    {
                        lineSeries.DataProvider.PauseUpdates();
                        // FifoCapacity is set to null so the whole log fits; a FIFO size left over
                        // from live streaming would drop older samples.
                        lineSeries.DataSeries.FifoCapacity = null;
                        lineSeries.DataSeries.Clear(false);
                        // FindRuntime runs before SeriesRuntime is read, so a line can only be
                        // filled when its runtime can be found.
                        lineSeries.RuntimeReference?.FindRuntime();

                        if (lineSeries.SeriesRuntime != null && logFileData != null)
                        {
                            var newData = logFileData?.TryGetDataSeries(lineSeries?.SeriesRuntime?.Abbreviation);
                            if (newData != null)
                            {
                                var timeData = newData.GetAllXPoints();
                                var yPoints = newData.GetAllYPoints();
                                // Only indexes present in both arrays are used, so a shorter Y or
                                // time array limits the number of points.
                                var length = Math.Min(timeData.Length, yPoints.Length);
                                for (int i = 0; i < length; ++i)
                                {
                                    // NaN samples are skipped, leaving a gap between the points on
                                    // either side.
                                    if (!float.IsNaN((yPoints[i])))
                                    {
                                        var dispVal = yPoints[i];

                                        if (lineSeries?.SeriesRuntime != null)
                                        {
                                            // Stored base or raw values are converted to display
                                            // units through the line's runtime; any other stored
                                            // type is drawn as it is. If a conversion yields null,
                                            // 0 is drawn.
                                            if (newData.StoredDataType == LoggedDataTypes.BaseValues)
                                                dispVal = (float)(lineSeries?.SeriesRuntime?.GetDisplayValueFromBase(yPoints[i]) ?? 0);
                                            else if (newData.StoredDataType == LoggedDataTypes.RawValues)
                                                dispVal = (float)(lineSeries?.SeriesRuntime?.GetDisplayValueFromRaw(yPoints[i]) ?? 0);
                                        }
                                        lineSeries.DataSeries.Append(timeData[i], dispVal);
                                    }
                                }
                            }
                        }
                    }

                    // Recomputed under the lock after every line is filled, so auto mode sees the
                    // complete data.
                    AxisYVisibleRange = FindYRangeLimits();
                }

                RaisePropertyChanged(nameof(AxisYVisibleRange));
            }

            OnLoggedSeriesDataLoaded();
            RaisePropertyChanged(nameof(ValvarioRenderableLines));
        }

        //========================================================================
        // Housekeeping
        //========================================================================

        protected override void DisposeChart()
        {
            // The flag makes repeated calls harmless; the lines are disposed and cleared only
            // once.
            if (!disposed)
            {
                if (ValvarioRenderableLines != null)
                {
                    lock (_linesLock)
                    {
                        // Clear all lines
                        foreach (var line in ValvarioRenderableLines)
                        {
                            line.Dispose();
                        }
                        ValvarioRenderableLines.Clear();
                    }
                }
                disposed = true;
            }

        }


        protected override void OnLoadedLogFileChanged(LogFileEventArgs e)
        {
            if (e.LogFile != null)
            {
                // A null log file is ignored; otherwise the whole plot is rebuilt through the
                // dispatcher.
                Factory.RunDispatcherAction(() => InitPlot());
            }
        }
    }
}
