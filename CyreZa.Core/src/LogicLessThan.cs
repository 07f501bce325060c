/*
 * True when the first value is strictly below the second; only the first two values count, and
 * fewer than two gives false.
 */
namespace CyreZa.Core;
public class LogicLessThan : LogicOperator
{
    public LogicLessThan(IValueHolder valueA, IValueHolder lessThanB) : base(valueA, lessThanB) { }

    protected override bool RunLogic()
    {
        if (_values.Count < 2)
        {
            return false;
        }
        if (_values[0].RawValue < _values[1].RawValue)
        {
            return true;
        }
        return false;
    }
}
