/*
 * Builds scrolling chart series for a strip-chart gauge: one FIFO series per configured runtime
 * reference, sized to cover the configured time range at the refresh interval. It also builds a
 * legend item per runtime, and toggling a legend item's visibility shows or hides the matching
 * series. InitGauge builds both lists under seriesLock, then has the strip view initialise through
 * the dispatcher helper and raises change notifications. OnItemVisibilityChanged takes the same
 * lock, so it cannot scan the series list while InitGauge is replacing it. The interval is fixed
 * at construction from the application's refresh rate.
 */
using Valvario.Common;
using CyreZa;
using CyreZa.Core;
using SciChart.Charting.Visuals.RenderableSeries;
using System.Collections.ObjectModel;

namespace CyreZa
{
    public class GaugeStripChartViewModel : GaugeBaseViewModel
    {
        /// <summary>
        /// Guards the swap of the series lists against OnItemVisibilityChanged.
        /// </summary>
        private readonly object seriesLock = new object();
        private ObservableCollection<ValvarioRenderableFifoSeries> _renderableLines;
        private ObservableCollection<IRenderableSeries> _renderableSeries;
        protected ObservableCollection<ChartLegendItem> _visibleRuntimes;
        /// <summary>
        /// Milliseconds between samples; the constructor overwrites this initial value.
        /// </summary>
        private float _interval = 50;
        private float _time;

        public double TimeRange
        {
            get { return _gaugeConfig.TimeRange; }            
        }

        public float Interval
        {
            get { return _interval; }
        }


        public float Time
        {
            get { return _time; }
            set { _time = value; }
        }

        public ObservableCollection<ValvarioRenderableFifoSeries> ValvarioRenderableLines
        {
            get { return _renderableLines; }
            set { SetProperty(ref _renderableLines, value); }
        }

        public ObservableCollection<IRenderableSeries> RenderableSeries
        {
            get { return _renderableSeries; }
        }

        public ObservableCollection<ChartLegendItem> VisibleRuntimes
        {
            get { return _visibleRuntimes; }
            set { SetProperty(ref _visibleRuntimes, value); }
        }

        public GaugeStripChartViewModel(StripChartGauge gaugeConfig) : base(gaugeConfig)
        {
            // Interval per sample: a refresh rate of 20 gives 1000 / 20 = 50.
            _interval = 1000f / AppConfig.GaugeRefreshRate;
            _renderableLines = new ObservableCollection<ValvarioRenderableFifoSeries>();
            _renderableSeries = new ObservableCollection<IRenderableSeries>();
            _visibleRuntimes = new ObservableCollection<ChartLegendItem>();
        }

        public override void InitGauge()
        {
            lock (seriesLock)
            {
                var renderableLines = new ObservableCollection<ValvarioRenderableFifoSeries>();
                var renderableSeries = new ObservableCollection<IRenderableSeries>();
                // Number of points each series keeps: TimeRange 10 with Interval 50 gives 10 *
                // 1000 / 50 = 200.
                int historyLength = (int)(TimeRange * 1000 / Interval);

                foreach (var runtimeRef in _gaugeConfig.Runtimes)
                {
                    // Null references get no series.
                    if (runtimeRef != null)
                    {
                        ValvarioRenderableFifoSeries chartLine = ValvarioRenderableFifoSeries.CreateFifoSeries(runtimeRef, Interval, historyLength);
                        renderableLines.Add(chartLine);
                        renderableSeries.Add(chartLine.RenderableSeries);
                    }
                }

                // The fields are assigned directly, so no notification fires here;
                // ValvarioRenderableLines is announced at the end of InitGauge.
                _renderableLines = renderableLines;
                _renderableSeries = renderableSeries;

                if (VisibleRuntimes != null)
                {
                    foreach (ChartLegendItem item in VisibleRuntimes)
                    {
                        // Unsubscribing before Dispose stops old legend items from calling back
                        // into this view model.
                        item.VisibilityChanged -= OnItemVisibilityChanged;
                        item.Dispose();
                    }
                    VisibleRuntimes?.Clear();
                }

                // Any of these returns leaves the new series without legend items, skips InitStrip
                // and the notifications, and keeps _initRequired set.
                if (_appController.CurrentDevice == null)
                { return; }

                if (_appController.CurrentDevice.Firmware == null)
                { return; }

                if (_appController.CurrentDevice.Firmware.Runtimes == null)
                { return; }

                int numDisplayedRuntimes = (_appController.CurrentDevice.Firmware.Runtimes.Count - 1).LimitToRange(0, int.MaxValue);

                ObservableCollection<ChartLegendItem> visibleRuntimes = new ObservableCollection<ChartLegendItem>();

                foreach (RuntimeReference runtimeRef in _gaugeConfig.Runtimes)
                {
                    // The false argument sets how the legend item starts; each item then forwards
                    // visibility changes to OnItemVisibilityChanged.
                    ChartLegendItem chartLegendItem = new ChartLegendItem(runtimeRef, false);
                    chartLegendItem.ShowLoggedValues = ShowLoggedValues;
                    visibleRuntimes.Add(chartLegendItem);
                    chartLegendItem.VisibilityChanged += OnItemVisibilityChanged;
                }

                VisibleRuntimes = visibleRuntimes;
            }

            // When the gauge content is not a GaugeStripChartView, InitGauge stops here with
            // _initRequired still set.
            if (!(_gaugeConfig.GaugeContent is GaugeStripChartView strip))
            { return; }

            // InitStrip runs through the dispatcher helper after the lock is released, once the
            // new series are in place.
            Factory.RunDispatcherActionAndWait(() =>
            {
                strip.InitStrip();
            });

            RaisePropertyChanged(nameof(TimeRange));
            RaisePropertyChanged(nameof(ValvarioRenderableLines));

            _initRequired = false;
        }

        /// <summary>
        /// Ignores a null sender or ID 0, then sets IsVisible on the first series whose runtime ID
        /// matches and stops scanning.
        /// </summary>
        private void OnItemVisibilityChanged(IRuntime sender, bool e)
        {
            int id = sender?.ID ?? 0;
            if (id == 0) { return; }

            lock (seriesLock)
            {
                foreach (var newline in _renderableLines)
                {
                    if (newline.RuntimeReference?.ID == id)
                    {
                        newline.IsVisible = e;
                        break;
                    }
                }
            }
        }

        public override void OnDispose()
        {
        }
    }
}
