/*
 * Relays CompositionTarget.Rendering to FrameRendering subscribers at most once for each distinct
 * RenderingTime and stores the time since the previous handled frame in FrameDelta. The underlying
 * Rendering handler is attached when the first subscriber arrives and detached when the last one
 * leaves, so no per-frame work runs while nobody listens.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Valvario.Wpf
{
    public static class CompositionTargetPlus
    {
        static TimeSpan _last = TimeSpan.Zero;
        static event EventHandler<RenderingEventArgs> _frameRendering;
        static TimeSpan _frameDelta = TimeSpan.Zero;

        public static event EventHandler<RenderingEventArgs> FrameRendering
        {
            add
            {
                if (_frameRendering == null)
                    CompositionTarget.Rendering += OnCompositionTargetRendering;
                _frameRendering += value;
            }
            remove
            {
                _frameRendering -= value;
                if (_frameRendering == null)
                    CompositionTarget.Rendering -= OnCompositionTargetRendering;
            }
        }

        private static void OnCompositionTargetRendering(object sender, EventArgs e)
        {
            RenderingEventArgs args = e as RenderingEventArgs;
            if (args == null)
                return;

            // Rendering can be raised more than once with the same RenderingTime; skipping repeats
            // keeps FrameDelta from becoming zero and stops subscribers from running twice per
            // frame.
            if (args.RenderingTime == _last)
                return;

            // Because _last starts at zero, the first handled frame's delta equals its full
            // RenderingTime.
            _frameDelta = args.RenderingTime - _last;
            _last = args.RenderingTime;

            _frameRendering?.Invoke(sender, args);

        }

        public static TimeSpan FrameDelta
        {
            get { return _frameDelta; }
        }
    }
}
