// Stands in for SciChart.Core (SciChart.Core.Utility.Mouse, SciChart.Core.Extensions): the mouse
// arguments a chart surface hands to its modifiers. Written from the callers
// (RubberBandXyZoomModifierPlus, VerticalSliceModifierPlus).
using System.Windows;

namespace SciChart.Core.Utility.Mouse
{
    /// <summary>
    /// An element that receives the mouse events a chart surface forwards.
    /// </summary>
    public interface IReceiveMouseEvents
    {
    }

    /// <summary>
    /// The modifier held during a mouse event. The stand-in names no value; callers cast to it.
    /// </summary>
    public enum MouseModifier
    {
    }

    /// <summary>
    /// The mouse buttons pressed during a mouse event.
    /// </summary>
    [Flags]
    public enum MouseButtons
    {
        /// <summary>The left button.</summary>
        Left = 1,
    }

    /// <summary>
    /// A mouse event as a chart modifier receives it.
    /// </summary>
    public class ModifierMouseArgs
    {
        /// <summary>The modifier held during the event.</summary>
        public MouseModifier Modifier { get; set; }

        /// <summary>The mouse position relative to the surface's plot area.</summary>
        public Point MousePoint { get; set; }

        /// <summary>True when the event comes from the surface itself rather than a linked one.</summary>
        public bool IsMaster { get; set; }

        /// <summary>The wheel delta; zero for button and move events.</summary>
        public int Delta { get; set; }

        /// <summary>The buttons pressed.</summary>
        public MouseButtons MouseButtons { get; set; }

        /// <summary>The element that forwarded the event.</summary>
        public IReceiveMouseEvents? Source { get; set; }
    }
}

namespace SciChart.Core.Extensions
{
    /// <summary>Keeps the namespace the callers import; it holds no member they use.</summary>
    internal static class NamespaceHolder
    {
    }
}
