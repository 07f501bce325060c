/*
 * Named lists of key and value items. Each item links back to its parent list, and both items and
 * lists can be written to XML and carry an ID and label. A list converts between numeric values
 * and strings, answers index lookups, and can keep a separate set of bit-field items.
 */
namespace Valvario.Common;

public interface IEnumItem: IXmlReadWritable, IListable
{
    IEnumList ParentList { get;  }
    string Key { get; }
    long Value { get; }
    string Colour { get; }
}

/// <summary>
/// GetEnumItem returns null when no item has the value, while GetEnumString and GetEnumValue return
/// plain values.
/// </summary>
public interface IEnumList : IXmlReadWritable, IListable
{
    bool BitField { get; }
    string Key { get; }
    IReadOnlyCollection<IEnumItem> EnumValues { get; }
    IReadOnlyCollection<IEnumItem> BitFieldValues { get; }

    /// <summary>
    /// With addToBitField true, the item goes into BitFieldValues as well as the ordinary list.
    /// </summary>
    void AddEnumItem(IEnumItem enumItem, bool addToBitField = false);
    string GetEnumString(long enumValue);
    long GetEnumValue(string enumString);
    IEnumItem? GetEnumItem(long enumValue);
    void ClearEnums();
    string[] GetListLabels();
    long[] GetListValues();
    IEnumItem GetEnumAtIndex(int index);
    int GetIndexOf(long value);
}
