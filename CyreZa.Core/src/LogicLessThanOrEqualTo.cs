/*
 * True when the first value is at most the second; a NaN on either side gives false, as does
 * having fewer than two values.
 */
namespace CyreZa.Core;
public class LogicLessThanOrEqualTo : LogicOperator
{
    public LogicLessThanOrEqualTo(IValueHolder valueA, IValueHolder lessThanOrEqualToB) : base(valueA, lessThanOrEqualToB) { }

    protected override bool RunLogic()
    {
        if (_values.Count < 2)
        {
            return false;
        }
        if (_values[0].RawValue <= _values[1].RawValue)
        {
            return true;
        }
        return false;
    }
}
