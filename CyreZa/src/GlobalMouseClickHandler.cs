using System;
using System.Windows;
using System.Windows.Input;

namespace CyreZa
{
    /// <summary>
    /// App-wide collector of mouse clicks: controls register their clicks here, and two left clicks
    /// close in time and place are raised as one <see cref="LeftDoubleClick"/> to every listener.
    /// </summary>
    public class GlobalMouseClickHandler
    {
        /// <summary>
        /// Longest gap between the two clicks of a double click, in milliseconds.
        /// </summary>
        public const int DoubleClickTime = 500;

        /// <summary>
        /// Largest distance between the two clicks of a double click, in device-independent pixels.
        /// </summary>
        public const double DoubleClickDistance = 4;

        private DateTime _lastLeftClickTime = DateTime.MinValue;
        private Point _lastLeftClickPoint;

        /// <summary>
        /// The one handler the app shares.
        /// </summary>
        public static GlobalMouseClickHandler Handler { get; } = new GlobalMouseClickHandler();

        /// <summary>
        /// Raised for a left double click; a listener that acts on it sets Handled.
        /// </summary>
        public event EventHandler<GlobalMouseClickEventArgs>? LeftDoubleClick;

        /// <summary>
        /// Records a click; the second of two close left clicks raises LeftDoubleClick.
        /// </summary>
        public void RegisterClick(MouseButton button, Point mousePoint)
        {
            if (button != MouseButton.Left)
            {
                return;
            }

            var now = DateTime.Now;
            bool isDouble = (now - _lastLeftClickTime).TotalMilliseconds <= DoubleClickTime
                && Math.Abs(mousePoint.X - _lastLeftClickPoint.X) <= DoubleClickDistance
                && Math.Abs(mousePoint.Y - _lastLeftClickPoint.Y) <= DoubleClickDistance;

            if (isDouble)
            {
                // A third click starts a new pair rather than making a second double click.
                _lastLeftClickTime = DateTime.MinValue;
                LeftDoubleClick?.Invoke(this, new GlobalMouseClickEventArgs(mousePoint));
                return;
            }

            _lastLeftClickTime = now;
            _lastLeftClickPoint = mousePoint;
        }
    }

    /// <summary>
    /// A click raised by <see cref="GlobalMouseClickHandler"/>.
    /// </summary>
    public class GlobalMouseClickEventArgs : EventArgs
    {
        public Point MousePoint { get; }

        /// <summary>
        /// Set by the listener that acted on the click, so the others leave it.
        /// </summary>
        public bool Handled { get; set; }

        public GlobalMouseClickEventArgs(Point mousePoint)
        {
            MousePoint = mousePoint;
        }
    }
}
