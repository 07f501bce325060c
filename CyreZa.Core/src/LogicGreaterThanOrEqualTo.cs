/*
 * Internal comparison that is true when the first value is at least the second; fewer than two
 * values gives false.
 */
namespace CyreZa.Core;
internal class LogicGreaterThanOrEqualTo : LogicOperator
{
    public LogicGreaterThanOrEqualTo(IValueHolder valueA, IValueHolder greaterThanOrEqualToB) : base(valueA, greaterThanOrEqualToB) { }

    protected override bool RunLogic()
    {
        if (_values.Count < 2)
        {
            return false;
        }
        if (_values[0].RawValue >= _values[1].RawValue)
        {
            return true;
        }
        return false;
    }
}
