/*
 * Axis label provider that uses the value's plain ToString for both tick labels and cursor labels,
 * without numeric formatting. Init only calls the base, and OnBeginAxisDraw does nothing.
 */
using System;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using SciChart.Charting.Visuals.Axes;

namespace CyreZa.Extensions
{
    public class CustomNumericLabelProvider : NumericLabelProvider
    {
        public override void Init(IAxisCore parentAxis)
        {
            base.Init(parentAxis);
        }

        public override void OnBeginAxisDraw()
        {

        }

        public override string FormatLabel(IComparable dataValue)
        {
            return dataValue.ToString();
        }

        public override string FormatCursorLabel(IComparable dataValue)
        {
            return dataValue.ToString();
        }
    }
}
