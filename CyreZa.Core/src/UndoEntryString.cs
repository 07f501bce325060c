/*
 * An undo record that writes one saved string back to a VariableString, tagged Undo or Redo; with
 * a null variable it does nothing.
 */
namespace CyreZa.Core;

public class UndoEntryString(VariableString variable, string value) : IUndoEntry
{
    private readonly VariableString _variable = variable;
    private readonly string _value = value;

    public void Undo()
    {
        _variable?.SetString(_value, true, UndoRedoType.Undo);
    }

    public void Redo()
    {
        _variable?.SetString(_value, true, UndoRedoType.Redo);
    }
}
