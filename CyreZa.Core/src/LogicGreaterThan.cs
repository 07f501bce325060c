/*
 * True when the first value is strictly greater than the second; with fewer than two values the
 * result is false.
 */
namespace CyreZa.Core;
public class LogicGreaterThan : LogicOperator
{
    public LogicGreaterThan(IValueHolder valueA, IValueHolder greaterThanB) : base(valueA, greaterThanB) { }

    protected override bool RunLogic()
    {
        if (_values.Count < 2)
        {
            return false;
        }
        if (_values[0].RawValue > _values[1].RawValue)
        {
            return true;
        }
        return false;
    }
}
