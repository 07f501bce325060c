/*
 * Wraps one chart line (either a directly built FastLineRenderableSeries or a
 * LineRenderableSeriesViewModel) together with its float XyDataSeries and a RuntimeReference, and
 * exposes bindable text, colour and visibility values for the UI. The two static factories build
 * the wrapper, give it a colour and subscribe it to the runtime's PropertiesChanged event. The
 * view-model factory also attaches a SeriesDataProvider whose callback appends batches of points.
 * Stroke changes are pushed to whichever renderable is present through the dispatcher. Runtime
 * events and the static SlicePositionChanged event raise property-change notifications, and
 * Dispose removes those subscriptions.
 */
using CyreZa.Core;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using CyreZa.Core.Languages;
using Valvario.Common;
using Colors = System.Windows.Media.Colors;

namespace CyreZa
{
    /// <summary>
    /// Custom object which adapts IRenderableSeries for CyreZa chart.
    /// The IRenderableSeries is the actual line series object.
    /// </summary>
    public class ValvarioRenderableLineSeries : Prism.Mvvm.BindableBase, IDisposable
    {
        /// <summary>
        /// Private fields
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Text from StringsGeneral.RuntimeNoData, read once in the constructor; LogValue compares
        /// its result against this text to decide when the value colour should turn grey.
        /// </summary>
        private readonly string _noData;
        private Color _stroke;
        private Color _valueColour;
        /// <summary>
        /// The setter also raises IsVisible, because IsVisible falls back to this view model when
        /// RenderableSeries is null.
        /// </summary>
        public IRenderableSeriesViewModel RenderableSeriesViewModel { get => _renderableSeriesViewModel;
            set
            {
                SetProperty(ref _renderableSeriesViewModel, value);
                RaisePropertyChanged(nameof(IsVisible));
            }
        }
        public IRenderableSeries RenderableSeries { get => _renderableSeries;
            set
            {
                SetProperty(ref _renderableSeries, value);
                RaisePropertyChanged(nameof(IsVisible));
            }
        }
        /// <summary>
        /// The setter raises SeriesName because SeriesName is read straight from this data series.
        /// OnDataUpdated writes through the backing field instead.
        /// </summary>
        public IXyDataSeries<float, float> DataSeries { get => _dataSeries;
            set
            {
                SetProperty(ref _dataSeries, value);
                RaisePropertyChanged(nameof(SeriesName));
            }
        }
        public RuntimeReference RuntimeReference { get => _runtimeReference;
            set
            {
                SetProperty(ref _runtimeReference, value);
            }
        }

        /// <summary>
        /// Null when either RuntimeReference or its Runtime is null; most members below check for
        /// this before using it.
        /// </summary>
        public IRuntime SeriesRuntime => RuntimeReference?.Runtime;
        public SeriesDataProvider DataProvider { get; set; }
        /// <summary>
        /// SetStrokeColour is called even when SetProperty finds the value unchanged, so assigning
        /// the same colour still repaints the renderable.
        /// </summary>
        public Color Stroke { get => _stroke;
            set 
            {
                SetProperty(ref _stroke, value);
                SetStrokeColour(Stroke);
            }
        }
        public Color ValueColour { get => _valueColour;
            set
            {
                SetProperty(ref _valueColour, value);
            }
        }

        /// <summary>
        /// The getter has a side effect: it sets ValueColour. With no runtime it returns the
        /// no-data text. While the data logger is recording it returns the live display string;
        /// otherwise it returns the logged value string. A result equal to the no-data text makes
        /// ValueColour grey; any other result copies Stroke.
        /// </summary>
        public string LogValue
        {
            get
            {
                string valueString;

                if (SeriesRuntime == null)
                {
                    valueString = _noData;
                }
                else if (Factory.DataLogger.Status == CyreZa.Core.DataLoggingStatus.Recording)
                {
                    valueString = SeriesRuntime.DisplayValueString;
                }
                else
                {
                    valueString = SeriesRuntime.GetLoggedValueString(true);
                }

                if (valueString == _noData)
                {
                    ValueColour = Colors.Gray;
                }
                else
                {
                    ValueColour = Stroke;
                }

                return valueString;
            }
        }

        /// <summary>
        /// Holds the string most recently returned by LiveValue.
        /// </summary>
        string _lastLiveValue = "";
        /// <summary>
        /// Unlike LogValue, this ignores the logging status and always shows the runtime's display
        /// string, or the no-data text when there is no runtime.
        /// </summary>
        public string LiveValue
        {
            get
            {
                string valueString = _noData;

                if (SeriesRuntime != null)
                {
                    valueString = SeriesRuntime.DisplayValueString;
                }

                _lastLiveValue = valueString;

                return valueString;
            }
        }

        string _lastLiveValueColour = "";
        public string LiveValueColour
        {
            get
            {
                // Opaque white is returned when there is no runtime.
                string valueColourStr = "#FFFFFFFF";

                if (SeriesRuntime != null)
                {
                    valueColourStr = SeriesRuntime.ValueColour;
                }

                _lastLiveValueColour = valueColourStr;

                return valueColourStr;
            }
        }

        /// <summary>
        /// RenderableSeries takes priority over the view model. With neither set, the getter
        /// returns false and the setter changes nothing but still raises the notification.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                if (RenderableSeries != null)
                {
                    return RenderableSeries.IsVisible;
                }
                else if (RenderableSeriesViewModel != null)
                {
                    return RenderableSeriesViewModel.IsVisible;
                }

                return false;
            }
            set
            {
                if (RenderableSeries != null)
                {
                    RenderableSeries.IsVisible = value;
                }
                else if (RenderableSeriesViewModel != null)
                {
                    RenderableSeriesViewModel.IsVisible = value;
                }

                RaisePropertyChanged(nameof(IsVisible));
            }
        }

        /// <summary>
        /// Null whenever DataSeries is null.
        /// </summary>
        public string SeriesName => DataSeries?.SeriesName;

        public ValvarioRenderableLineSeries()
        {
            _noData = StringsGeneral.RuntimeNoData;
            // Both renderables are still null here, so the stroke action that this assignment
            // queues finds nothing to update.
            Stroke = Colors.DarkGray;

            // This subscribes to a static event; Dispose is where it is removed.
            BaseLoggingViewModel.SlicePositionChanged += BaseLoggingViewModel_SlicePositionChanged;
        }

        ~ValvarioRenderableLineSeries()
        {
            // The disposed flag makes this a no-op if Dispose has already run.
            Dispose();
        }

        /// <summary>
        /// Creates line series from runtime reference.
        /// </summary>
        /// <param name="runtimeReference"></param>
        public static ValvarioRenderableLineSeries CreateNormalSeries(RuntimeReference runtimeReference)
        {
            if (runtimeReference == null)
            {
                return null;
            }

            // Called before any runtime-derived value, such as LabelWithUnits, Colour or
            // SeriesRuntime, is read below.
            runtimeReference.FindRuntime();

            // Creates the series data
            var valvarioSeries = new XyDataSeries<float, float>
            {
                SeriesName = runtimeReference.LabelWithUnits
            };

            // Creates the line series and assigns the data
            var valvarioLinePlotting = new FastLineRenderableSeries
            {
                DataSeries = valvarioSeries,
                StrokeThickness = 1
            };

            // The property setters run in initializer order, each raising its own notifications.
            // Only RenderableSeries is set, so the view-model path stays null.
            ValvarioRenderableLineSeries newSeries = new()
            {
                DataSeries = valvarioSeries,
                RenderableSeries = valvarioLinePlotting,
                RuntimeReference = runtimeReference
            };

            // A colour string with no data falls back to dark grey. An invalid string is handled
            // later by SetSeriesColour(string), which logs the error and uses white.
            var newColour = runtimeReference.Colour;
            if (!newColour.HasData())
            {
                newColour = "#FF303030";
            }
            newSeries.SetSeriesColour(newColour);

            // Here the runtime subscription also requires a non-null SeriesName, that is, a
            // non-null LabelWithUnits. The view-model factory checks only the runtime.
            if (newSeries.SeriesName != null && newSeries.SeriesRuntime != null)
            {
                newSeries.SeriesRuntime.PropertiesChanged += newSeries.OnRuntimePropertiesChanged;
            }

            return newSeries;
        }

        /// <summary>
        /// Creates line series from runtime reference. Uses view model IRenderableSeriesViewModel series which are better 
        /// performant for large number of data points.
        /// </summary>
        /// <param name="runtimeReference"></param>
        public static ValvarioRenderableLineSeries CreateViewModelSeries(RuntimeReference runtimeReference)
        {
            if (runtimeReference == null)
            {
                return null;
            }

            runtimeReference.FindRuntime();

            // Creates the series data
            var valvarioSeries = new XyDataSeries<float, float>
            {
                SeriesName = runtimeReference.LabelWithUnits
            };

            // Creates the line series and assigns the data
            var valvarioLinePlotting = new LineRenderableSeriesViewModel
            {
                DataSeries = valvarioSeries,
                StrokeThickness = 1
            };

            // The provider is built from the runtime that FindRuntime has just resolved. It is
            // stored on the series, and its update callback is OnDataUpdated.
            var runtimeDataProvider = new SeriesDataProvider(runtimeReference.Runtime);

            ValvarioRenderableLineSeries newSeries = new()
            {
                DataSeries = valvarioSeries,
                RenderableSeriesViewModel = valvarioLinePlotting,
                RuntimeReference = runtimeReference,
                DataProvider = runtimeDataProvider
            };

            // Subscribe data update callback
            runtimeDataProvider.SubscribeUpdates(newSeries.OnDataUpdated);

            var newColour = runtimeReference.Colour;
            if (!newColour.HasData())
            {
                newColour = "#FF303030";
            }
            newSeries.SetSeriesColour(newColour);

            // Without a runtime, colour and label changes are not tracked, because
            // OnRuntimePropertiesChanged reads SeriesRuntime without a null check.
            if (newSeries.SeriesRuntime != null)
            {
                newSeries.SeriesRuntime.PropertiesChanged += newSeries.OnRuntimePropertiesChanged;
            }

            // Close parent on viewmodel destroy
            runtimeDataProvider.ParentSeries = newSeries;

            return newSeries;
        }

        /// <summary>
        /// Finds the series with the highest sampling rate. The X axis of the sim is then attached to this. 
        /// </summary>
        /// <param name="seriesList"></param>
        /// <returns></returns>
        public static ValvarioRenderableLineSeries FindHighestResolutionSeries(ICollection<ValvarioRenderableLineSeries> seriesList)
        {
            // Returns the entry whose data series has the most X values. A null or empty
            // collection gives null. The comparison is strict, so ties keep the earlier entry:
            // counts 10, 30, 30 select the second. Every entry needs a non-null DataSeries.
            if (seriesList == null)
            {
                return null;
            }

            if (seriesList.Count == 0)
            {
                return null;
            }

            var highestSeries = seriesList.First();

            foreach (var series in seriesList)
            {
                if (series.DataSeries.XValues.Count > highestSeries.DataSeries.XValues.Count)
                {
                    highestSeries = series;
                }
            }

            return highestSeries;
        }

        /// <summary>
        /// Same selection as the overload above, applied to SciChart's own renderable series. Ties
        /// again keep the first entry found.
        /// </summary>
        public static IRenderableSeries FindHighestResolutionSeries(ObservableCollection<IRenderableSeries> seriesCollection)
        {
            if (seriesCollection == null)
            {
                return null;
            }

            if (seriesCollection.Count  == 0)
            {
                return null;
            }

            var highestSeries = seriesCollection[0];

            foreach (var series in seriesCollection)
            {
                if (series.DataSeries.XValues.Count > highestSeries.DataSeries.XValues.Count)
                {
                    highestSeries = series;
                }
            }
 
            return highestSeries;
        }

        /// <summary>
        /// Sets the series colour used by default
        /// No colour is hard coded here because the colour is set using a stock of colours in RuntimeChartHelper.AssigneNextColour()
        /// </summary>
        public void SetSeriesColour()
        {
            // Reapplies the current Stroke to the renderables without changing its value.
            SetStrokeColour(Stroke);
        }

        /// <summary>
        /// Sets the series colour.
        /// </summary>
        /// <param name="newColour"></param>
        public void SetSeriesColour(Color newColour)
        {
            // Goes through the Stroke setter, which stores the colour and pushes it to the
            // renderable.
            Stroke = newColour;
        }

        /// <summary>
        /// Sets the series colour from a colour string.
        /// Colour strings are typically stored on the runtime.
        /// </summary>
        /// <param name="newColour"></param>
        public void SetSeriesColour(string newColour)
        {
            // White is kept when ColorConverter throws on an unparsable string.
            Color newSeriesColour = Colors.White;
            try
            {
                // Tests if the colour data is a valid colour
                newSeriesColour = (Color)ColorConverter.ConvertFromString(newColour);
            }
            catch (Exception ex)
            {
                Factory.Logger.Log(ex, $"Failed to set line series colour from string \"{newColour}\"", Valvario.Common.LogLevel.Error);
            }

            Stroke = newSeriesColour;
        }

        private void SetStrokeColour(Color newColour)
        {
            // Renderable properties are changed through the dispatcher action. Both renderables
            // are checked on their own, although each factory sets only one. If assigning the
            // stroke throws, white is assigned instead.
            Factory.RunDispatcherAction(() =>
            {
                if (RenderableSeries != null)
                {
                    try
                    {
                        RenderableSeries.Stroke = newColour;
                    }
                    catch
                    {
                        RenderableSeries.Stroke = Colors.White;
                    }
                }

                if (RenderableSeriesViewModel != null)
                {
                    try
                    {
                        RenderableSeriesViewModel.Stroke = newColour;
                    }
                    catch
                    {
                        RenderableSeriesViewModel.Stroke = Colors.White;
                    }
                }
            });
        }

        void OnRuntimePropertiesChanged(object sender, RuntimeEventArgs e)
        {
            // Re-reads the runtime's colour string through the parsing overload. Then it refreshes
            // the label, visibility and value bindings, because any runtime property may have
            // changed.
            SetSeriesColour(SeriesRuntime.Colour);
            RaisePropertyChanged(nameof(SeriesName));
            RaisePropertyChanged(nameof(IsVisible));
            RaisePropertyChanged(nameof(LogValue));
        }

        private void BaseLoggingViewModel_SlicePositionChanged(object sender, SlicePositionEventArgs e)
        {
            // Only LogValue depends on the slice; re-reading it also refreshes ValueColour.
            RaisePropertyChanged(nameof(LogValue));
        }

        public void RaiseLiveValueChanged()
        {
            RaisePropertyChanged(nameof(LiveValue));
            RaisePropertyChanged(nameof(LogValue));
        }
        
        public void RaiseValueColourChanged()
        {
            RaisePropertyChanged(nameof(LiveValueColour));
        }

        /// <summary>
        /// Adds the runtime's latest logged X/Y point. It silently does nothing without a data
        /// series or runtime, and raises LogValue so the displayed value follows the new point.
        /// </summary>
        public void Append()
        {
            if (DataSeries == null)
            {
                return;
            }

            if (SeriesRuntime == null)
            {
                return;
            }

            DataSeries.Append(SeriesRuntime.LoggedSeries.LatestXValue, SeriesRuntime.LoggedSeries.LatestYValue);

            RaisePropertyChanged(nameof(LogValue));
        }

        private void OnDataUpdated(XyValues newValues)
        {
            // Accepts or rejects the whole batch based on its first X value, which must exceed the
            // current XMax by more than 0.02. For example, with XMax 5.00 a first X of 5.01 gives
            // 4.99, and the batch is skipped; 5.03 gives 5.01, and the batch is appended. The
            // batch must contain at least one X value.
            if (newValues.XValues[0]-0.02 > (float)_dataSeries.XMax)
            {
                _dataSeries.Append(newValues.XValues, newValues.YValues);
            }
        }

        #region Disposable

        /// <summary>
        /// Releases all resources
        /// </summary>
        public void Dispose()
        {
            // Removes the static slice subscription, the runtime subscription and the provider's
            // back-reference. The renderables and data series are left in place. The flag makes
            // repeated calls do nothing.
            if (!disposed)
            {
                BaseLoggingViewModel.SlicePositionChanged -= BaseLoggingViewModel_SlicePositionChanged;

                if (SeriesRuntime != null)
                {
                    SeriesRuntime.PropertiesChanged -= OnRuntimePropertiesChanged;
                    // Cleared only when a runtime was found. Afterwards SeriesRuntime is null, so
                    // LogValue returns the no-data text.
                    RuntimeReference = null;
                }

                if (DataProvider != null)
                {
                    // Breaks the link back to this series that CreateViewModelSeries set up.
                    DataProvider.ParentSeries = null;
                    DataProvider = null;
                }

                disposed = true;
            }
        }

        #endregion
        /// <summary>
        /// Backing fields for the notifying properties above; their setters always go through
        /// SetProperty.
        /// </summary>
        private IRenderableSeriesViewModel _renderableSeriesViewModel;
        private IRenderableSeries _renderableSeries;
        private IXyDataSeries<float, float> _dataSeries;
        private RuntimeReference _runtimeReference;
    }
}
