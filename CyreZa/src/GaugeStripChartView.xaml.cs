/*
 * Draws a scrolling strip-chart gauge with SciChart, appending to each FIFO series on every
 * rendering frame while a device is connected. RenderChart advances the view model's Time by its
 * Interval after each pass and keeps the previous time, so it can detect a reset and skip one
 * frame. In Auto range mode the Y axis is refitted each frame to the combined minimum and maximum
 * of all series. Otherwise InitStrip sets the axis to the configured display range. Dragging and
 * resizing use the shared grid snapping.
 */
using Valvario.Common;
using Valvario.CAN;
using CyreZa.Core;
using Valvario.Wpf;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Data.Model;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for GaugeStripChartView.xaml
    /// </summary>
    public partial class GaugeStripChartView : RealtimeUserControl, IGaugeContent
    {
        ApplicationController _appController;
        StripChartGauge _gaugeConfig;
        GaugeStripChartViewModel _viewModel;
        public GaugeBaseViewModel ViewModel => _viewModel;
        /// <summary>
        /// Holds the view model time read at the start of the last drawn frame; a smaller Time
        /// means the timeline was restarted.
        /// </summary>
        float _lastTime;

        public GaugeStripChartView(StripChartGauge gaugeConfig)
        {
            InitializeComponent();

            _viewModel = new GaugeStripChartViewModel(gaugeConfig);
            DataContext = _viewModel;

            _gaugeConfig = gaugeConfig;
            _appController = Factory.AppController;
        }
        public void ForceRefreshContent()
        {
            _viewModel?.Refresh();
        }
        public void UpdateLiveData() { }

        protected override void OnRendering(object? sender, EventArgs e)
        {
            RenderChart();
        }
        protected void RenderChart()
        {
            if (_disposed)
                return;

			if (!(_appController?.CurrentDevice?.IsConnected ?? false))
				return;

            if (_viewModel?.ValvarioRenderableLines == null || _viewModel?.ValvarioRenderableLines.Count < 1)
                return;

            // Catch the "running charts refresh" of data
            float newTime = _viewModel.Time;
            // For example, if Time reads 2.0 on one frame and 0.0 on the next, 0.0 is below 2.0,
            // so _lastTime becomes 0.0 and nothing is appended on this frame.
            if (newTime < _lastTime)
            {
                _lastTime = newTime;
                return;
            }

			lock (chart)
			{
				// Suspending updates lets all the appends and the axis change redraw once, when
				// the using block ends.
				using (chart?.SuspendUpdates())
				{
                    float minY = float.MaxValue;
                    float maxY = float.MinValue;
                    foreach (ValvarioRenderableFifoSeries series in _viewModel.ValvarioRenderableLines)
					{
						series.Append(_loaded);

						if (_gaugeConfig.RangeMode == AxisRangeModes.Auto)
						{
							// Series without a YMin and YMax are left out of the range; unboxing
							// to float requires the series to hold float Y values.
							if (series?.DataSeries?.YMin is IComparable yMin && series?.DataSeries?.YMax is IComparable yMax)
							{
                                minY = Math.Min((float) yMin, minY);
								maxY = Math.Max((float) yMax, maxY);
							}
                        }
                    }
					// Data range re-scale. This uses axisRangeModes to have more control of the axis range
					if (_gaugeConfig.RangeMode == AxisRangeModes.Auto)
					{
						// A flat signal, where min equals max (for example 5 and 5), becomes 4 to
						// 5, so the axis keeps a span that is not zero.
						if (minY >= maxY)
							minY = maxY - 1;
						axisY.VisibleRange.SetMinMax(minY, maxY);
					}
                }

                // Particulars for Scichart's repeated plotting logic
                _viewModel.Time += _viewModel.Interval;
                // The time recorded is the one read before the increment, so the next frame's
                // Time, newTime plus Interval, compares above it unless a reset lowered it.
                _lastTime = newTime;
            }
        }
		public void InitStrip()
		{
			// Nothing happens until a device with firmware is present; until then the series and
			// the axis range stay as they are.
			if (_appController.CurrentDevice == null) 
				return;

			if (_appController.CurrentDevice.Firmware == null)
				return;

			chart.RenderableSeries = _viewModel.RenderableSeries;

			// Axis for the new strip chart
			DoubleRange range = new DoubleRange(_gaugeConfig.DisplayMin, _gaugeConfig.DisplayMax);
            axisY.VisibleRange = range;
		}
        public override void OnDispose()
        {
            if (_viewModel != null)
            {
                _viewModel.Dispose();
            }
            if (chart != null)
            {
                chart.Dispose();
                chart = null;
            }
        }

        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            base.OnLoaded(sender, e);
            _viewModel?.OnLoaded();
            _loaded = true;
        }
        protected override void OnUnloaded(object sender, RoutedEventArgs e)
        {
            base.OnUnloaded(sender, e);
            _loaded = false;
            _viewModel?.OnUnloaded();
        }

		private void thumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
		{
			double newTop = (_viewModel.Top + e.VerticalChange).RoundUp(AppConfig.GridSnapSize);
			double newLeft = (_viewModel.Left + e.HorizontalChange).RoundUp(AppConfig.GridSnapSize);
			_viewModel.Top = newTop.LimitToRange(0, 10000);
			_viewModel.Left = newLeft.LimitToRange(0, 10000);
		}

		private void resizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
		{
			double newWidth = (_viewModel.Width + e.HorizontalChange).RoundUp(AppConfig.GridSnapSize);
			double newHeight = (_viewModel.Height + e.VerticalChange).RoundUp(AppConfig.GridSnapSize);
			_viewModel.Width = newWidth.LimitToRange(50, 10000);
			_viewModel.Height = newHeight.LimitToRange(50, 10000);
		}
	}
}
