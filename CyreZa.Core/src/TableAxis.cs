/*
 * Holds an ascending list of distinct axis values, with a capacity clamped to 0..8192. Add refuses
 * duplicates and any addition past capacity, then re-sorts, so each index addresses the n-th
 * smallest value; ChangeAt and Shrink rely on this order.
 */
using Valvario.Common;

namespace CyreZa.Core;

public class TableAxis(int capacity)
{
    private List<double> _cells = new(capacity: capacity.LimitToRange(0, 8192));
    private int _capacity = capacity.LimitToRange(0, 8192);

    public int Capacity
    {
        get => _capacity;
        set
        {
            // List<T>.Capacity cannot be set below the list's Count, so Shrink the axis before
            // lowering this.
            _capacity = value.LimitToRange(1, 8192);
            _cells.Capacity = _capacity;
        }
    }

    public int Count => _cells.Count;

    public bool Add(double value)
    {
        if (_cells.Count >= _capacity) return false;
        if (_cells.Contains(value)) return false;
        _cells.Add(value);
        // Sorting after each insert keeps the order: adding 20 to 10, 30 gives 10, 20, 30, with 20
        // at index 1.
        _cells.Sort();
        return true;
    }

    /// <summary>
    /// A value already on the axis is refused before the old one is removed, so the axis keeps its
    /// size.
    /// </summary>
    public bool ChangeAt(int index, double value) => !_cells.Contains(value) && RemoveAt(index) && Add(value);

    public bool RemoveAt(int index)
    {
        if (_cells.Count < 1) return false;
        if (index >= _cells.Count) return false;
        _cells.RemoveAt(index);
        return true;
    }

    public double ValueAt(int index, double defaultValue = double.NaN)
    {
        if (index >= _cells.Count) return defaultValue;
        return _cells[index];
    }

    public bool Contains(double value) => _cells.Contains(value);

    public void Shrink(int size)
    {
        // Values are dropped from the end, so the largest go first; a negative size empties the
        // axis.
        if (size < 0) size = 0;
        while (_cells.Count > size) _cells.RemoveAt(_cells.Count - 1);
    }

    public void Clear() => _cells.Clear();
}
