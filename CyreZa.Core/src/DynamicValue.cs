/*
 * Wraps another value holder and re-exposes its reading through a bit mask and offset, and
 * forwards the wrapped holder's change notifications as its own. The constructor attaches the
 * source through ValueObject, whose setter keeps one subscription to the current source. RawValue
 * reads the source on demand. Dispose detaches the source, after which RawValue is 0 and ValueType
 * is NotSet.
 */
using Valvario.Common;
using System;

namespace CyreZa.Core;
public class DynamicValue : IValueHolder, IDisposable
{
    private bool disposed = false;

    // Fields *************************************************************
    private IValueHolder? _valueObject;
    private uint _bitMask = 0xFFFFFFFF;
    private int _bitOffset = 0;

    // Events *************************************************************
    public event EventHandler<ValueChangedEventArgs>? ValueChanged;
    /// <summary>
    /// Re-raises the event with this wrapper as the sender, so listeners see the masked holder
    /// rather than the source.
    /// </summary>
    private void ValueObject_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        ValueChanged?.Invoke(this, new ValueChangedEventArgs(this));
    }

    // Constructors & Distructors *****************************************
    public DynamicValue(IValueHolder value, uint mask = 0x7FFFFFFF, int offset = 0)
    {
        ValueObject = value;
        this._bitMask = mask;
        this._bitOffset = offset;
    }

    // Getters & Setters **************************************************
    public ValueHolderTypes ValueType
    {
        get
        {
            // IVariable is checked before IRuntime, so a source that implements both reports
            // DynamicVariable.
            if (_valueObject != null && _valueObject is IVariable)
            {
                return ValueHolderTypes.DynamicVariable;
            }
            if (_valueObject != null && _valueObject is IRuntime)
            {
                return ValueHolderTypes.DynamicRuntime;
            }
            return ValueHolderTypes.NotSet;
        }
    }

    public IValueHolder? ValueObject
    {
        get
        {
            return _valueObject;
        }
        private set
        {
            // Unhooking the previous source first keeps an old source from still raising changes
            // through this wrapper.
            if (_valueObject != null)
            {
                _valueObject.ValueChanged -= ValueObject_ValueChanged;
            }
            _valueObject = value;
            if (_valueObject != null)
            {
                _valueObject.ValueChanged += ValueObject_ValueChanged;
            }
        }
    }

    public double RawValue
    {
        get
        {
            if (_valueObject != null)
            {
                // The source value is cast to uint before masking, so any fractional part is
                // dropped first.
                return (((uint)_valueObject.RawValue)
                    .GetValueWithMask(BitMask, BitOffset));
            }

            return 0;
        }
    }
    public uint BitMask { get => _bitMask; set => _bitMask = value; }
    public int BitOffset { get => _bitOffset; set => _bitOffset = value.LimitToRange(0, 63); }

    public void Dispose()
    {
        if (disposed == false)
        {
            if (_valueObject != null)
            {
                _valueObject.ValueChanged -= ValueObject_ValueChanged;
            }
            _valueObject = null;

            this.disposed = true;
        }
    }
}
