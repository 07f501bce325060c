namespace CyreZa.Core;

/// <summary>
/// None is a normal edit and is recorded; Undo and Redo are replays and should not be recorded
/// again.
/// </summary>
public enum UndoRedoType
{
    None = 0,      // This is not a Undo or Redo
    Undo = 1,      // This is a Undo
    Redo = 2,      // This is a Redo
}
