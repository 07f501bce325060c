using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using System;

namespace CyreZa;

/// <summary>
/// A custom label provider used for chart surface axes.
/// </summary>
public class SurfaceAxisLabelProvider : NumericLabelProvider
{
    // ── Override(s) ───────────────────────────────────────────────────────
    /// <summary>
    /// Performs preliminary preparations before the axis is drawn. 
    /// </summary>
    public override void OnBeginAxisDraw() { }

    /// <summary>
    /// Transforms and returns the DataValue for showing inside the label.
    /// </summary>
    /// <param name="dataValue">Raw numeric axis value.</param>
    /// <returns>Label suitable for showing inside the label.</returns>
    public override string FormatLabel(IComparable dataValue) => dataValue.ToString();

    /// <summary>
    /// Transforms and returns the CursorValue for showing inside the label.
    /// </summary>
    /// <param name="dataValue">Raw numeric axis value.</param>
    /// <returns>Label suitable for showing near the cursor.</returns>
    public override string FormatCursorLabel(IComparable dataValue) => dataValue.ToString();
}
