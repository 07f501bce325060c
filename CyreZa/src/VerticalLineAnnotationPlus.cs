using CyreZa.Core;
using SciChart.Charting.Visuals.Annotations;
using System.Windows;
using System.Windows.Input;

namespace CyreZa;

/// <summary>
/// A custom vertical line annotation derived from the basic SciChart one with selection handling.
/// </summary>
public class VerticalLineAnnotationPlus : VerticalLineAnnotation
{
    // ── Constructor(s) ────────────────────────────────────────────────────
    /// <summary>
    /// Constructs a custom vertical line annotation derived from the basic SciChart one with selection handling.
    /// </summary>
    public VerticalLineAnnotationPlus() : base() { }

    // ── Override(s) ───────────────────────────────────────────────────────
    /// <summary>
    /// Handles mouse down events to register clicks for event management.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    protected override void OnAnnotationMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Registers left clicks with the global handler so that it can detect a double click made
        // on the annotation.
        if (e.LeftButton == MouseButtonState.Pressed)
            GlobalMouseClickHandler.Handler.RegisterClick(MouseButton.Left, e.GetPosition(ParentSurface as UIElement));
        base.OnAnnotationMouseDown(sender, e);
    }
}
