/*
 * Behaves exactly as SciChart's VerticalSliceModifier: each override here only calls the base
 * member with the same argument and adds nothing of its own.
 */
using SciChart.Charting.ChartModifiers;
using SciChart.Core.Extensions;
using SciChart.Core.Utility.Mouse;
using System.Windows.Input;

namespace CyreZa;

/// <summary>
/// A custom vertical slice modifier derived from the basic SciChart one.
/// </summary>
public class VerticalSliceModifierPlus : VerticalSliceModifier
{
    public VerticalSliceModifierPlus() : base() { }

    public override void OnAttached()
    {
        base.OnAttached();
    }

    public override void OnDetached()
    {
        base.OnDetached();
    }

    public override void OnModifierMouseDown(ModifierMouseArgs e)
    {
        base.OnModifierMouseDown(e);
    }

    public override void OnModifierMouseMove(ModifierMouseArgs e)
    {
        base.OnModifierMouseMove(e);
    }

    public override void OnModifierMouseUp(ModifierMouseArgs e)
    {
        base.OnModifierMouseUp(e);
    }

    /// <summary>
    /// Unlike the modifier events above, this takes the raw MouseButtonEventArgs, and it too is
    /// passed straight to the base.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
    }
}
