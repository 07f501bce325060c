namespace CyreZa.Core;

/// <summary>
/// Gives the IValueHolder the framework for a variable that has a value that could be supplied from a variety of source types. This can include statics, variables, computed values, etc
/// Values should have a publicly gettable "RawValue" property that can be used to retrieve a double representing the current value of the object.
/// </summary>    
public interface IValueHolder
{
    #region Events
    /// <summary>
    /// Raised when RawValue changes, whatever kind of source supplies it.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs> ValueChanged;
    #endregion

    #region Properties        
    /// <summary>
    /// Tells which source kind supplies RawValue, such as a constant, a variable or a runtime.
    /// </summary>
    public ValueHolderTypes ValueType { get; }
    public double RawValue { get; }
    #endregion
}
