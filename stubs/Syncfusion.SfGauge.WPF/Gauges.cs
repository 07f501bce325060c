// Stands in for Syncfusion.SfGauge.WPF (Syncfusion.UI.Xaml.Gauges, Syncfusion.Windows.Controls.Gauge):
// circular and linear gauges that hold their scales, pointers and ranges, and pointers that hold
// their values. Nothing is drawn. Written from the callers (GaugeDialView, GaugeLinearTargetView).
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.UI.Xaml.Gauges
{
    /// <summary>The look of a circular gauge pointer.</summary>
    public enum CircularPointerType
    {
        /// <summary>A needle.</summary>
        NeedlePointer,

        /// <summary>A symbol on the rim.</summary>
        SymbolPointer,
    }

    /// <summary>The look of a linear gauge pointer.</summary>
    public enum LinearPointerType
    {
        /// <summary>A symbol beside the scale.</summary>
        SymbolPointer,

        /// <summary>A bar along the scale.</summary>
        BarPointer,
    }

    /// <summary>
    /// A round gauge made of scales.
    /// </summary>
    public class SfCircularGauge : Control
    {
        /// <summary>The scales of the gauge.</summary>
        public ObservableCollection<CircularScale> Scales { get; } = new ObservableCollection<CircularScale>();
    }

    /// <summary>
    /// A scale of a circular gauge with its pointers.
    /// </summary>
    public class CircularScale : FrameworkElement
    {
        /// <summary>The pointers on the scale.</summary>
        public ObservableCollection<CircularPointer> Pointers { get; } = new ObservableCollection<CircularPointer>();
    }

    /// <summary>
    /// A pointer of a circular gauge.
    /// </summary>
    public class CircularPointer : FrameworkElement
    {
        /// <summary>Identifies the Value property.</summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(CircularPointer));

        /// <summary>The value pointed at.</summary>
        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>The look of the pointer.</summary>
        public CircularPointerType PointerType { get; set; }
    }

    /// <summary>
    /// A straight gauge with one scale.
    /// </summary>
    public class SfLinearGauge : Control
    {
        /// <summary>The scale of the gauge.</summary>
        public LinearScale MainScale { get; set; }
    }

    /// <summary>
    /// The scale of a linear gauge with its pointers and coloured ranges.
    /// </summary>
    public class LinearScale : FrameworkElement
    {
        /// <summary>The pointers on the scale.</summary>
        public ObservableCollection<LinearPointer> Pointers { get; } = new ObservableCollection<LinearPointer>();

        /// <summary>The coloured ranges of the scale.</summary>
        public ObservableCollection<LinearRange> Ranges { get; } = new ObservableCollection<LinearRange>();
    }

    /// <summary>
    /// A pointer of a linear gauge; a bar pointer spans from BarPointerStart to Value.
    /// </summary>
    public class LinearPointer : FrameworkElement
    {
        /// <summary>Identifies the Value property.</summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(LinearPointer));

        /// <summary>Identifies the BarPointerStart property.</summary>
        public static readonly DependencyProperty BarPointerStartProperty =
            DependencyProperty.Register(nameof(BarPointerStart), typeof(double), typeof(LinearPointer));

        /// <summary>The value pointed at.</summary>
        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>Where a bar pointer starts.</summary>
        public double BarPointerStart
        {
            get => (double)GetValue(BarPointerStartProperty);
            set => SetValue(BarPointerStartProperty, value);
        }

        /// <summary>The look of the pointer.</summary>
        public LinearPointerType PointerType { get; set; }
    }

    /// <summary>
    /// A coloured range of a linear scale.
    /// </summary>
    public class LinearRange : FrameworkElement
    {
    }
}

namespace Syncfusion.Windows.Controls.Gauge
{
    /// <summary>Keeps the namespace the callers import; it holds no member they use.</summary>
    internal static class NamespaceHolder
    {
    }
}
