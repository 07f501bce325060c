using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CyreZa;

/// <summary>
/// Static extensions for UIElements.
/// </summary>
public static class UIElementExtensions
{
    /// <summary>
    /// Checks if an element is visible on a container presumes element is in visual tree.
    /// </summary>
    /// <param name="element">Element to check visibility on.</param>
    /// <param name="container">Container that element is on.</param>
    private static bool IsUserVisible(FrameworkElement element, FrameworkElement container)
    {
        // The element's own IsVisible is checked first, since TransformToAncestor throws when the
        // container is not an ancestor.
        if (!element.IsVisible)
            return false;

        // Get the element's bounding rectangle relative to the container (or visual root)
        Rect bounds = element.TransformToAncestor(container).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));

        // Define the container's bounding rectangle
        Rect containerBounds = new(0, 0, container.ActualWidth, container.ActualHeight);

        // Check if the element's bounding rectangle intersects with the container's bounding rectangle
        return containerBounds.Contains(bounds.TopLeft) || containerBounds.Contains(bounds.BottomRight);
    }

    /// <summary>
    /// Appends text in a colour to the end of a rich text box.
    /// </summary>
    /// <param name="box">Box to append to.</param>
    /// <param name="text">Text to append.</param>
    /// <param name="colour">A named colour or an ARGB hex string such as "#FFFF0000"; an unknown one
    /// keeps the box's foreground.</param>
    public static void AppendText(this RichTextBox box, string text, string colour)
    {
        var run = new Run(text);
        try
        {
            run.Foreground = (Brush)new BrushConverter().ConvertFromString(colour)!;
        }
        catch (FormatException)
        {
        }

        if (box.Document.Blocks.LastBlock is not Paragraph paragraph)
        {
            paragraph = new Paragraph();
            box.Document.Blocks.Add(paragraph);
        }
        paragraph.Inlines.Add(run);
    }
}
