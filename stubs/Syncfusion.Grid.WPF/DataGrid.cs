// Stands in for the data grid of the library (Syncfusion.UI.Xaml.Grid; the real one sits in an
// assembly the program does not load by name, so it is kept here): the grid and the cell selection
// controller SfDataGridCustomSelectionController derives from. Nothing in the program shows the
// grid, so it holds no cells.
using System.Windows.Controls;
using System.Windows.Input;

namespace Syncfusion.UI.Xaml.Grid
{
    /// <summary>
    /// A data grid.
    /// </summary>
    public class SfDataGrid : Control
    {
    }

    /// <summary>
    /// Moves the selection of a data grid by cell.
    /// </summary>
    public class GridCellSelectionController
    {
        private readonly SfDataGrid _dataGrid;

        /// <summary>Creates the controller for the grid.</summary>
        public GridCellSelectionController(SfDataGrid dataGrid)
        {
            _dataGrid = dataGrid;
        }

        /// <summary>Acts on a key pressed in the grid; the grid holds no cells, so no key moves anything.</summary>
        protected virtual void ProcessKeyDown(KeyEventArgs args)
        {
        }
    }
}
