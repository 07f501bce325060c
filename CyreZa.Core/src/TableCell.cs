/*
 * Holds one table value in two copies, one written as PC data and one as device data, and the flag
 * properties compare them with each other and with the stored and saved fields. SetValue writes
 * the copy chosen by its source and then rebuilds the cached display text. That text is an
 * enumeration label when the parent table has enumerations; otherwise it is the parent's display
 * conversion, rounded to the parent's decimals. GetMinMax scans cells by their PC value.
 */
using Valvario.Common;

namespace CyreZa.Core;
public class TableCell(ITable4D parentTable)
{
    public ITable4D ParentTable { get; private set; } = parentTable;

    private string _displayValueString = "";

    private double _rawValuePc;
    private double _rawValueDev;
    private double _storedValue;
    private double _savedValue;

    private double _rangeOffset;

    public double RawValue => _rawValuePc;
    public double DisplayValue => ParentTable?.GetDisplayValue(RawValue) ?? RawValue;
    public string DisplayValueString => _displayValueString;

    public bool SaveRequired => _rawValuePc != _savedValue;
    public bool StoreRequired => _rawValueDev != _storedValue;
    public bool DeviceDataMatchesPcData => (_rawValueDev == _rawValuePc);

    public double RangeOffset
    {
        get => _rangeOffset;
        set => _rangeOffset = value.LimitToRange(0, 1);
    }

    public override string ToString() => RawValue.ToString();

    public void SetValue(double val, VariableValueSources dataSource = VariableValueSources.PcData)
    {
        if (dataSource == VariableValueSources.PcData && val != _rawValuePc) _rawValuePc = val;
        else if (dataSource == VariableValueSources.DeviceData && val != _rawValueDev) _rawValueDev = val;
        // The text is rebuilt even after a device write, but it is always built from RawValue, the
        // PC copy.
        RefreshDisplayValue();
    }

    public void RefreshDisplayValue()
    {
        if (ParentTable.Enumerations is not null)
        {
            // RawValue is truncated to an int to pick the enumeration item; when no listable item
            // comes back, the plain number is shown.
            _displayValueString = (ParentTable.Enumerations.GetEnumItem((int)RawValue) as IListable)?.Label ?? RawValue.ToString();
            return;
        }

        var displayValue = ParentTable?.GetDisplayValue(RawValue) ?? RawValue;
        _displayValueString = displayValue.ToFormattedRoundedString(ParentTable?.Decimals ?? 0);
    }

    public static void GetMinMax(Span<TableCell> cellSpan, out double min, out double max)
    {
        min = double.MaxValue;
        max = double.MinValue;
        for (int x = 0; x < cellSpan.Length; x++)
        {
            if (cellSpan[x].RawValue < min) min = cellSpan[x].RawValue;
            if (cellSpan[x].RawValue > max) max = cellSpan[x].RawValue;
        }
        // An empty span leaves min above max, so both are reported as 0.
        if (min > max)
        {
            min = 0;
            max = 0;
        }
    }
}
