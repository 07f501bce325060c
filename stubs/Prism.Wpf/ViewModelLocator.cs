// Stands in for Prism.Wpf (Prism.Mvvm.ViewModelLocator): the AutoWireViewModel attached property, written from the XAML.
using System.ComponentModel;
using System.Windows;

namespace Prism.Mvvm
{
    /// <summary>Sets a view's DataContext to its view model, found through ViewModelLocationProvider.</summary>
    public static class ViewModelLocator
    {
        /// <summary>When true, the view's view model is created and set as its DataContext.</summary>
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator), new PropertyMetadata(null, OnAutoWireViewModelChanged));

        /// <summary>Gets the AutoWireViewModel value of a view.</summary>
        public static bool? GetAutoWireViewModel(DependencyObject view) => (bool?)view.GetValue(AutoWireViewModelProperty);

        /// <summary>Sets the AutoWireViewModel value of a view.</summary>
        public static void SetAutoWireViewModel(DependencyObject view, bool? value) => view.SetValue(AutoWireViewModelProperty, value);

        /// <summary>Wires the view model of a view that has neither a DataContext nor an AutoWireViewModel setting.</summary>
        internal static void AutowireViewModel(object view)
        {
            if (view is FrameworkElement element && element.DataContext == null && GetAutoWireViewModel(element) == null)
            {
                SetAutoWireViewModel(element, true);
            }
        }

        private static void OnAutoWireViewModelChanged(DependencyObject view, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is true && !DesignerProperties.GetIsInDesignMode(view))
            {
                ViewModelLocationProvider.AutoWireViewModelChanged(view, (v, vm) => ((FrameworkElement)v).DataContext = vm);
            }
        }
    }
}
