/*
 * Snapshots a table's configuration, axis values and raw cell values at construction, then hands
 * that same snapshot to the table on both undo and redo.
 */
namespace CyreZa.Core;

public class UndoTable4DComplete : UndoEntryTable4D
{
    private readonly TableConfig _config;
    private readonly double[] _axisCells;
    private readonly double[] _cellData;

    public UndoTable4DComplete(Table4D table) : base(table)
    {
        _config = table.GetConfigStruct();

        // The values are copied into new arrays, so later edits to the table do not alter the
        // snapshot.
        _axisCells = new double[table.MaxAxisCells];
        for (int cell = 0; cell < table.MaxAxisCells; cell++)
            _axisCells[cell] = table.AxisData[cell];

        _cellData = new double[table.MaxCellCount];
        for (int cell = 0; cell < table.MaxCellCount; cell++)
            _cellData[cell] = table.CellData[cell].RawValue;
    }

    public override void Redo()
    {
        _table.RedoConfig(_config, _axisCells, _cellData);
    }

    public override void Undo()
    {
        _table.UndoConfig(_config, _axisCells, _cellData);
    }
}
