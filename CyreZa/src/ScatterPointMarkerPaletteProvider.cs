using CyreZa.Core;
using SciChart.Charting.Visuals.PaletteProviders;

namespace CyreZa
{
    /// <summary>
    /// Palette of a scatter series: the colour-axis (Z) runtime and range its point markers are
    /// coloured over.
    /// </summary>
    public class ScatterPointMarkerPaletteProvider : IPaletteProvider
    {
        public IRuntime? RuntimeZ { get; set; }

        public double ZMin { get; set; }

        public double ZMax { get; set; }

        /// <summary>When false, points keep the series colour.</summary>
        public bool UseColourAxis { get; set; }

        public PointMarkerTypes PointMarkerType { get; set; }
    }
}
