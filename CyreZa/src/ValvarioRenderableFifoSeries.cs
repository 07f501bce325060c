/*
 * Binds one logged runtime value to a SciChart line. CreateFifoSeries resolves the
 * RuntimeReference, creates a uniformly spaced FIFO data series and a fast line series over it,
 * and wraps both with the reference in a bindable object. Append pushes the runtime's current
 * DisplayValue into the series. LiveValue, LogValue and the colour properties supply text and
 * colours for bindings, refreshed through PropertyChanged. The object subscribes to the static
 * SlicePositionChanged event and to the runtime's PropertiesChanged event, and Dispose removes
 * both subscriptions.
 */
using Valvario.CAN;
using Valvario.Common;
using CyreZa.Core;
using Prism.Mvvm;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Numerics;
using System;
using System.Windows.Media;
using LogLevel = Valvario.Common.LogLevel;

namespace CyreZa
{
    public class ValvarioRenderableFifoSeries : BindableBase, IDisposable
    {
        /// <summary>
        /// Flag if disposed already
        /// </summary>
        private bool disposed = false;

        private readonly string _noData;
        private string _lastLiveValue = "";
        private string _lastLiveValueColour = "";

        /// <summary>
        /// IsVisible is read through this series, so setting the series also notifies IsVisible.
        /// </summary>
        public IRenderableSeries RenderableSeries
        {
            get { return _renderableSeries; }
            set
            {
                SetProperty(ref _renderableSeries, value);
                RaisePropertyChanged("IsVisible");
            }
        }
        /// <summary>
        /// SeriesName is read from the data series, so it is notified too.
        /// </summary>
        public IUniformXyDataSeries<float> DataSeries
        {
            get { return _uniformSeries; }
            set
            {
                SetProperty(ref _uniformSeries, value);
                RaisePropertyChanged("SeriesName");
            }
        }

        public RuntimeReference RuntimeReference
        {
            get { return _runtimeReference; }
            set
            {
                SetProperty(ref _runtimeReference, value);
            }
        }

        /// <summary>
        /// Return RuntimeReference.Runtime
        /// </summary>
        public IRuntime SeriesRuntime
        {
            get { return RuntimeReference?.Runtime; }
        }

        /// <summary>
        /// Every assignment, including the one in the constructor, is also pushed to the line
        /// series through SetStrokeColour.
        /// </summary>
        public Color Stroke
        {
            get { return _stroke; }
            set
            {
                SetProperty(ref _stroke, value);
                SetStrokeColour(Stroke);
            }
        }
        public Color ValueColour
        {
            get { return _valueColour; }
            set { SetProperty(ref _valueColour, value); }
        }

        /// <summary>
        /// Shows the live display string while the data logger is recording, and otherwise the
        /// runtime's logged value string, which SlicePositionChanged prompts bindings to re-read.
        /// Reading it also sets ValueColour: gray when the text equals the no-data string,
        /// otherwise the line's Stroke, so the value text matches the line.
        /// </summary>
        public string LogValue
        {
            get
            {
                string val;
                if (SeriesRuntime == null)
                {
                    val = _noData;
                }
                else if (Factory.DataLogger.Status == DataLoggingStatus.Recording)
                {
                    val = SeriesRuntime.DisplayValueString;
                }
                else
                {
                    val = SeriesRuntime.GetLoggedValueString(true);
                }

                if (val == _noData)
                {
                    ValueColour = Colors.Gray;
                }
                else
                {
                    ValueColour = Stroke;
                }

                return val;
            }
        }
        /// <summary>
        /// Falls back to the no-data string when no runtime is resolved. The returned text is also
        /// kept in _lastLiveValue.
        /// </summary>
        public string LiveValue
        {
            get
            {
                string val = _noData;
                if (SeriesRuntime != null)
                {
                    val = SeriesRuntime.DisplayValueString;
                }
                _lastLiveValue = val; // Store last live value befor returning
                return val;
            }
        }

        /// <summary>
        /// A fixed ARGB string is returned when no runtime is resolved, and the result is kept in
        /// _lastLiveValueColour.
        /// </summary>
        public string LiveValueColour
        {
            get
            {
                string val = "#FFFFFFFF";
                if (SeriesRuntime != null)
                {
                    val = SeriesRuntime.ValueColour;
                }
                _lastLiveValueColour = val; // Store last live value befor returning
                return val;
            }
        }

        /// <summary>
        /// Reports false when no line series exists. The setter notifies even then, so bindings
        /// re-read the false value.
        /// </summary>
        public bool IsVisible
        {
            get { return RenderableSeries != null && RenderableSeries.IsVisible; }
            set
            {
                if (RenderableSeries != null)
                {
                    RenderableSeries.IsVisible = value;
                }
                RaisePropertyChanged("IsVisible");
            }
        }

        /// <summary>
        /// Returns the DataSeries.SeriesName
        /// </summary>
        public string SeriesName { get { return DataSeries?.SeriesName; } }

        /// <summary>
        /// Subscribing to a static event keeps this object reachable from that event until Dispose
        /// unsubscribes it.
        /// </summary>
        public ValvarioRenderableFifoSeries()
        {
            _noData = CyreZa.Core.Languages.StringsGeneral.RuntimeNoData;
            Stroke = Colors.DarkGray;
            BaseLoggingViewModel.SlicePositionChanged += BaseLoggingViewModel_SlicePositionChanged;
        }

        ~ValvarioRenderableFifoSeries()
        {
            Dispose();
        }

        /// <summary>
        /// Returns null for a null reference. FindRuntime runs before anything reads Runtime. The
        /// series starts at x = 0 with a spacing of step, and FifoCapacity keeps only the newest
        /// capacity points, so step 0.1 with capacity 600 spans the last 60 x units. MinMax
        /// resampling keeps each pixel's extremes when the line is drawn.
        /// </summary>
        public static ValvarioRenderableFifoSeries CreateFifoSeries(RuntimeReference runtimeReference, float step, int capacity)
        {
            if (runtimeReference == null)
            {
                return null;
            }

            runtimeReference.FindRuntime();
            UniformXyDataSeries<float> uniformSeries = new UniformXyDataSeries<float>(0, step, capacity)
            {
                // Just giving it a name for reference purposes
                SeriesName = runtimeReference.LabelWithUnits,
                FifoCapacity = capacity
            };

            FastLineRenderableSeries lineSeries = new FastLineRenderableSeries()
            {
                DataSeries = uniformSeries,
                StrokeThickness = 1,
                ResamplingMode = ResamplingMode.MinMax
            };

            ValvarioRenderableFifoSeries valvarioSeries = new ValvarioRenderableFifoSeries()
            {
                DataSeries = uniformSeries,
                RenderableSeries = lineSeries,
                RuntimeReference = runtimeReference,
            };

            // A reference without a colour gets a fixed fallback colour string.
            string colour = runtimeReference.Colour;
            if (!colour.HasData())
            {
                colour = "#FF303030";
            }

            valvarioSeries.SetSeriesColour(colour);
            // The colour handler is attached only when both a name and a resolved runtime exist. A
            // series whose runtime was not found therefore never follows later runtime changes.
            if (valvarioSeries.SeriesName != null && valvarioSeries.SeriesRuntime != null)
            {
                valvarioSeries.SeriesRuntime.PropertiesChanged += valvarioSeries.OnRuntimePropertiesChanged;
            }
            return valvarioSeries;
        }
        public void SetSeriesColour()
        {
            SetStrokeColour(Stroke);
        }
        public void SetSeriesColour(Color newColour)
        {
            Stroke = newColour;
        }

        /// <summary>
        /// A string that ColorConverter cannot turn into a Color is logged, and the stroke falls
        /// back to White.
        /// </summary>
        public void SetSeriesColour(string newColour)
        {
            Color colour = Colors.White;
            try
            {
                colour = (Color)ColorConverter.ConvertFromString(newColour);
            }
            catch (Exception e)
            {
                Factory.Logger.Log(e, "Failed to set line series colour from string \"" + newColour + "\"", LogLevel.Error);
            }

            Stroke = colour;
        }

        /// <summary>
        /// Runs through Factory.RunDispatcherAction because the line series is a UI object. If
        /// assigning the colour throws, white is used instead, and nothing happens while
        /// RenderableSeries is null.
        /// </summary>
        private void SetStrokeColour(Color newColour)
        {
            Factory.RunDispatcherAction(new Action(() =>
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
            }));
        }

        /// <summary>
        /// Re-reads the runtime colour and notifies the name, visibility and logged value so bound
        /// views refresh after the runtime's properties change.
        /// </summary>
        private void OnRuntimePropertiesChanged(object sender, RuntimeEventArgs e)
        {
            SetSeriesColour(SeriesRuntime.Colour);
            RaisePropertyChanged("SeriesName");
            RaisePropertyChanged("IsVisible");
            RaisePropertyChanged("LogValue");
        }
        private void BaseLoggingViewModel_SlicePositionChanged(object sender, SlicePositionEventArgs e)
        {
            RaisePropertyChanged("LogValue");
        }

        /// <summary>
        /// Raise a PropertyChanged event for the "LiveValue" property.
        /// This is used to update the UI.
        /// </summary>
        public void RaiseLiveValueChanged()
        {
            RaisePropertyChanged("LiveValue");
            RaisePropertyChanged("LogValue");
        }
        /// <summary>
        /// Raise a PropertyChanged event for the "LiveValueColour" property.
        /// This is used to update the UI.
        /// </summary>
        public void RaiseValueColourChanged()
        {
            RaisePropertyChanged("LiveValueColour");
        }

        private RuntimeReference _runtimeReference;
        private SciChart.Charting.Visuals.RenderableSeries.IRenderableSeries _renderableSeries;
        private SciChart.Charting.Model.DataSeries.IUniformXyDataSeries<float> _uniformSeries;

        private Color _stroke;
        private Color _valueColour;


        /// <summary>
        /// Appends one point, the runtime's DisplayValue cast to float, at the next x step, and
        /// does nothing without a data series or a resolved runtime. Passing false lets a caller
        /// append to many series and notify later, for example through RaiseLiveValueChanged.
        /// </summary>
        public void Append(bool raiseValueChanged)
        {
            if (DataSeries == null || SeriesRuntime == null)
            {
                return;
            }

            DataSeries.Append((float)SeriesRuntime.DisplayValue);
            if (raiseValueChanged)
            {
                RaisePropertyChanged("LiveValue");
            }
        }
        #region IDisposable Support
        /// <summary>
        /// Removes the static and runtime subscriptions once; later calls do nothing.
        /// RuntimeReference is cleared only when a runtime was resolved.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                BaseLoggingViewModel.SlicePositionChanged -= BaseLoggingViewModel_SlicePositionChanged;
                if (SeriesRuntime != null)
                {
                    SeriesRuntime.PropertiesChanged -= OnRuntimePropertiesChanged;
                    RuntimeReference = null;
                }
                disposed = true;
            }
        }
        #endregion
    }
}
