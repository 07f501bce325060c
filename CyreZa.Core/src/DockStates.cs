namespace CyreZa.Core
{
    /// <summary>
    /// Possible states for tab items
    /// </summary>
    public enum DockStates
    {
        /// <summary>
        /// Not set
        /// </summary>
        NoSet = -1,

        /// <summary>
        /// If the tab is docked
        /// </summary>
        Dock = 0,

        /// <summary>
        /// If the tab is floating
        /// </summary>
        Float = 1,

        /// <summary>
        /// If the tab is hidden (closed)
        /// </summary>
        Hidden = 2,

        /// <summary>
        /// If the tab is set to auto hide
        /// </summary>
        AutoHidden = 3,

        /// <summary>
        /// Tab is a document
        /// </summary>
        Document = 4
    }
}
