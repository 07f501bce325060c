namespace CyreZa.Core;

// We use IUndoEntry as a Generic interface for undo/redo actions. We can then use
// a stack and have no restrictions on what type of action is put at the top. 
public interface IUndoEntry
{
    /// <summary>
    /// Undo and Redo should each reverse the other, so one entry can move between the stacks
    /// repeatedly.
    /// </summary>
    public void Undo();
    public void Redo();
}
