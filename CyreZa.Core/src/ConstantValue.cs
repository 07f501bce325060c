/*
 * Holds a single number that changes only when RawValue is set; each set raises ValueChanged, even
 * if the new value equals the old one.
 */
using System;

namespace CyreZa.Core;
public class ConstantValue : IValueHolder
{
    private double _value;

    public ConstantValue(int value = 0)
    {
        _value = value;
    }

    public event EventHandler<ValueChangedEventArgs>? ValueChanged;

    public ValueHolderTypes ValueType { get { return ValueHolderTypes.Constant; } }
    public double RawValue
    {
        get
        {
            return _value;
        }
        set
        {
            _value = value;
            ValueChanged?.Invoke(this, new ValueChangedEventArgs(this));
        }
    }
}
