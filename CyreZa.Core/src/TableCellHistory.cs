namespace CyreZa.Core
{
    /// <summary>
    /// Records one table cell's value for undo. The constructor takes indices in z, y, x order, not
    /// the order the properties are declared in.
    /// </summary>
    public class TableCellHistory
    {
        public int X { get; private set; }
        public int Y { get; private set; }
        public int Z { get; private set; }
        public double Value { get; private set; }
        /// <summary>
        /// Track what a table cell has been changed to, to get undo history
        /// </summary>
        /// <param name="z"></param>
        /// <param name="y"></param>
        /// <param name="x"></param>
        /// <param name="value"></param>
        public TableCellHistory(int z, int y, int x, double value)
        {
            X = x;
            Y = y;
            Z = z;
            Value = value;
        }
    }
}
