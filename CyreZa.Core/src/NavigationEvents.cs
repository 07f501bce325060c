/*
 * Static relay for navigation changes: any code can raise tree-visibility or selection events, and
 * the nav item itself is passed as the sender and in the event args.
 */
using System;

namespace CyreZa.Core;
public static class NavigationEvents
{
    public static event EventHandler<NavigationEventArgs>? TreeVisibilityChanged;
    public static event EventHandler<NavigationEventArgs>? SelectedNavItemChanged;

    public static void RaiseSelectedNavigationChangedEvent(INavTreeItem navTreeItem)
    {
        SelectedNavItemChanged?.Invoke(navTreeItem, new NavigationEventArgs(navTreeItem));
    }

    public static void RaiseTreeVisibilityChangedEvent(INavTreeItem navTreeItem)
    {
        TreeVisibilityChanged?.Invoke(navTreeItem, new NavigationEventArgs(navTreeItem));
    }
}
