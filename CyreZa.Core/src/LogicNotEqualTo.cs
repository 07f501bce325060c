/*
 * True when the first two values differ; fewer than two values gives false, while a NaN input
 * always counts as different.
 */
using System;
using System.Linq;

namespace CyreZa.Core;
public class LogicNotEqualTo : LogicOperator
{
    public LogicNotEqualTo(IValueHolder valueA, IValueHolder notEqualToB) : base(valueA, notEqualToB) { }

    protected override bool RunLogic()
    {
        if (_values.Count < 2)
        {
            return false;
        }
        if (_values[0].RawValue != _values[1].RawValue)
        {
            return true;
        }
        return false;
    }
}
