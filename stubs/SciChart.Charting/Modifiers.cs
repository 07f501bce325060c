// Stands in for SciChart.Charting (SciChart.Charting.ChartModifiers): modifiers that receive the
// mouse input a surface forwards, a group holding several of them, and the rubber-band zoom that
// sets the axes' visible ranges from the dragged rectangle. Written from the callers
// (RubberBandXyZoomModifierPlus, VerticalSliceModifierPlus, ChartTimePlot.xaml, ...).
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Utility.Mouse;
using SciChart.Data.Model;

namespace SciChart.Charting.ChartModifiers
{
    /// <summary>
    /// The base of the modifiers. The surface calls OnAttached when the modifier is set on it and
    /// OnDetached when it is taken off, and forwards its mouse input.
    /// </summary>
    public abstract class ChartModifierBase : ContentControl
    {
        /// <summary>The surface the modifier is attached to; null while detached.</summary>
        internal SciChartSurface? Surface { get; private set; }

        /// <summary>Called after the modifier is attached to a surface.</summary>
        public virtual void OnAttached()
        {
        }

        /// <summary>Called before the modifier is detached from its surface.</summary>
        public virtual void OnDetached()
        {
        }

        /// <summary>Called on a double click on the surface.</summary>
        public virtual void OnModifierDoubleClick(ModifierMouseArgs e)
        {
        }

        /// <summary>Called when a button goes down on the surface.</summary>
        public virtual void OnModifierMouseDown(ModifierMouseArgs e)
        {
        }

        /// <summary>Called when the mouse moves over the surface.</summary>
        public virtual void OnModifierMouseMove(ModifierMouseArgs e)
        {
        }

        /// <summary>Called when a button goes up on the surface.</summary>
        public virtual void OnModifierMouseUp(ModifierMouseArgs e)
        {
        }

        /// <summary>Called when the mouse enters the surface.</summary>
        protected virtual void OnParentSurfaceMouseEnter()
        {
        }

        /// <summary>Called when the mouse leaves the surface.</summary>
        protected virtual void OnParentSurfaceMouseLeave()
        {
        }

        internal virtual void Attach(SciChartSurface surface)
        {
            Surface = surface;
            OnAttached();
        }

        internal virtual void Detach()
        {
            OnDetached();
            Surface = null;
        }

        internal virtual void RaiseParentSurfaceMouseEnter() => OnParentSurfaceMouseEnter();

        internal virtual void RaiseParentSurfaceMouseLeave() => OnParentSurfaceMouseLeave();
    }

    /// <summary>
    /// Several modifiers acting as one; each receives the surface's input in turn.
    /// </summary>
    [ContentProperty(nameof(ChildModifiers))]
    public class ModifierGroup : ChartModifierBase
    {
        /// <summary>Creates an empty group.</summary>
        public ModifierGroup()
        {
            ChildModifiers.CollectionChanged += OnChildModifiersChanged;
        }

        /// <summary>The modifiers in the group.</summary>
        public ObservableCollection<ChartModifierBase> ChildModifiers { get; } = new ObservableCollection<ChartModifierBase>();

        /// <inheritdoc/>
        public override void OnModifierDoubleClick(ModifierMouseArgs e) => ForEach(m => m.OnModifierDoubleClick(e));

        /// <inheritdoc/>
        public override void OnModifierMouseDown(ModifierMouseArgs e) => ForEach(m => m.OnModifierMouseDown(e));

        /// <inheritdoc/>
        public override void OnModifierMouseMove(ModifierMouseArgs e) => ForEach(m => m.OnModifierMouseMove(e));

        /// <inheritdoc/>
        public override void OnModifierMouseUp(ModifierMouseArgs e) => ForEach(m => m.OnModifierMouseUp(e));

        internal override void Attach(SciChartSurface surface)
        {
            base.Attach(surface);
            ForEach(m => m.Attach(surface));
        }

        internal override void Detach()
        {
            ForEach(m => m.Detach());
            base.Detach();
        }

        internal override void RaiseParentSurfaceMouseEnter() => ForEach(m => m.RaiseParentSurfaceMouseEnter());

        internal override void RaiseParentSurfaceMouseLeave() => ForEach(m => m.RaiseParentSurfaceMouseLeave());

        private void ForEach(Action<ChartModifierBase> action)
        {
            foreach (var modifier in ChildModifiers.ToList())
            {
                action(modifier);
            }
        }

        private void OnChildModifiersChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (Surface == null)
            {
                return;
            }
            foreach (ChartModifierBase removed in e.OldItems ?? Array.Empty<ChartModifierBase>())
            {
                removed.Detach();
            }
            foreach (ChartModifierBase added in e.NewItems ?? Array.Empty<ChartModifierBase>())
            {
                added.Attach(Surface);
            }
        }
    }

    /// <summary>
    /// Zooms both axes to the rectangle dragged with the left button.
    /// </summary>
    public class RubberBandXyZoomModifier : ChartModifierBase
    {
        /// <summary>A drag shorter than this, in pixels, is a click and does not zoom.</summary>
        private const double MinDragDistance = 4;

        private Point? _dragStart;

        /// <summary>Starts a drag when the left button goes down.</summary>
        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            if (e.MouseButtons.HasFlag(MouseButtons.Left))
            {
                _dragStart = e.MousePoint;
            }
        }

        /// <summary>Ends the drag and zooms to it when it is long enough.</summary>
        public override void OnModifierMouseUp(ModifierMouseArgs e)
        {
            if (_dragStart is Point start)
            {
                _dragStart = null;
                if ((e.MousePoint - start).Length >= MinDragDistance)
                {
                    PerformZoom(start, e.MousePoint);
                }
            }
        }

        /// <summary>Sets the visible ranges of both axes to the rectangle between the points.</summary>
        public virtual void PerformZoom(Point startPoint, Point endPoint)
        {
            if (Surface == null)
            {
                return;
            }
            ZoomAxis(Surface.XAxis, Surface.PixelToData(startPoint, true), Surface.PixelToData(endPoint, true));
            ZoomAxis(Surface.YAxis, Surface.PixelToData(startPoint, false), Surface.PixelToData(endPoint, false));
        }

        private static void ZoomAxis(IAxis axis, double from, double to)
        {
            if (axis is AxisBase axisBase)
            {
                axisBase.VisibleRange = new DoubleRange(Math.Min(from, to), Math.Max(from, to));
            }
        }
    }

    /// <summary>
    /// Shows the series values at vertical lines. Nothing is drawn, so it only receives the input.
    /// </summary>
    public class VerticalSliceModifier : ChartModifierBase
    {
    }

    /// <summary>
    /// Shows a legend of the surface's series. Nothing is drawn, so the setting is kept.
    /// </summary>
    public class LegendModifier : ChartModifierBase
    {
        /// <summary>Whether the legend is shown.</summary>
        public bool ShowLegend { get; set; }
    }
}

namespace SciChart.Charting.ChartModifiers.ViewportResetModifierObjects
{
    /// <summary>Keeps the namespace the callers import; it holds no member they use.</summary>
    internal static class NamespaceHolder
    {
    }
}
