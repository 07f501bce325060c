/*
 * Tracks the lowest and highest int passed to Update since creation or the last Clear.
 */
namespace CyreZa.Core;
public class TableCellRange
{
    private int _rangeMin = int.MaxValue;
    private int _rangeMax = int.MinValue;

    public int RangeMin => (_rangeMax < _rangeMin) ? -1 : _rangeMin;
    public int RangeMax => (_rangeMax < _rangeMin) ? -1 : _rangeMax;
    /// <summary>
    /// Before any Update, min exceeds max, so the bounds read -1 and the span 0; after Update(3)
    /// and Update(7), the span is 7 - 3 + 1 = 5.
    /// </summary>
    public int RangeSpan => (_rangeMax < _rangeMin) ? 0 : (_rangeMax - _rangeMin + 1);

    public void Update(int value)
    {
        if (value < _rangeMin) _rangeMin = value;
        if (value > _rangeMax) _rangeMax = value;
    }

    public void Clear()
    {
        _rangeMin = int.MaxValue;
        _rangeMax = int.MinValue;
    }
}
