using Syncfusion.Windows.Controls.Grid;

namespace CyreZa;

/// <summary>
/// A custom tuning table grid control.
/// </summary>
public class TuningTableGrid : GridControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TuningTableGrid"/> class.
    /// </summary>
    public TuningTableGrid() : base() { }

    /// <summary>
    /// Called when a cell prepares to render.
    /// </summary>
    /// <param name="e">Preparing grid cell event arguments.</param>
    protected override void OnPrepareRenderCell(GridPrepareRenderCellEventArgs e)
    {
        // Kept as an override point for per-cell rendering; it currently only defers to the base.
        base.OnPrepareRenderCell(e);
    }
}
