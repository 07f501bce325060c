// Stands in for SciChart.Charting (SciChart.Charting.Visuals.RenderableSeries, .PointMarkers,
// .PaletteProviders, SciChart.Charting.Model.ChartSeries): the series a surface shows, their view
// models, the SeriesBinding markup that hands a surface its view models' series, and point markers.
// Nothing is drawn; the settings are kept and the vertical-slice hit test works on the data.
// Written from the callers (ValvarioRenderable*Series, ChartTimePlot, ChartScatterPlot, ...).
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Data.Numerics;

namespace SciChart.Charting.Visuals.RenderableSeries
{
    /// <summary>
    /// The result of a hit test.
    /// </summary>
    public class HitTestInfo
    {
        /// <summary>The X value hit, or null when nothing was hit.</summary>
        public IComparable? XValue { get; internal set; }
    }

    /// <summary>
    /// Finds the data under a point of the surface.
    /// </summary>
    public interface IHitTestProvider
    {
        /// <summary>
        /// The data at the X position of the point. With interpolate the X under the point is
        /// given; without it, the X of the nearest data point.
        /// </summary>
        HitTestInfo VerticalSliceHitTest(Point point, bool interpolate);
    }

    /// <summary>
    /// A series shown on a surface.
    /// </summary>
    public interface IRenderableSeries
    {
        /// <summary>The data shown.</summary>
        IDataSeries DataSeries { get; set; }

        /// <summary>The hit-test provider of the series.</summary>
        IHitTestProvider HitTestProvider { get; }

        /// <summary>Whether the series is shown.</summary>
        bool IsVisible { get; set; }

        /// <summary>The line colour.</summary>
        Color Stroke { get; set; }
    }

    /// <summary>
    /// The base of the series a surface shows.
    /// </summary>
    public abstract class BaseRenderableSeries : FrameworkElement, IRenderableSeries, IHitTestProvider
    {
        /// <inheritdoc/>
        public IDataSeries DataSeries { get; set; }

        /// <inheritdoc/>
        public IHitTestProvider HitTestProvider => this;

        /// <inheritdoc/>
        public new bool IsVisible { get; set; } = true;

        /// <summary>How the data is thinned before drawing.</summary>
        public ResamplingMode ResamplingMode { get; set; }

        /// <inheritdoc/>
        public Color Stroke { get; set; }

        /// <summary>The line thickness in pixels.</summary>
        public double StrokeThickness { get; set; }

        /// <summary>The surface showing the series, set when it joins the surface's series.</summary>
        internal SciChartSurface? ParentSurface { get; set; }

        /// <inheritdoc/>
        public HitTestInfo VerticalSliceHitTest(Point point, bool interpolate)
        {
            var info = new HitTestInfo();
            if (ParentSurface == null || DataSeries is not IDataExtents data
                || !data.TryGetExtents(out double xMin, out double xMax, out _, out _))
            {
                return info;
            }

            double x = Math.Clamp(ParentSurface.PixelToData(point, true), xMin, xMax);
            var nearest = data.NearestX(x);
            info.XValue = interpolate && nearest != null ? (IComparable)Convert.ChangeType(x, nearest.GetType()) : nearest;
            return info;
        }
    }

    /// <summary>
    /// A series drawn as a line.
    /// </summary>
    public class FastLineRenderableSeries : BaseRenderableSeries
    {
    }

    /// <summary>
    /// Binds a surface's RenderableSeries to a view model's collection of series view models: each
    /// time the collection is set, the surface gets one series per view model, holding its data and
    /// visibility.
    /// </summary>
    public class SeriesBinding : MarkupExtension, IValueConverter
    {
        private readonly string _path;

        /// <summary>Binds to the view models' collection at the path.</summary>
        public SeriesBinding(string path)
        {
            _path = path;
        }

        /// <inheritdoc/>
        public override object ProvideValue(IServiceProvider serviceProvider) =>
            new Binding(_path) { Converter = this }.ProvideValue(serviceProvider);

        /// <inheritdoc/>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            new ObservableCollection<IRenderableSeries>((value as IEnumerable<IRenderableSeriesViewModel> ?? [])
                .Select(vm => new FastLineRenderableSeries { DataSeries = (vm as BaseRenderableSeriesViewModel)?.DataSeries, IsVisible = vm.IsVisible }));

        /// <inheritdoc/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}

namespace SciChart.Charting.Visuals.PaletteProviders
{
    /// <summary>
    /// Gives colours per point. The project's providers implement it; nothing is drawn here.
    /// </summary>
    public interface IPaletteProvider
    {
    }
}

namespace SciChart.Charting.Visuals.PointMarkers
{
    /// <summary>
    /// A marker drawn at each point.
    /// </summary>
    public interface IPointMarker
    {
    }

    /// <summary>
    /// The base of the point markers: size from Width and Height, colours and outline.
    /// </summary>
    public abstract class BasePointMarker : FrameworkElement, IPointMarker
    {
        /// <summary>The fill colour.</summary>
        public Color Fill { get; set; }

        /// <summary>The outline colour.</summary>
        public Color Stroke { get; set; }

        /// <summary>The outline thickness.</summary>
        public double StrokeThickness { get; set; }
    }

    /// <summary>A cross marker.</summary>
    public class CrossPointMarker : BasePointMarker
    {
    }

    /// <summary>A round marker.</summary>
    public class EllipsePointMarker : BasePointMarker
    {
    }

    /// <summary>A triangle pointing down.</summary>
    public class InvertedTrianglePointMarker : BasePointMarker
    {
    }

    /// <summary>A square marker.</summary>
    public class SquarePointMarker : BasePointMarker
    {
    }

    /// <summary>A triangle pointing up.</summary>
    public class TrianglePointMarker : BasePointMarker
    {
    }

    /// <summary>An X marker.</summary>
    public class XPointMarker : BasePointMarker
    {
    }
}

namespace SciChart.Charting.Model.ChartSeries
{
    /// <summary>
    /// A view model describing a series for a surface bound to view models.
    /// </summary>
    public interface IRenderableSeriesViewModel
    {
        /// <summary>Whether the series is shown.</summary>
        bool IsVisible { get; set; }

        /// <summary>The line colour; null leaves the style's colour.</summary>
        Color? Stroke { get; set; }

        /// <summary>The key of the style applied to the series.</summary>
        string StyleKey { get; set; }
    }

    /// <summary>
    /// The settings every series view model has.
    /// </summary>
    public abstract class BaseRenderableSeriesViewModel : IRenderableSeriesViewModel
    {
        /// <summary>The data shown.</summary>
        public IDataSeries DataSeries { get; set; }

        /// <summary>Gives colours per point.</summary>
        public IPaletteProvider PaletteProvider { get; set; }

        /// <summary>The marker drawn at each point.</summary>
        public IPointMarker PointMarker { get; set; }

        /// <inheritdoc/>
        public Color? Stroke { get; set; }

        /// <summary>The line thickness in pixels.</summary>
        public double StrokeThickness { get; set; }

        /// <inheritdoc/>
        public bool IsVisible { get; set; } = true;

        /// <inheritdoc/>
        public string StyleKey { get; set; }
    }

    /// <summary>A line series view model.</summary>
    public class LineRenderableSeriesViewModel : BaseRenderableSeriesViewModel
    {
    }

    /// <summary>A scatter series view model.</summary>
    public class XyScatterRenderableSeriesViewModel : BaseRenderableSeriesViewModel
    {
    }
}
