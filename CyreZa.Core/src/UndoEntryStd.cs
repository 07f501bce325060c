/*
 * An undo record that writes one stored number back to a variable as a double, tagged Undo or
 * Redo; with a null variable it does nothing.
 */
using System.Numerics;

namespace CyreZa.Core;

public class UndoEntryStd<T>(IVariable variable, T value) : IUndoEntry
    where T : struct, INumber<T>
{
    private readonly IVariable _variable = variable;
    private readonly T _value = value;

    public void Undo()
    {
        _variable?.UpdateRawValue(Convert.ToDouble(_value), true, UndoRedoType.Undo);
    }

    public void Redo()
    {
        _variable?.UpdateRawValue(Convert.ToDouble(_value), true, UndoRedoType.Redo);
    }
}
