// Stands in for SciChart.Charting (SciChart.Charting.Visuals.Axes, .Axes.LabelProviders): axes that
// hold their visible range and auto-range setting, and the numeric label provider the project
// derives from. Written from the callers (ChartTimePlot, GaugeStripChartView, LoggingMainView, ...).
using System.Windows;
using SciChart.Data.Model;

namespace SciChart.Charting.Visuals.Axes
{
    /// <summary>When an axis fits its range to the data.</summary>
    public enum AutoRange
    {
        /// <summary>The range is only changed by code or zooming.</summary>
        Never,

        /// <summary>The range follows the data.</summary>
        Always,
    }

    /// <summary>
    /// The settings every axis has.
    /// </summary>
    public interface IAxisCore
    {
        /// <summary>When the axis fits its range to the data.</summary>
        AutoRange AutoRange { get; set; }
    }

    /// <summary>
    /// An axis of a surface.
    /// </summary>
    public interface IAxis : IAxisCore
    {
    }

    /// <summary>
    /// The base of the axes: the visible range and the auto-range setting.
    /// </summary>
    public abstract class AxisBase : FrameworkElement, IAxis
    {
        /// <summary>Identifies the VisibleRange property.</summary>
        public static readonly DependencyProperty VisibleRangeProperty =
            DependencyProperty.Register(nameof(VisibleRange), typeof(IRange), typeof(AxisBase));

        /// <summary>The range shown; null until set or fitted.</summary>
        public IRange VisibleRange
        {
            get => (IRange)GetValue(VisibleRangeProperty);
            set => SetValue(VisibleRangeProperty, value);
        }

        /// <summary>Identifies the AxisTitle property.</summary>
        public static readonly DependencyProperty AxisTitleProperty =
            DependencyProperty.Register(nameof(AxisTitle), typeof(string), typeof(AxisBase));

        /// <summary>The title written beside the axis.</summary>
        public string AxisTitle
        {
            get => (string)GetValue(AxisTitleProperty);
            set => SetValue(AxisTitleProperty, value);
        }

        /// <inheritdoc/>
        public AutoRange AutoRange { get; set; }
    }

    /// <summary>
    /// An axis of numbers.
    /// </summary>
    public class NumericAxis : AxisBase
    {
    }
}

namespace SciChart.Charting.Visuals.Axes.LabelProviders
{
    /// <summary>
    /// Turns axis values into label text.
    /// </summary>
    public class NumericLabelProvider
    {
        /// <summary>Called when the provider is attached to an axis; the labels use no axis setting.</summary>
        public virtual void Init(IAxisCore parentAxis)
        {
        }

        /// <summary>Called before the labels of an axis are formatted.</summary>
        public virtual void OnBeginAxisDraw()
        {
        }

        /// <summary>The label text for a value.</summary>
        public virtual string FormatLabel(IComparable dataValue) => Convert.ToString(dataValue) ?? string.Empty;

        /// <summary>The text shown next to the cursor for a value.</summary>
        public virtual string FormatCursorLabel(IComparable dataValue) => FormatLabel(dataValue);
    }
}
