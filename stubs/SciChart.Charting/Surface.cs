// Stands in for SciChart.Charting (SciChart.Charting.Visuals, .Visuals.Annotations,
// .ViewportManagers, SciChart.Charting.VisualXcceleratorEngine): the 2D chart surface as a WPF
// control that holds its series, axes and modifier and forwards mouse input to the modifier, the
// scrollbar, annotations and the renderer engine settings. Nothing is drawn. Written from the
// callers (ChartTimePlot, LoggingMainView, AxisEditorViewModel, App, ...).
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Utility.Mouse;
using SciChart.Data.Model;
using SciChart.Drawing.VisualXcceleratorRasterizer;

[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.Axes")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.RenderableSeries")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.ChartModifiers")]

namespace SciChart.Charting
{
    /// <summary>
    /// The accelerated renderer. Nothing is drawn, so restarting it only keeps the settings.
    /// </summary>
    public static class VisualXcceleratorEngine
    {
        private static VxRenderSettings? _settings;

        /// <summary>Restarts the renderer with the settings.</summary>
        public static void RestartEngine(VxRenderSettings settings)
        {
            _settings = settings;
        }
    }
}

namespace SciChart.Charting.Visuals
{
    /// <summary>
    /// The base of the surfaces: an empty plot-area panel that fills the control and takes the
    /// mouse, so positions can be read relative to it.
    /// </summary>
    public abstract class SciChartSurfaceBase : Control, IDisposable
    {
        private readonly Grid _gridLinesPanel = new Grid { Background = Brushes.Transparent };

        /// <summary>Creates the surface with its plot-area panel.</summary>
        protected SciChartSurfaceBase()
        {
            AddVisualChild(_gridLinesPanel);
        }

        /// <summary>The plot-area panel; mouse positions are taken relative to it.</summary>
        public Panel GridLinesPanel => _gridLinesPanel;

        /// <inheritdoc/>
        protected override int VisualChildrenCount => 1;

        /// <inheritdoc/>
        protected override Visual GetVisualChild(int index) => _gridLinesPanel;

        /// <inheritdoc/>
        protected override Size MeasureOverride(Size constraint)
        {
            _gridLinesPanel.Measure(constraint);
            return _gridLinesPanel.DesiredSize;
        }

        /// <inheritdoc/>
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _gridLinesPanel.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        /// <summary>
        /// Holds back redrawing until the returned object is disposed. Nothing is drawn, so there
        /// is nothing to hold back.
        /// </summary>
        public IDisposable SuspendUpdates() => new UpdateSuspender();

        /// <summary>Releases the surface's series and modifier.</summary>
        public virtual void Dispose()
        {
        }

        private sealed class UpdateSuspender : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    /// <summary>
    /// A 2D chart: series, X and Y axes and a modifier that receives the mouse.
    /// </summary>
    public class SciChartSurface : SciChartSurfaceBase, IReceiveMouseEvents
    {
        /// <summary>Identifies the RenderableSeries property.</summary>
        public static readonly DependencyProperty RenderableSeriesProperty =
            DependencyProperty.Register(nameof(RenderableSeries), typeof(ObservableCollection<IRenderableSeries>), typeof(SciChartSurface),
                new PropertyMetadata(null, OnRenderableSeriesChanged));

        /// <summary>Identifies the XAxis property.</summary>
        public static readonly DependencyProperty XAxisProperty =
            DependencyProperty.Register(nameof(XAxis), typeof(IAxis), typeof(SciChartSurface));

        /// <summary>Identifies the YAxis property.</summary>
        public static readonly DependencyProperty YAxisProperty =
            DependencyProperty.Register(nameof(YAxis), typeof(IAxis), typeof(SciChartSurface));

        /// <summary>Identifies the ChartModifier property.</summary>
        public static readonly DependencyProperty ChartModifierProperty =
            DependencyProperty.Register(nameof(ChartModifier), typeof(ChartModifierBase), typeof(SciChartSurface),
                new PropertyMetadata(null, OnChartModifierChanged));

        /// <summary>Creates a surface with an empty series collection.</summary>
        public SciChartSurface()
        {
            RenderableSeries = new ObservableCollection<IRenderableSeries>();
        }

        /// <summary>
        /// Takes the runtime licence key. The stand-in has nothing to unlock: no key is checked or
        /// accepted as valid.
        /// </summary>
        public static void SetRuntimeLicenseKey(string key)
        {
        }

        /// <summary>The series shown.</summary>
        public ObservableCollection<IRenderableSeries> RenderableSeries
        {
            get => (ObservableCollection<IRenderableSeries>)GetValue(RenderableSeriesProperty);
            set => SetValue(RenderableSeriesProperty, value);
        }

        /// <summary>The X axis.</summary>
        public IAxis XAxis
        {
            get => (IAxis)GetValue(XAxisProperty);
            set => SetValue(XAxisProperty, value);
        }

        /// <summary>The Y axis.</summary>
        public IAxis YAxis
        {
            get => (IAxis)GetValue(YAxisProperty);
            set => SetValue(YAxisProperty, value);
        }

        /// <summary>The modifier that receives the mouse; attached while it is set here.</summary>
        public ChartModifierBase ChartModifier
        {
            get => (ChartModifierBase)GetValue(ChartModifierProperty);
            set => SetValue(ChartModifierProperty, value);
        }

        /// <summary>Fits both axes to the data of the visible series.</summary>
        public void ZoomExtents()
        {
            ZoomExtentsAxis(XAxis, true);
            ZoomExtentsY();
        }

        /// <summary>Fits the Y axis to the data of the visible series.</summary>
        public void ZoomExtentsY() => ZoomExtentsAxis(YAxis, false);

        /// <summary>Detaches the modifier and lets go of the series.</summary>
        public override void Dispose()
        {
            ChartModifier = null;
            RenderableSeries = new ObservableCollection<IRenderableSeries>();
        }

        /// <summary>
        /// The data value at a point of the plot area, on the X axis or the Y axis. An axis with
        /// no visible range spans the data.
        /// </summary>
        internal double PixelToData(Point point, bool xAxis)
        {
            var (min, max) = (xAxis ? XAxis : YAxis) is AxisBase { VisibleRange: DoubleRange range }
                ? (range.Min, range.Max)
                : DataRange(xAxis) ?? (0, 0);
            double size = xAxis ? GridLinesPanel.ActualWidth : GridLinesPanel.ActualHeight;
            if (size <= 0)
            {
                return min;
            }
            double fraction = xAxis ? point.X / size : 1 - point.Y / size;
            return min + fraction * (max - min);
        }

        /// <inheritdoc/>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            var args = ModifierArgs(e, e.ChangedButton == MouseButton.Left);
            if (e.ClickCount == 2)
            {
                ChartModifier?.OnModifierDoubleClick(args);
            }
            else
            {
                ChartModifier?.OnModifierMouseDown(args);
            }
        }

        /// <inheritdoc/>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            ChartModifier?.OnModifierMouseMove(ModifierArgs(e, e.LeftButton == MouseButtonState.Pressed));
        }

        /// <inheritdoc/>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            ChartModifier?.OnModifierMouseUp(ModifierArgs(e, e.ChangedButton == MouseButton.Left));
        }

        /// <inheritdoc/>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            ChartModifier?.RaiseParentSurfaceMouseEnter();
        }

        /// <inheritdoc/>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            ChartModifier?.RaiseParentSurfaceMouseLeave();
        }

        private ModifierMouseArgs ModifierArgs(MouseEventArgs e, bool left)
        {
            return new ModifierMouseArgs
            {
                MousePoint = e.GetPosition(GridLinesPanel),
                IsMaster = true,
                MouseButtons = left ? MouseButtons.Left : default,
                Source = this,
            };
        }

        private void ZoomExtentsAxis(IAxis axis, bool xAxis)
        {
            if (axis is AxisBase axisBase && DataRange(xAxis) is var (min, max))
            {
                axisBase.VisibleRange = new DoubleRange(min, max);
            }
        }

        /// <summary>The X or Y extent of the data of the visible series, or null when there is none.</summary>
        private (double Min, double Max)? DataRange(bool xAxis)
        {
            (double Min, double Max)? result = null;
            foreach (var series in RenderableSeries ?? Enumerable.Empty<IRenderableSeries>())
            {
                if (series.IsVisible && series.DataSeries is IDataExtents data
                    && data.TryGetExtents(out double xMin, out double xMax, out double yMin, out double yMax))
                {
                    double min = xAxis ? xMin : yMin;
                    double max = xAxis ? xMax : yMax;
                    result = result is var (rMin, rMax) ? (Math.Min(rMin, min), Math.Max(rMax, max)) : (min, max);
                }
            }
            return result;
        }

        private void OnSeriesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var series in e.OldItems?.OfType<BaseRenderableSeries>() ?? Enumerable.Empty<BaseRenderableSeries>())
            {
                series.ParentSurface = null;
            }
            foreach (var series in RenderableSeries.OfType<BaseRenderableSeries>())
            {
                series.ParentSurface = this;
            }
        }

        private static void OnRenderableSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var surface = (SciChartSurface)d;
            if (e.OldValue is ObservableCollection<IRenderableSeries> oldSeries)
            {
                oldSeries.CollectionChanged -= surface.OnSeriesCollectionChanged;
                foreach (var series in oldSeries.OfType<BaseRenderableSeries>())
                {
                    series.ParentSurface = null;
                }
            }
            if (e.NewValue is ObservableCollection<IRenderableSeries> newSeries)
            {
                newSeries.CollectionChanged += surface.OnSeriesCollectionChanged;
                surface.OnSeriesCollectionChanged(newSeries, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        private static void OnChartModifierChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (e.OldValue as ChartModifierBase)?.Detach();
            (e.NewValue as ChartModifierBase)?.Attach((SciChartSurface)d);
        }
    }

    /// <summary>
    /// A scrollbar over the range of an axis.
    /// </summary>
    public class SciChartScrollbar : Control
    {
        /// <summary>Identifies the Axis property.</summary>
        public static readonly DependencyProperty AxisProperty =
            DependencyProperty.Register(nameof(Axis), typeof(IAxis), typeof(SciChartScrollbar));

        /// <summary>The axis scrolled.</summary>
        public IAxis Axis
        {
            get => (IAxis)GetValue(AxisProperty);
            set => SetValue(AxisProperty, value);
        }
    }
}

namespace SciChart.Charting.Visuals.Annotations
{
    /// <summary>
    /// The base of the annotations placed over a surface.
    /// </summary>
    public abstract class AnnotationBase : FrameworkElement
    {
        /// <summary>The surface the annotation sits in, found up the visual tree; null when none.</summary>
        public SciChartSurface? ParentSurface
        {
            get
            {
                DependencyObject? parent = this;
                while (parent != null && parent is not SciChartSurface)
                {
                    parent = VisualTreeHelper.GetParent(parent);
                }
                return parent as SciChartSurface;
            }
        }

        /// <summary>Called when a mouse button goes down on the annotation.</summary>
        protected virtual void OnAnnotationMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <inheritdoc/>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            OnAnnotationMouseDown(this, e);
        }
    }

    /// <summary>A vertical line at an X value.</summary>
    public class VerticalLineAnnotation : AnnotationBase
    {
    }
}

namespace SciChart.Charting.ViewportManagers
{
    /// <summary>
    /// Decides the visible ranges of a surface. The project implements it.
    /// </summary>
    public interface IViewportManager
    {
        /// <summary>Fits the X axis to the data over the given time.</summary>
        void AnimateZoomExtentsX(TimeSpan duration);

        /// <summary>Redraws the surface, adjusting its axes as the mode says.</summary>
        void InvalidateParentSurface(RangeMode rangeMode);
    }
}
