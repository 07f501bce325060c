/*
 * Base for table undo records; it holds the Table4D that each subclass restores in its own way.
 */
namespace CyreZa.Core;

public abstract class UndoEntryTable4D : IUndoEntry
{
    protected readonly Table4D _table;

    public abstract void Undo();

    public abstract void Redo();

    public UndoEntryTable4D(Table4D table)
    {
        _table = table;
    }
}
