/*
 * AND block: yields true when every added value is non-zero, and true for an empty list.
 */
namespace CyreZa.Core;
public class LogicBlockAnd : LogicOperator
{
    public LogicBlockAnd() : base() { }
    public LogicBlockAnd(IValueHolder valueA, IValueHolder valueB) : base(valueA, valueB) { }
    /// <summary>
    /// Three and four inputs go through AddValue, which subscribes to each input as the two-input
    /// base constructor does.
    /// </summary>
    public LogicBlockAnd(IValueHolder valueA, IValueHolder valueB, IValueHolder valueC) : base()
    {
        AddValue(valueA);
        AddValue(valueB);
        AddValue(valueC);
    }
    public LogicBlockAnd(IValueHolder valueA, IValueHolder valueB, IValueHolder valueC, IValueHolder valueD) : base() 
    {
        AddValue(valueA);
        AddValue(valueB);
        AddValue(valueC);
        AddValue(valueD);
    }

    // Methods ************************************************************
    protected override bool RunLogic()
    {
        if (_values.Count < 1)
        {
            return true;
        }
        bool result = true;
        // There is no early exit: every child is read, so child operators re-evaluate each time.
        // Example: inputs 1, 0.5 and 0 give false.
        foreach (IValueHolder v in _values)
        {
            if (v.RawValue == 0)
            {
                result = false;
            }
        }
        return result;
    }
}
