using Valvario.Common;


namespace CyreZa.Core;

/// <summary>
/// Enumeration list holder interface for references to collections of enumerated lists.
/// </summary>
public interface IEnumListHolder
{
    #region Attributes

    /// <summary>
    /// Read-only view; use the Add and Remove methods to change the lists.
    /// </summary>
    IReadOnlyCollection<IEnumList> EnumLists { get; }


    /// <summary>
    /// Runtime collection that the enumeration lists can draw from.
    /// </summary>
    IRuntimeHolder ExternalRuntimesCollection { get; set; }

    int Count { get; }

    #endregion

    #region Methods

    /// <summary>
    /// Finds an enumeration list by its ID.
    /// </summary>
    IEnumList FindEnumListById(int id);

    bool AddEnumList(IEnumList list);

    bool RemoveEnumList(IEnumList list);

    void ClearEnumLists();

    #endregion
}
