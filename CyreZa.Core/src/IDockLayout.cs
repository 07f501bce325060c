namespace CyreZa.Core;


/// <summary>
/// Standard interface for dockable panels.
/// </summary>
public interface IDockLayout
{
    /// <summary>
    /// How wide/high the panel is when it is docked.
    /// </summary>
    double DockedSize { get; set; }

    /// <summary>
    /// The state of docking.
    /// </summary>
    DockStates State { get; set; }
}
