namespace CyreZa.Core;

/// <summary>
/// Comparator interface for abilities to compare whether values are true or false
/// and to execute/perform actions.
/// </summary>
public interface ILogicOperator : IValueHolder, IDisposable
{
    #region Attributes

    /// <summary>
    /// Gets the result of the comparison between the value pairs.
    /// </summary>
    bool Result { get; }

    #endregion

    #region Methods

    /// <summary>
    /// Adds a value holder whether constant or variable reference to the collection.
    /// </summary>
    /// <param name="value">The value holder reference.</param>
    void AddValue(IValueHolder value);

    #endregion
}
