/*
 * Event data carrying the navigation tree item an event concerns, given at construction or set
 * later.
 */
using System;

namespace CyreZa.Core
{
    public class NavigationEventArgs : EventArgs
    {
        public INavTreeItem NavTreeItem { get; set; }

        public NavigationEventArgs()
        {
        }

        public NavigationEventArgs(INavTreeItem navTreeItem)
        {
            NavTreeItem = navTreeItem;
        }

    }
}
