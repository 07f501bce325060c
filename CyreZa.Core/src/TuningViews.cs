namespace CyreZa.Core;

/// <summary>
/// Names a tuning panel so the app can track which one is shown.
/// </summary>
public enum TuningViews
{
    NavTree = 0,      // Navigation Tree View
    TuningSettings = 1, // Settings Variable List
    TuningHelp = 2,
    RuntimesPanel = 3, // Tracks which Runtime Panel is shown
    GaugesPanel = 4  // Tracks which Gauge is shown
}
