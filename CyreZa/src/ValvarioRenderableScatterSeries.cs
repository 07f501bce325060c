namespace CyreZa;

using Valvario.Common;
using CyreZa.Core;
using Prism.Mvvm;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.PointMarkers;

/// <summary>
/// Scatter series for Valvario SciChart.
/// </summary>
public class ValvarioRenderableScatterSeries : BindableBase, IDisposable
{
  private readonly string _noData;
  private bool _disposed;
  private System.Windows.Media.Color _stroke;
  private System.Windows.Media.Color _valueColour;
  private IRuntime _runtimeY;
  private IRuntime _runtimeX;
  private IRuntime _runtimeZ;
  private IRenderableSeriesViewModel _renderableSeriesViewModel;
  private IXyDataSeries<float, float> _dataSeries;
  private IPaletteProvider _paletteProvider;
  private CyreZa.Core.PointMarkerTypes _pointMarkerType;

  /// <summary>
  /// Gets or sets the view model.
  /// </summary>
  public IRenderableSeriesViewModel RenderableSeriesViewModel
  {
    get => _renderableSeriesViewModel;
    set
    {
      SetProperty (ref _renderableSeriesViewModel, value);
      // IsVisible is read through the view model, so replacing the view model changes it without
      // going through its own setter.
      RaisePropertyChanged (nameof (IsVisible));
    }
  }

  /// <summary>
  /// SciChart data series.
  /// </summary>
  public IXyDataSeries<float, float> DataSeries
  {
    get => _dataSeries;
    set
    {
      SetProperty (ref _dataSeries, value);
      // SeriesName is taken from the data series, so a new series means a new name.
      RaisePropertyChanged (nameof (SeriesName));
    }
  }

  /// <summary>
  /// Gets or sets data runtime.
  /// </summary>
  public IRuntime RuntimeY
  {
    get => _runtimeY;
    set => SetProperty (ref _runtimeY, value);
  }

  /// <summary>
  /// Gets or sets X value runtime.
  /// </summary>
  public IRuntime RuntimeX
  {
    get => _runtimeX;
    set => SetProperty (ref _runtimeX, value);
  }

  /// <summary>
  /// Gets or sets z value runtime.
  /// </summary>
  public IRuntime RuntimeZ
  {
    get => _runtimeZ;
    set => SetProperty (ref _runtimeZ, value);
  }

  /// <summary>
  /// Data provider.
  /// </summary>
  public SeriesDataProvider DataProvider { get; set; }

  /// <summary>
  /// Gets or sets series stroke colour.
  /// </summary>
  public System.Windows.Media.Color Stroke
  {
    get => _stroke;
    set
    {
      SetProperty (ref _stroke, value);
      SetStrokeColour (value);
    }
  }

  /// <summary>
  /// Gets or sets the log value colour.
  /// </summary>
  public System.Windows.Media.Color ValueColour
  {
    get => _valueColour;
    set => SetProperty (ref _valueColour, value);
  }

  /// <summary>
  /// Gets or sets the palette provider.
  /// </summary>
  public IPaletteProvider PaletteProvider
  {
    get => _paletteProvider;
    set => SetProperty (ref _paletteProvider, value);
  }

  /// <summary>
  /// Gets or sets whether the series is visible.
  /// </summary>
  public bool IsVisible
  {
    get => RenderableSeriesViewModel != null && RenderableSeriesViewModel.IsVisible;
    set
    {
      if (RenderableSeriesViewModel != null)
      {
        RenderableSeriesViewModel.IsVisible = value;
      }

      RaisePropertyChanged (nameof (IsVisible));
    }
  }

  /// <summary>
  /// Gets the series name.
  /// </summary>
  public string SeriesName => DataSeries?.SeriesName;

  /// <summary>
  /// Gets the y-axis log value.
  /// </summary>
  public string LogValue
  {
    get
    {
      // In slice mode the value shown is the one at the slice cursor; otherwise it is the latest
      // logged value.
      var value = RuntimeY is null
                  ? _noData
                  : Factory.DataLogger.Status == DataLoggingStatus.Recording
                  ? RuntimeY.DisplayValueString
                  : RuntimeY.GetLoggedValueString ();

      // Reading LogValue also sets ValueColour. The text is grey when it matches the localised
      // no-data string, and the series stroke colour otherwise.
      if (value == _noData)
      {
        ValueColour = System.Windows.Media.Colors.Gray;
      }
      else
      {
        ValueColour = Stroke;
      }

      return value;
    }
  }

  /// <summary>
  /// Gets or sets the point marker type (circle etc).
  /// </summary>
  public CyreZa.Core.PointMarkerTypes PointMarkerType
  {
    get => _pointMarkerType;
    set
    {
      // SetProperty returns true only when the value really changed, so PointMarker is raised only
      // then.
      if (SetProperty (ref _pointMarkerType, value))
      {
        RaisePropertyChanged (nameof (PointMarker));
      }
    }
  }

  /// <summary>
  /// Gets the point marker type as a string.
  /// </summary>
  public string PointMarker => PointMarkerType.GetDescription ();

  /// <summary>
  /// Initializes a new instance of the <see cref="ValvarioRenderableScatterSeries"/> class.
  /// </summary>
  public ValvarioRenderableScatterSeries ()
  {
    _noData = Core.Languages.StringsGeneral.RuntimeNoData;
    Stroke = System.Windows.Media.Colors.White;
    // This is a static event, so it holds a reference to this instance until Dispose unsubscribes.
    BaseLoggingViewModel.SlicePositionChanged += BaseLoggingViewModel_SlicePositionChanged;
  }

  /// <inheritdoc/>
  ~ValvarioRenderableScatterSeries () => Dispose ();

  private void BaseLoggingViewModel_SlicePositionChanged (object sender, SlicePositionEventArgs e)
  {
    // Moving the slice changes which logged value LogValue returns, so bindings must read it
    // again.
    RaisePropertyChanged (nameof (LogValue));
  }

  /// <summary>
  /// Creates a new instance of the <see cref="ValvarioRenderableScatterSeries"/> class with a <see cref="XyDataSeries{TX,TY}"/> added.
  /// </summary>
  /// <param name="runtimeX"></param>
  /// <param name="runtimeY"></param>
  /// <param name="runtimeZ"></param>
  /// <param name="colour">Colour.</param>
  /// <param name="zMin"></param>
  /// <param name="zMax"></param>
  /// <param name="pointType"></param>
  /// <param name="size"></param>
  /// <param name="strokeThickness"></param>
  /// <param name="useColourAxis"></param>
  /// <returns>Line series.</returns>
  public static ValvarioRenderableScatterSeries? CreateViewModelSeries (IRuntime? runtimeX,
                                                                       IRuntime? runtimeY,
                                                                       IRuntime? runtimeZ,
                                                                       string colour,
                                                                       double zMin,
                                                                       double zMax,
                                                                       CyreZa.Core.PointMarkerTypes pointType = CyreZa.Core.PointMarkerTypes.Circle,
                                                                       double size = 6,
                                                                       double strokeThickness = 2,
                                                                       bool useColourAxis = false)
  {
    const string methodName = nameof (CreateViewModelSeries);

    // X and Y are both needed to plot a point. Z is optional and only feeds the palette colouring.
    if (runtimeY is null)
    {
      return null;
    }

    if (runtimeX is null)
    {
      return null;
    }

    IPaletteProvider paletteProvider = new ScatterPointMarkerPaletteProvider ()
    {
      RuntimeZ = runtimeZ,
      ZMin = zMin,
      ZMax = zMax,
      UseColourAxis = useColourAxis,
      PointMarkerType = pointType,
    };

    // X comes from a runtime's value, which rises and falls, so points are taken in any X order.
    var dataSeries = new XyDataSeries<float, float> ()
    {
      SeriesName = runtimeY.LabelWithUnits,
      AcceptsUnsortedData = true,
    };

    System.Windows.Media.Color fill = System.Windows.Media.Colors.Transparent;
    System.Windows.Media.Color stroke;

    try
    {
      // ConvertFromString takes named colours or hex strings. Any parse failure falls back to
      // white and is logged at Debug level.
      stroke = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString (colour);
    }
    catch (Exception ex)
    {
      stroke = System.Windows.Media.Colors.White;
      Factory.Logger.Log (ex,
                          "Cannot get colour from string: " + colour,
                          LogLevel.Debug,
                          methodName);
    }

    IPointMarker pointMarker = CreatePointMarker (pointType,
                                                         size,
                                                         strokeThickness,
                                                         fill,
                                                         stroke);

    // Fallback chain for the view model stroke: a transparent stroke takes the fill colour. Fill
    // is always Transparent here, so that case ends up white.
    System.Windows.Media.Color? strokeColour = stroke;

    if (strokeColour == System.Windows.Media.Colors.Transparent)
    {
      strokeColour = fill;
    }

    if (strokeColour == System.Windows.Media.Colors.Transparent)
    {
      strokeColour = System.Windows.Media.Colors.White;
    }

    var renderableSeriesViewModel = new XyScatterRenderableSeriesViewModel ()
    {
      DataSeries = dataSeries,
      PointMarker = pointMarker,
      PaletteProvider = paletteProvider,
      Stroke = strokeColour
    };

    var newSeries = new ValvarioRenderableScatterSeries ()
    {
      DataSeries = dataSeries,
      RenderableSeriesViewModel = renderableSeriesViewModel,
      RuntimeY = runtimeY,
      RuntimeX = runtimeX,
      RuntimeZ = runtimeZ,
      DataProvider = new SeriesDataProvider (runtimeY),
      PaletteProvider = paletteProvider,
      PointMarkerType = pointType,
    };

    // Decimals is clamped to the range 0 to 4.
    var rounding = runtimeY.Decimals.LimitToRange (0, 4);

    newSeries.DataProvider.SubscribeUpdates (newValues =>
                                                      {
                                                        // A batch is appended only if its first X is more
                                                        // than 0.02 beyond the current XMax. For example,
                                                        // with XMax 10.00 a batch starting at 10.01 is
                                                        // dropped and one starting at 10.03 is appended. The
                                                        // surface is still zoomed to fit either way.
                                                        if (newValues.XValues[0] - 0.02 > (float)dataSeries.XMax)
                                                        {
                                                          dataSeries.Append (newValues.XValues, newValues.YValues);
                                                        }

                                                        dataSeries.InvalidateParentSurface (RangeMode.ZoomToFit, true);
                                                      });

    // An empty colour string falls back to the Y runtime's colour, which also recolours the marker
    // and the view model stroke built above.
    if (!colour.HasData ())
    {
      colour = runtimeY.Colour;
    }

    newSeries.SetSeriesColour (colour);

    // RuntimeX and RuntimeY are non-null here because of the early returns. Dispose removes these
    // handlers.
    newSeries.RuntimeY.PropertiesChanged += newSeries.OnRuntimePropertiesChanged;
    newSeries.RuntimeX.PropertiesChanged += newSeries.OnRuntimePropertiesChanged;

    if (runtimeZ != null)
    {
      newSeries.RuntimeZ.PropertiesChanged += newSeries.OnRuntimePropertiesChanged;
    }

    return newSeries;
  }

  /// <summary>
  /// Find the highest resolution series.
  /// </summary>
  /// <param name="seriesList"></param>
  /// <returns></returns>
  public static ValvarioRenderableScatterSeries? FindHighestResolutionSeries (ICollection<ValvarioRenderableScatterSeries>? seriesList)
  {
    if (seriesList is null)
    {
      return null;
    }

    if (seriesList.Count == 0)
    {
      return null;
    }

    // Ranks series by the number of X points. On a tie the earlier series in the list wins.
    ValvarioRenderableScatterSeries? highestResSeries = seriesList.First ();

    foreach (var series in seriesList)
    {
      if (highestResSeries is not null)
      {
        if (series.DataSeries.XValues.Count > highestResSeries.DataSeries.XValues.Count)
        {
          highestResSeries = series;
        }
      }
    }

    return highestResSeries;
  }

  /// <summary>
  /// Creates a point marker.
  /// </summary>
  /// <param name="pointType"></param>
  /// <param name="size"></param>
  /// <param name="strokeThickness"></param>
  /// <param name="fill"></param>
  /// <param name="stroke"></param>
  /// <returns></returns>
  public static IPointMarker CreatePointMarker (CyreZa.Core.PointMarkerTypes pointType, double size, double strokeThickness, System.Windows.Media.Color fill, System.Windows.Media.Color stroke)
  {
    // Any marker type not matched below, including None, gives an ellipse.
    if (pointType == CyreZa.Core.PointMarkerTypes.Square)
    {
      return new SquarePointMarker ()
      {
        StrokeThickness = strokeThickness,
        Stroke = stroke,
        Fill = fill,
        Height = size,
        Width = size
      };
    }

    if (pointType == CyreZa.Core.PointMarkerTypes.Triangle)
    {
      return new TrianglePointMarker ()
      {
        StrokeThickness = strokeThickness,
        Stroke = stroke,
        Fill = fill,
        Height = size,
        Width = size
      };
    }

    if (pointType == CyreZa.Core.PointMarkerTypes.InverseTriangle)
    {
      return new InvertedTrianglePointMarker ()
      {
        StrokeThickness = strokeThickness,
        Stroke = stroke,
        Fill = fill,
        Height = size,
        Width = size
      };
    }

    if (pointType == CyreZa.Core.PointMarkerTypes.X)
    {
      return new XPointMarker ()
      {
        StrokeThickness = strokeThickness,
        Stroke = stroke,
        Fill = fill,
        Height = size,
        Width = size
      };
    }

    if (pointType == CyreZa.Core.PointMarkerTypes.Cross)
    {
      return new CrossPointMarker ()
      {
        StrokeThickness = strokeThickness,
        Stroke = stroke,
        Fill = fill,
        Height = size,
        Width = size
      };
    }

    return new EllipsePointMarker ()
    {
      StrokeThickness = strokeThickness,
      Stroke = stroke,
      Fill = fill,
      Height = size,
      Width = size
    };
  }

  /// <summary>
  /// Sets the series colour when a new colour is selected.
  /// </summary>
  /// <param name="newColour"></param>
  public void SetSeriesColour (System.Windows.Media.Color newColour)
  {
    Stroke = newColour;
  }

  /// <summary>
  /// Set colour from string (e.g. FF000000 or Black)
  /// </summary>
  /// <param name="newColour"></param>
  public void SetSeriesColour (string newColour)
  {
    // White is kept as the stroke when the string cannot be parsed. That failure is logged at Info
    // level.
    System.Windows.Media.Color stroke = System.Windows.Media.Colors.White;

    try
    {
      stroke = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString (newColour);
    }
    catch (Exception ex)
    {
      Factory.Logger.Log (ex, moreInfo: $"Failed to set scatter series colour from string \"{newColour}\"", level: LogLevel.Informative);
    }

    Stroke = stroke;
  }

  private void SetStrokeColour (System.Windows.Media.Color newColour)
  {
    if (RenderableSeriesViewModel != null)
    {
      try
      {
        RenderableSeriesViewModel.Stroke = newColour;
        if ((RenderableSeriesViewModel as XyScatterRenderableSeriesViewModel)?.PointMarker is BasePointMarker pointMarker)
        {
          pointMarker.Stroke = newColour;
        }
      }
      catch
      {
        RenderableSeriesViewModel.Stroke = System.Windows.Media.Colors.White;
      }
    }
  }

  private void OnRuntimePropertiesChanged (object sender, RuntimeEventArgs e)
  {
    // A runtime property change can alter the label, visibility and displayed value, so all three
    // are raised.
    RaisePropertyChanged (nameof (SeriesName));
    RaisePropertyChanged (nameof (IsVisible));
    RaisePropertyChanged (nameof (LogValue));
  }

  /// <summary>
  /// Append times and value if there is a new value logged.
  /// </summary>
  public void Append ()
  {
    if (DataSeries == null)
    {
      return;
    }

    if (RuntimeY == null)
    {
      return;
    }

    if (RuntimeX == null)
    {
      return;
    }

    // Appends one point built from the latest logged X and Y values.
    DataSeries.Append (RuntimeX.LoggedSeries.LatestYValue, RuntimeY.LoggedSeries.LatestYValue);
    RaisePropertyChanged (nameof (LogValue));
  }

  /// <inheritdoc/>
  public void Dispose ()
  {
    // Repeated calls do nothing. Clearing the runtimes makes any later Append return early.
    if (!_disposed)
    {
      // The static event must be unsubscribed, or the event keeps this instance alive.
      BaseLoggingViewModel.SlicePositionChanged -= BaseLoggingViewModel_SlicePositionChanged;

      if (RuntimeY != null)
      {
        RuntimeY.PropertiesChanged -= OnRuntimePropertiesChanged;
      }

      if (RuntimeX != null)
      {
        RuntimeX.PropertiesChanged -= OnRuntimePropertiesChanged;
      }

      if (RuntimeZ != null)
      {
        RuntimeZ.PropertiesChanged -= OnRuntimePropertiesChanged;
      }

      RuntimeY = null;
      RuntimeX = null;
      RuntimeZ = null;
      _disposed = true;
    }
  }
}
