/*
 * Records cell values by position for one table, and passes the whole set to the table's UndoCells
 * or RedoCells.
 */
using System.Collections.Generic;

namespace CyreZa.Core;

public class UndoTableCellList : UndoEntryTable4D
{
    private readonly Dictionary<int, double> _cells;

    public UndoTableCellList(Table4D table) : base(table)
    {
        _cells = new Dictionary<int, double>();
    }

    public void AddCell(int pos, double value)
    {
        // Adding the same position twice keeps only the later value.
        _cells[pos] = value;
    }

    public override void Undo()
    {
        _table?.UndoCells(_cells);
    }

    public override void Redo()
    {
        _table?.RedoCells(_cells);
    }
}
