/*
 * True when the first two values are exactly equal as doubles; fewer than two values gives false,
 * and any further values are ignored.
 */
namespace CyreZa.Core;
public class LogicEqualTo : LogicOperator
{
    public LogicEqualTo(IValueHolder valueA, IValueHolder equalToB) : base(valueA, equalToB) { }

    protected override bool RunLogic()
    {
        if (_values.Count < 2)
        {
            return false;
        }
        if (_values[0].RawValue == _values[1].RawValue)
        {
            return true;
        }
        return false;
    }
}
