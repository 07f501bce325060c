/*
 * Trace grid for logged CAN frames with two modes. While no ItemsSource is bound, frames arriving
 * through OnNewLoggedCanFrame are appended to the grid's Items one by one. SetVisibleFrames
 * instead binds a supplied collection, and ClearTrace returns the grid to the empty, unbound mode.
 * Every grid change goes through Factory.RunDispatcherAction and refreshes the frame count text.
 */
using System;
using System.Collections.ObjectModel;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using CyreZa.Core;
using Valvario.CAN;
using Valvario.Common;
using System.Windows.Media;

namespace CyreZa
{
    public partial class CanTraceView : UserControl, ICanLoggerTraceView, ICanMessageReceiver
    {
        private readonly CanTraceViewModel _vm;
        private ScrollViewer _scrollViewer;
        /// <summary>
        /// Millisecond part of the timestamp of the last auto-scroll, used to limit scrolling to
        /// roughly once per 200 ms.
        /// </summary>
        private double _lastScrollTime;

        public CanTraceView()
        {
            InitializeComponent();
            _vm = new CanTraceViewModel();
            DataContext = _vm;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public bool OnNewCanMessages(CommsMessageEventArgs e)
        {
            return false;
        }

        public bool OnNewCanMessage(Valvario.CAN.ICanMessage message)
        {
            return false;
        }

        public bool OnNewLoggedCanFrame(ILoggedCanFrame frame)
        {
            Factory.RunDispatcherAction(() =>
            {
                // Frames arriving while a collection is bound are dropped, since WPF forbids
                // adding to Items when ItemsSource is set.
                if (TraceDataGrid.ItemsSource == null)
                {
                    TraceDataGrid.Items.Add(frame);
                    FramesCountTextBlock.Text = (TraceDataGrid.Items.Count).ToString();
                    // Uses only the millisecond part of the timestamp, 0 to 999, so the delta
                    // wraps every second. Example: last 900, now 50 gives 150.
                    double delta = frame.TimeStamp.Milliseconds - _lastScrollTime;
                    if (delta < 0) delta += 1000;
                    if (_vm.AutoScroll && delta > 200)
                    {
                        _scrollViewer?.ScrollToEnd();
                        _lastScrollTime = frame.TimeStamp.Milliseconds;
                    }
                }
            });
            return true;
        }

        public void ClearTrace()
        {
            Factory.RunDispatcherAction(() =>
            {
                // ItemsSource is cleared first because Items cannot be modified while a source is
                // bound.
                TraceDataGrid.ItemsSource = null;
                TraceDataGrid.Items.Clear();
                FramesCountTextBlock.Text = (TraceDataGrid.Items.Count).ToString();
            });
        }

        public void SetVisibleFrames(ObservableCollection<ILoggedCanFrame> frames)
        {
            Factory.RunDispatcherAction(() =>
            {
                // Items must be empty before ItemsSource is assigned, or WPF throws
                // InvalidOperationException.
                TraceDataGrid.Items.Clear();
                TraceDataGrid.ItemsSource = frames;
                FramesCountTextBlock.Text = (TraceDataGrid.Items.Count).ToString();
            });
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Takes the ScrollViewer from inside the grid's first visual child. If the template is
            // shaped differently, _scrollViewer stays null and auto-scroll is skipped.
            if (VisualTreeHelper.GetChild(TraceDataGrid, 0) is Decorator decorator && decorator.Child is ScrollViewer sv)
            {
                _scrollViewer = sv;
            }

            _vm?.OnLoaded();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _vm?.OnUnloaded();
        }
    }
}
