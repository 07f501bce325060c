/*
 * Builds and refreshes a scatter chart that plots one logged runtime on X against one or more
 * runtimes on Y, optionally coloured by a third runtime on Z. InitPlot reads the chart
 * configuration, disposes the old series and creates one renderable scatter series per usable Y
 * runtime. It then sets the colour-band labels, axis ranges and titles, and either enters live
 * mode or calls LoadLoggedSeriesData. That loader samples the log on a background task, then
 * appends the points on completion inside one suspended chart update. _scatterLock guards the
 * series collection shared by InitPlot, the background loader and disposal, and _canRefresh with
 * _refreshPending lets only one throttled load run at a time.
 */
using CyreZa.Core;
using Valvario.Common;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Data.Model;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace CyreZa;

public class ChartScatterPlotViewModel : BaseChartViewModel
{

	/// <summary>
	/// Makes DisposeChart run its disposal work once; later calls do nothing.
	/// </summary>
	bool disposed = false;

	/// <summary>
	/// Set when a load is requested while a throttled load is running; the completion callback
	/// checks it and runs one more load.
	/// </summary>
	bool _refreshPending = false;

	/// <summary>
	/// Static, so one value is shared by every instance of this view model.
	/// </summary>
	static bool _throttleUpdates = true;
	/// <summary>
	/// Set to true to throttle chart performance. This ensures that when navigating through long trial logs, the chart
	/// doesn't drown under the effort of processing a flood of redundant updates. Recommend _throttleUpdates to always be true.
	/// </summary>
	public bool ThrottleUpdates => _throttleUpdates;

	/// <summary>
	/// Taken around every enumeration or change of ValvarioRenderableScatters in InitPlot, the
	/// background loader and DisposeChart.
	/// </summary>
	private readonly object _scatterLock = new object();

	public ChartScatterPlotViewModel(IDialogs dialogs) : base(dialogs)
	{
		_valvarioRenderableScatters = new ObservableCollection<ValvarioRenderableScatterSeries>();
		RenderableSeriesCollection = new ObservableCollection<IRenderableSeriesViewModel>();
		_axisXVisibleRange = new DoubleRange();
		SetDefaultColourMap();
	}

	/// <summary>
	/// Cleared when a throttled load starts and set again in that load's completion callback.
	/// </summary>
	private bool _canRefresh = true;

	/// <summary>
	/// Only the first non-null Y runtime is kept here, and it is used only for the Y axis title.
	/// </summary>
	IRuntime _runtimeX;
	IRuntime _runtimeY;
	IRuntime _runtimeZ;

	private readonly ObservableCollection<ValvarioRenderableScatterSeries> _valvarioRenderableScatters;
	public ObservableCollection<ValvarioRenderableScatterSeries> ValvarioRenderableScatters => _valvarioRenderableScatters;

	private DoubleRange _axisXVisibleRange;
	public DoubleRange AxisXVisibleRange
	{
		get => _axisXVisibleRange;
		set
		{
			SetProperty(ref _axisXVisibleRange, value, nameof(AxisXVisibleRange));
		}
	}

	private string _labelY;
	public string LabelY
	{
		get => _labelY;
		set => SetProperty(ref _labelY, value, nameof(LabelY));
	}

	private string _labelX;
	public string LabelX
	{
		get => _labelX;
		set => SetProperty(ref _labelX, value, nameof(LabelX));
	}

	private string _labelZ;
	public string LabelZ
	{
		get => _labelZ;
		set => SetProperty(ref _labelZ, value, nameof(LabelZ));
	}

	/// <summary>
	/// True exactly when a Z runtime is configured; InitPlot raises its change notification because
	/// it has no setter.
	/// </summary>
	public bool HasColourAxis
	{
		get
		{
			if (_runtimeZ is not null)
				return true;

			return false;
		}
	}

	private ObservableCollection<GradientStop> _colourMap;
	public ObservableCollection<GradientStop> ColourMap
	{
		get => _colourMap;
		set => SetProperty(ref _colourMap, value, nameof(ColourMap));
	}

	/// <summary>
	/// Colour0 to Colour100 are eleven colour-axis labels at 10% steps of the Z range, set in
	/// InitPlot.
	/// </summary>
	private double _colour100;
	public double Colour100
	{
		get => _colour100;
		set => SetProperty(ref _colour100, value, nameof(Colour100));
	}
	private double _colour90;
	public double Colour90
	{
		get => _colour90;
		set => SetProperty(ref _colour90, value, nameof(Colour90));
	}
	private double _colour80;
	public double Colour80
	{
		get => _colour80;
		set => SetProperty(ref _colour80, value, nameof(Colour80));
	}
	private double _colour70;
	public double Colour70
	{
		get => _colour70;
		set => SetProperty(ref _colour70, value, nameof(Colour70));
	}
	private double _colour60;
	public double Colour60
	{
		get => _colour60;
		set => SetProperty(ref _colour60, value, nameof(Colour60));
	}
	private double _colour50;
	public double Colour50
	{
		get => _colour50;
		set => SetProperty(ref _colour50, value, nameof(Colour50));
	}
	private double _colour40;
	public double Colour40
	{
		get => _colour40;
		set => SetProperty(ref _colour40, value, nameof(Colour40));
	}
	private double _colour30;
	public double Colour30
	{
		get => _colour30;
		set => SetProperty(ref _colour30, value, nameof(Colour30));
	}
	private double _colour20;
	public double Colour20
	{
		get => _colour20;
		set => SetProperty(ref _colour20, value, nameof(Colour20));
	}
	private double _colour10;
	public double Colour10
	{
		get => _colour10;
		set => SetProperty(ref _colour10, value, nameof(Colour10));
	}
	private double _colour0;
	public double Colour0
	{
		get => _colour0;
		set => SetProperty(ref _colour0, value, nameof(Colour0));
	}

	private bool _chartIsLoading;
	public bool ChartIsLoading
	{
		get => _chartIsLoading;
		set => SetProperty(ref _chartIsLoading, value, nameof(ChartIsLoading));
	}

	/// <summary>
	/// Seven stops from red at offset 0 to violet at offset 1, spaced 0.15 apart.
	/// </summary>
	private void SetDefaultColourMap()
	{
		ColourMap = new ObservableCollection<GradientStop>();
		ColourMap.Add(new GradientStop(Colors.Red, 0));
		ColourMap.Add(new GradientStop(Colors.Orange, 0.15));
		ColourMap.Add(new GradientStop(Colors.Yellow, 0.3));
		ColourMap.Add(new GradientStop(Colors.Green, 0.45));
		ColourMap.Add(new GradientStop(Colors.Blue, 0.6));
		ColourMap.Add(new GradientStop(Colors.Indigo, 0.75));
		ColourMap.Add(new GradientStop(Colors.Violet, 1));
	}

	public override void InitPlot()
	{
		base.InitPlot();

		ObservableCollection<IRenderableSeriesViewModel> newSeriesOutput;

		// Old series are disposed under the lock so a background load cannot enumerate the
		// collection while it is being cleared.
		lock (_scatterLock)
		{
			foreach (ValvarioRenderableScatterSeries rSeries in ValvarioRenderableScatters)
				rSeries.Dispose();

			ValvarioRenderableScatters.Clear();
		}

		newSeriesOutput = new ObservableCollection<IRenderableSeriesViewModel>();
		ValvarioRenderableScatterSeries scatterSeries;
		_runtimeX = null;
		_runtimeZ = null;
		_runtimeY = null;

		int ySeriesCount = ChartConfig.PlotProperties.RuntimesY.Count;

		_runtimeZ = ChartConfig?.PlotProperties?.RuntimeZ?.Runtime;
		_runtimeX = ChartConfig?.PlotProperties?.RuntimeX?.Runtime;

		double zMin = ChartConfig.PlotProperties.ZMin;
		double zMax = ChartConfig.PlotProperties.ZMax;

		// In Auto mode the limits come from the Z series over the widest float time window; if
		// that series is not found, the configured ZMin and ZMax stay in use.
		if (_runtimeZ is not null && ChartConfig.PlotProperties.ZAxisRangeMode == AxisRangeModes.Auto)
		{
			ILoggingDataSeries series = Factory.DataLogger.LoadedLogFile?.Data?.TryGetDataSeries(_runtimeZ?.Abbreviation);
			if (series is not null)
			{
				float[] values = series.FindYLimits(float.MinValue, float.MaxValue);
				zMin = values[0];
				zMax = values[1];
			}
		}

		// Example: zMin 10 and zMax 60 give zRange 50, so Colour30 is 10 + 50 × 0.3 = 25 and
		// Colour100 is 60, rounded to the Z runtime's decimals, or to 3 without one.
		double zRange = zMax - zMin;
		int decimals = _runtimeZ is not null ? _runtimeZ.Decimals : 3;
		Colour0 = InputExtensions.Round(zMin + zRange * 0, decimals);
		Colour10 = InputExtensions.Round(zMin + zRange * 0.1, decimals);
		Colour20 = InputExtensions.Round(zMin + zRange * 0.2, decimals);
		Colour30 = InputExtensions.Round(zMin + zRange * 0.3, decimals);
		Colour40 = InputExtensions.Round(zMin + zRange * 0.4, decimals);
		Colour50 = InputExtensions.Round(zMin + zRange * 0.5, decimals);
		Colour60 = InputExtensions.Round(zMin + zRange * 0.6, decimals);
		Colour70 = InputExtensions.Round(zMin + zRange * 0.7, decimals);
		Colour80 = InputExtensions.Round(zMin + zRange * 0.8, decimals);
		Colour90 = InputExtensions.Round(zMin + zRange * 0.9, decimals);
		Colour100 = InputExtensions.Round(zMin + zRange * 1, decimals);

		// Without an X runtime no series are created and AxisXVisibleRange keeps its previous
		// value.
		if (_runtimeX is not null)
		{
			lock (_scatterLock)
			{
				foreach (RuntimeReference refRuntime in ChartConfig.PlotProperties.RuntimesY)
				{
					IRuntime rY = refRuntime.Runtime;
					// Entries whose runtime is unset are skipped, so they get no series and cannot
					// supply the Y axis title.
					if (rY == null)
						continue;

					if (_runtimeY == null)
						_runtimeY = rY;

					string colour = refRuntime.Colour;
					double size = refRuntime.PointSize;
					bool useColourAxis = refRuntime.UseColourAxis;
					// The stroke width is passed through LimitToRange with bounds 1 and 5; a point
					// size of 12 gives 2.
					double stroke = InputExtensions.LimitToRange(size / 6, 1, 5);
					PointMarkerTypes pointMarker = refRuntime.PointMarkerType;

					scatterSeries = null;
					// Creation runs on the dispatcher and this thread waits for it, so
					// scatterSeries is assigned before the next line reads it.
					Factory.RunDispatcherActionAndWait(() =>
					{
						scatterSeries = ValvarioRenderableScatterSeries.CreateViewModelSeries(_runtimeX, rY, _runtimeZ, colour, zMin, zMax, pointMarker, size, stroke, useColourAxis);
					});
					scatterSeries.RenderableSeriesViewModel.StyleKey = "ScatterSeriesStyle";
					ValvarioRenderableScatters.Add(scatterSeries);

					newSeriesOutput.Add(scatterSeries.RenderableSeriesViewModel);
				}

				AxisXVisibleRange = FindXRangeLimits();
			}
		}

		AxisYVisibleRange = FindYRangeLimits();

		if (_runtimeX is not null)
			LabelX = _runtimeX.LabelWithUnits;
		else
			LabelX = null;
		if (_runtimeY is not null)
			LabelY = _runtimeY.LabelWithUnits;
		else
			LabelY = null;
		if (_runtimeZ is not null)
			LabelZ = _runtimeZ.LabelWithUnits;
		else
			LabelZ = null;


		// The whole collection is replaced, so bindings see one change instead of one per series.
		RenderableSeriesCollection = newSeriesOutput;
		RaisePropertyChanged(nameof(ValvarioRenderableScatters));
		RaisePropertyChanged(nameof(SharedXVisibleRange));
		RaisePropertyChanged(nameof(HasColourAxis));

		// While recording, the chart switches to live mode and loads nothing from the log.
		if (_logging.Status == DataLoggingStatus.Recording)
			StartLogging();
		else
			LoadLoggedSeriesData();
	}

	/// <summary>
	/// Cursor and surface interaction are blocked while recording and when no series exist.
	/// </summary>
	protected override bool SurfaceCanInteract()
	{
		if (_logging.Status == DataLoggingStatus.Recording)
			return false;

		if (ValvarioRenderableScatters.Count < 1)
			return false;

		return true;
	}

	/// <summary>
	/// Custom mode returns the configured limits. Auto mode takes the lowest YMin and highest YMax
	/// over series that have a latest Y value, and returns a default range if the first series has
	/// none or the collection is empty.
	/// </summary>
	protected override DoubleRange FindYRangeLimits()
	{
		if (ChartConfig.PlotProperties.YAxisRangeMode == AxisRangeModes.Custom)
		{
			return new DoubleRange(ChartConfig.PlotProperties.YMin, ChartConfig.PlotProperties.YMax);
		}
		else
		{
			if (ValvarioRenderableScatters == null)
				return new DoubleRange(); //return default value.

			if (ValvarioRenderableScatters.Count > 0)
			{
				if (ValvarioRenderableScatters[0].DataSeries.LatestYValue is null)
					return new DoubleRange(); //return default value.

				float minY = float.MaxValue;
				float maxY = float.MinValue;

				foreach (ValvarioRenderableScatterSeries s in ValvarioRenderableScatters)
				{
					if (s.DataSeries.LatestYValue is not null)
					{
						minY = Math.Min((float)s.DataSeries.YMin, minY);
						maxY = Math.Max((float)s.DataSeries.YMax, maxY);
					}
				}

				return new DoubleRange(minY, maxY);
			}
		}

		return new DoubleRange(); //return default value.
	}

	/// <summary>
	/// The X axis shows the X runtime's logged values, not time, so Auto mode looks up that
	/// runtime's value limits within the shared visible time window.
	/// </summary>
	protected DoubleRange FindXRangeLimits()
	{
		if (ChartConfig.PlotProperties.XAxisRangeMode == AxisRangeModes.Custom || _runtimeX is null)
		{
			return new DoubleRange(ChartConfig.PlotProperties.XMin, ChartConfig.PlotProperties.XMax);
		}
		else
		{
			float startTime = (float)(SharedXVisibleRange).AsDoubleRange().Min;
			float endTime = (float)(SharedXVisibleRange).AsDoubleRange().Max;
			float[] values = _runtimeX.LoggedSeries.FindYLimits(startTime, endTime);

			return new DoubleRange(values[0], values[1]);
		}
	}

	/// <summary>
	/// Resets the shared time window to the whole log, not the scatter X axis.
	/// </summary>
	protected override void ZoomExtents()
	{
		if (_logging.Status == DataLoggingStatus.Recording)
			return;

        SharedXVisibleRange = new DoubleRange(_logging.LogStartTime, _logging.LogEndTime);
    }

	/// <summary>
	/// Steps SlicePosition by posChange samples along the time points of the highest-resolution
	/// series. Example: times 0, 0.5, 1.0, 1.5 with SlicePosition 0.7 and posChange 1 give first
	/// match index 2, then index 3, so the slice moves to 1.5. With no time at or after the slice,
	/// the index stays 0.
	/// </summary>
	protected override void MoveCursor(int posChange)
	{
		if (!SurfaceCanInteract())
			return;

        ValvarioRenderableScatterSeries highestRes = ValvarioRenderableScatterSeries.FindHighestResolutionSeries(ValvarioRenderableScatters);
		ILoggingDataSeries renderableSeries = Factory.DataLogger.LoadedLogFile?.Data?.TryGetDataSeries(highestRes?.RuntimeY?.Abbreviation);
		if (renderableSeries == null)
            return;

        int intendedPoint = 0;
        float[] times = renderableSeries.GetAllXPoints();
		for (int i = 0; i < times.Length; i++)
		{
			if (times[i] >= SlicePosition)
			{
				intendedPoint = i += posChange;
				break;
			}
		}

		intendedPoint = InputExtensions.LimitToRange(intendedPoint, 0, times.Length - 1);
		if (intendedPoint >= 0)
			SlicePosition = times[intendedPoint];
	}

	/// <summary>
	/// Each pan or zoom lets the base class change the range, then redraws without touching the
	/// axis ranges.
	/// </summary>
	protected override void PanLeft()
	{
		base.PanLeft();
		InvalidateSurface();
	}

	protected override void PanRight()
	{
		base.PanRight();
		InvalidateSurface();
	}

	protected override void ZoomIn()
	{
		base.ZoomIn();
		InvalidateSurface();
	}

	protected override void ZoomOut()
	{
		base.ZoomOut();
		InvalidateSurface();
	}

	/// <summary>
	/// Only switches the flags; no data is loaded until StopLogging.
	/// </summary>
	public override void StartLogging()
	{
		IsRecording = true;
		ShowLiveValues = true;
	}

	public override void StopLogging()
	{
		IsRecording = false;
		ShowLiveValues = false;
		LoadLoggedSeriesData();
	}

	protected override void LoadLoggedSeriesData()
	{
		// Before the view is loaded, the request is only recorded in _loadRequired and no work is
		// done.
		if (!_isLoaded)
		{
			_loadRequired = true;
			return;
		}
        if (ThrottleUpdates && !_canRefresh)
        {
            _refreshPending = true;
            return;
        }

        ChartIsLoading = true;

        if (ThrottleUpdates)
			_canRefresh = false;

		// The window is captured at the start so that the completion callback can detect a change
		// made during the load.
		var xRange = SharedXVisibleRange.AsDoubleRange();
		List<ScatterDataSeries> scatters = new List<ScatterDataSeries>();
		var data = Factory.DataLogger.LoadedLogData;
		// For each series, every non-NaN Y sample time becomes one point. X and Z are read at that
		// same time, and Y is converted to display units. Points without an X series are dropped.
		Factory.Task.Run(() =>
		{
			lock (_scatterLock)
			foreach (ValvarioRenderableScatterSeries s in ValvarioRenderableScatters)
			{
				s.DataProvider.PauseUpdates();
				ScatterDataSeries series = new ScatterDataSeries() { SeriesName = s.SeriesName };

				if (data != null)
				{
					var yData = data?.TryGetDataSeries(s.RuntimeY?.Abbreviation);
					if (yData is not null)
					{
						foreach (float xT in yData.GetAllXPoints())
						{
							if (!float.IsNaN(xT))
							{
								float yWithOffsets = yData.GetYValueAtTime(xT,true);
								float displayY = yWithOffsets;
								// Y values stored in other data types are used as they are.
								if (yData.StoredDataType == LoggedDataTypes.BaseValues)
									displayY = (float)(s.RuntimeY.GetDisplayValueFromBase(yWithOffsets));
								else if (yData.StoredDataType == LoggedDataTypes.RawValues)
									displayY = (float)(s.RuntimeY.GetDisplayValueFromRaw(yWithOffsets));
								ILoggingDataSeries xData = Factory.DataLogger.LoadedLogFile?.Data?.TryGetDataSeries(s.RuntimeX?.Abbreviation);
								if (xData is not null)
								{
									float xWithOffset = xData.GetYValueAtTime(xT,true);
									// Stays 0 when there is no Z runtime or its series is not
									// found.
									float zWithOffset = 0;
									if(s.RuntimeZ is not null)
									{
                                        ILoggingDataSeries zData = Factory.DataLogger.LoadedLogFile?.Data?.TryGetDataSeries(s?.RuntimeZ?.Abbreviation);
										if (zData is not null)
											zWithOffset = zData.GetYValueAtTime(xT, true);
                                    }
									series.InsertPoint(xT, xWithOffset, displayY, zWithOffset);
								}
							}
						}
						// Only series whose Y data exists are added, so the rest are cleared and
						// left empty in the completion step.
						scatters.Add(series);
					}
				}
			}
		}).Await(() => 
		{
			// Runs after the task, inside one suspended update so all appends render once. Each
			// renderable series is cleared and refilled from the first ScatterDataSeries with the
			// same SeriesName, and each point carries its time and Z value as metadata.
			using (_customViewPortManager?.ChartSurface?.SuspendUpdates())//single update action
			{

                foreach (ValvarioRenderableScatterSeries series in ValvarioRenderableScatters)
				{
					series.DataSeries.FifoCapacity = null;
					series.DataSeries.Clear();
					ScatterDataSeries dSeries = scatters.Find(s => s.SeriesName == series.SeriesName);
					if (dSeries is not null)
					{
						foreach (KeyValuePair<float, ScatterPointsCollection> pair in dSeries.ScatterPoints)
						{
							foreach (ScatterPoint point in pair.Value.YPoints)
							{
								ScatterPointMetaData zValue = new ScatterPointMetaData() { Time = point.Time, ZValue = point.ZValue, RuntimeZ = _runtimeZ };
								series.DataSeries.Append(point.XValue, point.YValue, zValue);
							}
						}
					}
					// Ranges are recomputed on each pass, so the values left after the last series
					// cover all series.
					if (ChartConfig.PlotProperties.YAxisRangeMode == AxisRangeModes.Auto)
						AxisYVisibleRange = FindYRangeLimits();
					if (ChartConfig.PlotProperties.XAxisRangeMode == AxisRangeModes.Auto)
						AxisXVisibleRange = FindXRangeLimits();
				}

				OnLoggedSeriesDataLoaded();

                // Re-enabled before the pending check below, so the follow-up load is not itself
                // deferred.
                _canRefresh = true;

                ChartIsLoading = false;
			}

			// A request made during the load, or a window moved since it started, triggers one
			// more load so the chart ends on the latest window.
			if (_refreshPending || !xRange.Equals(SharedXVisibleRange))
			{
				_refreshPending = false;
				LoadLoggedSeriesData();
			}
		});
				 
	}

	// targeted invalidation to avoid any conflict with attempts to change ranges of the axis
	public void InvalidateSurface()
	{

        // Does nothing before the view is loaded or while recording.
        if (_isLoaded && NotRecording)
            this.ViewPortManager.InvalidateParentSurface(RangeMode.None);
    }

	/// <summary>
	/// Disposes the series under the lock once; repeat calls are ignored.
	/// </summary>
	protected override void DisposeChart()
	{
		if (!disposed)
		{
			lock (_scatterLock)
			{
				foreach (ValvarioRenderableScatterSeries rSeries in ValvarioRenderableScatters)
					rSeries.Dispose();

				ValvarioRenderableScatters.Clear();
			}

			disposed = true;
		}
	}

	/// <summary>
	/// A new log file rebuilds the plot on the dispatcher; a null log file leaves the chart as it
	/// is.
	/// </summary>
	protected override void OnLoadedLogFileChanged(LogFileEventArgs e)
	{
		if (e.LogFile != null)
			Factory.RunDispatcherAction(InitPlot);
	}

	/// <summary>
	/// After the base class handles the new shared time window, the surface is redrawn; auto ranges
	/// are only recomputed when data is loaded.
	/// </summary>
	protected override void OnSharedXVisibleRangeChanged(object sender, DoubleRange e)
	{
		base.OnSharedXVisibleRangeChanged(sender, e);
		InvalidateSurface();
    }
}
