using System.Windows;
using System.Windows.Controls;

namespace CyreZa;

/// <summary>
/// A slightly enhanced tree view that enables binding a view model to its selected item.
/// </summary>
public class TreeViewPlus : TreeView
{
    // ── Constructor(s) ────────────────────────────────────────────────────
    /// <summary>
    /// Constructs a tree view allowing binding a view model to its selected item.
    /// </summary>
    public TreeViewPlus()
    {
        // Mirrors the built-in read-only SelectedItem into a bindable dependency property.
        this.SelectedItemChanged += OnSelectedItemChanged;
    }

    /// <summary>
    /// Selected item changed.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // A selection cleared to null is not pushed, so the bound property keeps the last selected
        // item.
        if (this.SelectedItem is not null)
            this.SetValue(SelectedItem_Property, this.SelectedItem);
    }

    // ── Dependency Property Support ───────────────────────────────────────
    /// <summary>
    /// Provides property updates to dependency properties.
    /// </summary>
    public object CurrentSelectedItem
    {
        get => this.GetValue(SelectedItem_Property);
        set => this.SetValue(SelectedItem_Property, value);
    }

    /// <summary>
    /// Defines the current view model dependency property.
    /// </summary>
    public static readonly DependencyProperty SelectedItem_Property = DependencyProperty.Register("CurrentSelectedItem", typeof(object), typeof(TreeViewPlus), new UIPropertyMetadata(null));
}
