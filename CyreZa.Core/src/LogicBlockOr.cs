/*
 * OR block: yields true when any added value is non-zero, and also true when no values are added.
 */
namespace CyreZa.Core;
public class LogicBlockOr : LogicOperator
{
    public LogicBlockOr() : base() { }
    public LogicBlockOr(IValueHolder valueA, IValueHolder valueB) : base(valueA, valueB) { }

    /// <summary>
    /// Extra inputs are attached through AddValue, which also subscribes to their changes.
    /// </summary>
    public LogicBlockOr(IValueHolder valueA, IValueHolder valueB, IValueHolder valueC) : base()
    {
        AddValue(valueA);
        AddValue(valueB);
        AddValue(valueC);
    }

    public LogicBlockOr(IValueHolder valueA, IValueHolder valueB, IValueHolder valueC, IValueHolder valueD) : base()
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
        else
        {
            // Returns at the first non-zero value, so later children are not read; inputs 0 and -2
            // give true because -2 is non-zero.
            foreach (IValueHolder v in _values)
            {
                if (v.RawValue != 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
