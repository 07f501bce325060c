using System;
using Syncfusion.Windows.Tools.Controls;
using Valvario.Common;
using CyreZa.Core;

namespace CyreZa;

/// <summary>
/// Stores the size and state of a dockable window.
/// </summary>
public class DockLayout : IDockLayout
{
    private double _dockedSize;
    private DockStates _state;
    private IStoredConfig _storedSize;
    private IStoredConfig _storedState;

    public double DockedSize { get => GetSize(); set => SetSize(value); }
    public DockStates State { get => GetState(); set => SetState(value); }

    /// <summary>
    /// Constructor.
    /// The initial values assigned may not be used if a default has been stored
    /// </summary>
    public DockLayout(StoragePaths path, string sizeKey, string stateKey, double defSize = 200, DockStates defState = DockStates.Dock)
    {
        _dockedSize = defSize;

        // The default is stored as text, so the size read back first is the default until
        // something is written.
        _storedSize = Factory.CreateStoredConfig(path, sizeKey, defSize.ToString());
        _storedState = Factory.CreateStoredConfig(path, stateKey, defState.ToString())!;
    }

    /// <summary>
    /// Get the stored size, bound between reasonable min and max values
    /// </summary>
    private double GetSize()
    {
        double size = _dockedSize;
        string? s = _storedSize?.ReadValue();
        if (s != null)
        {
            // The stored text always wins over the cached field, so a stored value outside
            // 40..5000 is clamped on every read; a text that does not parse as a number throws
            // here.
            size = double.Parse(s).LimitToRange(40, 5000);
        }
        return size;
    }

    /// <summary>
    /// Store the size, bound between reasonable min and max values
    /// </summary>
    private void SetSize(double size)
    {
        // Rounding to whole units keeps the stored text short, e.g. 259.6 is stored as "260"; 12
        // is clamped up to 40 first.
        _dockedSize = Math.Round(size.LimitToRange(40, 5000), 0);
        _storedSize?.WriteValue(_dockedSize.ToString());
    }

    /// <summary>
    /// Get the stored state value
    /// </summary>
    private DockStates GetState()
    {
        DockStates state = _state;
        string? stateText = _storedState?.ReadValue();

        if (stateText != null)
        {
            // Only these four names are recognised; any other stored text leaves the last known
            // state in place.
            if (stateText == DockStates.AutoHidden.ToString())   
                state = DockStates.AutoHidden;
            else if (stateText == DockStates.Dock.ToString())
                state = DockStates.Dock;
            else if (stateText == DockStates.Dock.ToString())
                state = DockStates.Dock;
            else if (stateText == DockStates.Float.ToString())
                state = DockStates.Float;            
        }
        // Caching the state means an unrecognised stored text keeps returning the previous value
        // rather than the field's initial one.
        _state = state;
        return _state;
    }

    /// <summary>
    /// Store the state value
    /// </summary>
    private void SetState(DockStates state)
    {
        _state = state;
        // Unlike the size, the state store is assumed to exist here, so a null store throws.
        _storedState!.WriteValue(_state.ToString());
    } 
}
