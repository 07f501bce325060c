// Stands in for Syncfusion.GridCommon.WPF (Syncfusion.Windows.Controls.Cells,
// Syncfusion.Windows.Controls.Scroll): a cell's row and column, and the sizes of a grid's rows or
// columns. Written from the callers (AxisEditorViewModel, Table4DViewModel, CANStreamView, ...).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Syncfusion.Grid.WPF")]

namespace Syncfusion.Windows.Controls.Cells
{
    /// <summary>
    /// The row and column of a cell.
    /// </summary>
    public readonly struct RowColumnIndex
    {
        /// <summary>Creates the index of the cell at row, column.</summary>
        public RowColumnIndex(int rowIndex, int columnIndex)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
        }

        /// <summary>The row.</summary>
        public int RowIndex { get; }

        /// <summary>The column.</summary>
        public int ColumnIndex { get; }
    }
}

namespace Syncfusion.Windows.Controls.Scroll
{
    /// <summary>
    /// The sizes of a grid's rows or columns: a default size, with other sizes set for ranges.
    /// </summary>
    public class LineSizeCollection
    {
        private readonly Dictionary<int, double> _sizes = new Dictionary<int, double>();
        private double _defaultLineSize = 20;

        /// <summary>Raised when a size changes.</summary>
        internal event EventHandler? Changed;

        /// <summary>The size of every line without a size of its own.</summary>
        public double DefaultLineSize
        {
            get => _defaultLineSize;
            set
            {
                _defaultLineSize = value;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Sets the size of the lines from..to, both included.</summary>
        public void SetRange(int from, int to, double size)
        {
            for (int line = from; line <= to; line++)
            {
                _sizes[line] = size;
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The size of a line.</summary>
        internal double this[int line] => _sizes.TryGetValue(line, out double size) ? size : _defaultLineSize;

        /// <summary>The total size of the lines before the given one.</summary>
        internal double Offset(int line)
        {
            double offset = 0;
            for (int i = 0; i < line; i++)
            {
                offset += this[i];
            }
            return offset;
        }
    }
}
