using System;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.ViewportManagers;
using SciChart.Charting.Visuals;

namespace CyreZa
{
    /// <summary>
    /// Viewport manager of the logging charts: zooms and redraws the surface it is given.
    /// </summary>
    public class CustomViewPortManager : IViewportManager
    {
        /// <summary>
        /// The surface managed; until one is set the calls do nothing.
        /// </summary>
        public SciChartSurface? ChartSurface { get; set; }

        /// <summary>
        /// Fits the surface to its data.
        /// </summary>
        public void AnimateZoomExtentsX(TimeSpan duration)
        {
            ChartSurface?.ZoomExtents();
        }

        /// <summary>
        /// Redraws the surface, fitting it to its data first for RangeMode.ZoomToFit.
        /// </summary>
        public void InvalidateParentSurface(RangeMode rangeMode)
        {
            if (rangeMode == RangeMode.ZoomToFit)
            {
                ChartSurface?.ZoomExtents();
            }
            ChartSurface?.InvalidateVisual();
        }
    }
}
