/*
 * Serves as a base UserControl for views that update on a fixed beat. Every instance shares one
 * static DispatcherTimer at Render priority. Each instance attaches its OnRendering to the timer
 * when loaded and detaches it when unloaded or disposed. Subclasses override OnRendering for
 * per-tick work and OnDispose for their own cleanup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Valvario.Wpf
{

    public class RealtimeUserControl : UserControl, IDisposable
    {
        protected bool _disposed;
        protected bool _disposing;
        protected bool _loaded;

        static readonly DispatcherTimer _renderTimer;
        /// <summary>
        /// Guards the timer setup so it happens once for the whole type; nothing in this class
        /// stops the timer.
        /// </summary>
        static bool _renderTimerInitDone;

        static RealtimeUserControl()
        {
            _renderTimer = new DispatcherTimer(DispatcherPriority.Render);
            _renderTimerInitDone = false;

            DefaultStyleKeyProperty.OverrideMetadata(typeof(RealtimeUserControl),
                                                    new FrameworkPropertyMetadata(typeof(RealtimeUserControl)));
        }

        public RealtimeUserControl()
        {
            // Force Loaded Event handler to fire upon close/open
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            InitRenderTimer();
        }
        ~RealtimeUserControl()
        {
            // Finalization goes through the same Dispose path, so OnDispose overrides can also run
            // from the finalizer.
            Dispose();
        }

        static void InitRenderTimer()
        {
            if (_renderTimerInitDone)
                return;

            // A 40 ms interval gives about 25 ticks per second for all instances together.
            _renderTimer.Interval = TimeSpan.FromMilliseconds(40);
            _renderTimer.Start();
            _renderTimerInitDone = true;
        }

        protected virtual void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again after the control is unloaded and reshown; the matching
            // Unloaded removes the handler each time, which keeps one subscription per load.
            _renderTimer.Tick += OnRendering;
            _loaded = true;
        }
        protected virtual void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _renderTimer.Tick -= OnRendering;
            _loaded = false;
        }

        protected virtual void OnRendering(object sender, EventArgs e)
        {
        }

        public void Dispose()
        {
            // Repeated calls do nothing once _disposed is set, and _disposing is true only while
            // OnDispose runs, so overrides can check it.
            if (!_disposed)
            {
                _disposing = true;
                _renderTimer.Tick -= OnRendering;
                OnDispose();
                _disposing = false;
                _disposed = true;
            }
        }
        public virtual void OnDispose()
        {
        }
    }
}
