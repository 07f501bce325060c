/*
 * Base for logic blocks that turn a list of child value holders into a true/false result exposed
 * as 1 or 0. Subclasses supply RunLogic. The base subscribes to each child, so a child change
 * recomputes the result and raises ValueChanged, which lets operators nest. Reading Result also
 * re-evaluates the logic and raises ValueChanged only when the stored result differs.
 */
using System;
using System.Collections.Generic;
using Valvario.Common;

namespace CyreZa.Core;
public abstract class LogicOperator : ILogicOperator, IValueHolder, IDisposable
{
    private bool disposed = false;

    protected List<IValueHolder> _values = new(); // Holds the list of values that will be evaluated
    protected bool _result;

    // Events *************************************************************
    public event EventHandler<ValueChangedEventArgs>? ValueChanged;
    /// <summary>
    /// Raises on every child change, even when the result stays the same; because _result is
    /// updated here, a later Result read finds no difference and does not raise again.
    /// </summary>
    private void ChildValueChanged(object? sender, ValueChangedEventArgs e)
    {
        _result = RunLogic();
        ValueChanged?.Invoke(this, new ValueChangedEventArgs(this));
    }

    // Constructors & Destructors *****************************************
    protected LogicOperator() 
    {
        _result = false;
    }
    protected LogicOperator(IValueHolder valueA, IValueHolder valueB) : this()
    {
        this._values.Add(valueA); 
        this._values.Add(valueB); 
        this._result = false;

        foreach (IValueHolder v in _values)
        {
            v.ValueChanged += ChildValueChanged;
        }
    }    

    // Methods ************************************************************
    public void AddValue(IValueHolder value)
    {
        // Adding the same holder twice subscribes twice, so each of its changes runs the handler
        // twice.
        _values.Add(value);
        value.ValueChanged += ChildValueChanged;
    }

    protected abstract bool RunLogic();

    // Properties *********************************************************
    public virtual ValueHolderTypes ValueType
    {
        get
        {
            return ValueHolderTypes.LogicOperator;
        }
    }

    public double RawValue
    {
        get
        {
            if (Result)
            {
                return 1f;
            }
            else
            {
                return 0f;
            }
        }                
    }
    public bool Result
    {
        get
        {
            bool tempResult = RunLogic();

            if (tempResult != this._result) // Only announce changes, not on every call
            {
                _result = tempResult;
                ValueChanged?.Invoke(this, new ValueChangedEventArgs(this));
            }
            return _result;
        }
    }
    /// <summary>
    /// Disposes each disposable child, so a child shared with another operator is disposed for
    /// both.
    /// </summary>
    public virtual void Dispose()
    {
        if (disposed == false)
        {
            foreach (IValueHolder value in _values)
            {
                value.ValueChanged -= ChildValueChanged;
                if (value is IDisposable d)
                {
                    d.Dispose();
                }
            }
            disposed = true;
        }
    }
}
