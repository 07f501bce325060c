using Syncfusion.UI.Xaml.Grid;
using System.Windows.Input;

namespace CyreZa;

/// <summary>
/// Custom selection controller for the SfDataGrid control that extends the base with additional functionality.
/// </summary>
public class SfDataGridCustomSelectionController : GridCellSelectionController
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SfDataGridCustomSelectionController"/> class.
    /// </summary>
    /// <param name="datagrid">The data grid to which this controller is attached.</param>
    public SfDataGridCustomSelectionController(SfDataGrid datagrid) : base(datagrid) { }

    /// <summary>
    /// Processes key down events. Currently overridden to ignore Enter and Tab keys.
    /// </summary>
    /// <param name="args">Key event arguments.</param>
    protected override void ProcessKeyDown(KeyEventArgs args)
    {
        // Enter and Tab are swallowed, so they never move the current cell.
        if (args.Key == Key.Enter || args.Key == Key.Tab) return; 
        base.ProcessKeyDown(args);
    }
}
