/*
 * An undo record that hands one saved struct value to the variable's own Undo or Redo; with a null
 * variable it does nothing.
 */
namespace CyreZa.Core;

public class UndoEntryStruct<T>(VariableStruct<T> variable, T value) : IUndoEntry
    where T : struct
{
    private readonly VariableStruct<T> _variable = variable;
    private readonly T _value = value;

    public void Undo()
    {
        _variable?.Undo(_value);
    }

    public void Redo()
    {
        _variable?.Redo(_value);
    }
}
