/*
 * Plots logged values against time, lets the user place a time cursor by clicking or dragging on
 * the plot, and accepts dropped runtime references as extra Y series. The constructor creates the
 * view model, makes it the DataContext and wires the chart's mouse and drag events. Pressing the
 * left button sets the cursor and the view model's DraggingSlice flag, moving with the flag set
 * keeps updating the cursor, and releasing or leaving the chart clears the flag. Cursor X values
 * come from a vertical-slice hit test on one series, and Dispose tears down the chart and then the
 * view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using CyreZa.Core;

namespace CyreZa
{
    public partial class ChartTimePlot : UserControl, IDisposable
    {
        /// <summary>
        /// Lets the teardown in Dispose run only once, however often Dispose is called.
        /// </summary>
        private bool _disposed = false;
        public ChartTimePlotViewModel ViewModel { get; private set; }
        /// <summary>
        /// Passes through to the view model's layout item; the getter returns null when there is no
        /// view model.
        /// </summary>
        public ILoggingLayoutItem LayoutItem
        {
            get => ViewModel?.LayoutItem;
            set => ViewModel.LayoutItem = value;
        }

        public ChartTimePlot()
        {
            InitializeComponent();
            // The view model is built before DataContext is set, so bindings resolve against it
            // from the start.
            ViewModel = new ChartTimePlotViewModel(Factory.Dialogs);
            DataContext = ViewModel;

            // subscribe ONCE, in the constructor
            chart.MouseLeftButtonDown += chart_MouseLeftButtonDown;
            chart.MouseLeftButtonUp += chart_MouseLeftButtonUp;
            chart.MouseMove += chart_MouseMove;

            // Leaving the chart ends a drag, so a button released outside the chart cannot leave
            // DraggingSlice set.
            chart.MouseLeave += Chart_MouseLeave;

            chart.DragEnter += Chart_DragEnter;
            chart.DragOver += Chart_DragOver;
            chart.Drop += Chart_Drop;
        }

        private void Chart_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Only RuntimeReference payloads are used, and FindRuntime must succeed before the
            // runtime is added as a Y value; InitPlot then rebuilds the plot so the new series
            // appears.
            var data = e.Data.GetData(typeof(RuntimeReference)) as RuntimeReference;
            if (data != null && data.FindRuntime())
            {
                ViewModel.ChartConfig.PlotProperties.AddRuntimeY(data);
                ViewModel.InitPlot();
            }
        }

        private void Chart_DragOver(object sender, System.Windows.DragEventArgs e)
        {
        }

        private void Chart_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // Offers a Copy effect only when the dragged data is a RuntimeReference.
            var data = e.Data.GetData(typeof(RuntimeReference)) as RuntimeReference;
            if (data != null)
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
            }
        }

        private void Chart_MouseLeave(object sender, MouseEventArgs e)
        {
            ViewModel.DraggingSlice = false;
        }

        private void Ctrl_ChartTimePlot_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.OnLoaded();
        }

        private void Ctrl_ChartTimePlot_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.OnUnloaded();
        }

        private void chart_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks are ignored while recording or when the chart has no series to hit-test.
            if (ViewModel.IsRecording || chart.RenderableSeries.Count < 1)
                return;

            // The point is measured against the chart's grid-lines panel, which is the coordinate
            // space passed to the hit test.
            var mousePt = e.GetPosition(chart.GridLinesPanel as IInputElement);
            var xValue = GetXValueFromPoint(mousePt);
            ViewModel.SetCursorPosition(xValue);
            ViewModel.DraggingSlice = true;
            GlobalMouseClickHandler.Handler.RegisterClick(MouseButton.Left, mousePt);
        }

        private void chart_MouseMove(object sender, MouseEventArgs e)
        {
            // Uses the same guards as the button-down handler, and also requires a drag started
            // there.
            if (ViewModel.DraggingSlice && !ViewModel.IsRecording && chart.RenderableSeries.Count > 0)
            {
                var mousePt = e.GetPosition(chart.GridLinesPanel as IInputElement);
                var xValue = GetXValueFromPoint(mousePt);
                ViewModel.SetCursorPosition(xValue);
            }
        }

        private void chart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ViewModel.DraggingSlice = false;
        }

        /// <summary>
        /// Returns 0 when there are no series, when FindHighestResolutionSeries finds none, or when
        /// the hit test gives no X; interpolation follows AppConfig.ChartsUseInterpolation.
        /// </summary>
        public float GetXValueFromPoint(System.Windows.Point mousePoint)
        {
            if (chart.RenderableSeries.Count < 1)
                return 0.0f;
            var series = ValvarioRenderableLineSeries.FindHighestResolutionSeries(chart.RenderableSeries);
            if (series == null)
                return 0.0f;
            var hitInfo = series.HitTestProvider.VerticalSliceHitTest(mousePoint, AppConfig.ChartsUseInterpolation);
            if (hitInfo.XValue == null)
                return 0.0f;
            return (float)hitInfo.XValue;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                if (chart != null)
                {
                    chart.MouseLeftButtonDown -= chart_MouseLeftButtonDown;
                    chart.MouseLeftButtonUp -= chart_MouseLeftButtonUp;
                    chart.MouseMove -= chart_MouseMove;
                    chart.MouseLeave -= Chart_MouseLeave;
                    // The modifier is detached before the chart is disposed, and the field is then
                    // cleared.
                    chart.ChartModifier = null;
                    chart.Dispose();
                    chart = null;
                }
                // The view model is disposed after the chart, whether or not the chart was
                // present.
                ViewModel?.Dispose();
                _disposed = true;
            }
        }
    }
}
