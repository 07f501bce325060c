using SciChart.Charting.Visuals.PaletteProviders;

namespace CyreZa
{
    /// <summary>
    /// Palette of the 3D table surface: holds the table cells selected in the grid so the mesh can
    /// mark them.
    /// </summary>
    public class CustomPaletteProvider3D : IPaletteProvider
    {
        /// <summary>First selected column, or -1 with no selection.</summary>
        public int SelectionXMin { get; private set; } = -1;

        public int SelectionXMax { get; private set; } = -1;

        /// <summary>First selected row, or -1 with no selection.</summary>
        public int SelectionYMin { get; private set; } = -1;

        public int SelectionYMax { get; private set; } = -1;

        /// <summary>
        /// Sets the selected cell range; all -1 clears it.
        /// </summary>
        public void SetSelection(int xMin, int xMax, int yMin, int yMax)
        {
            SelectionXMin = xMin;
            SelectionXMax = xMax;
            SelectionYMin = yMin;
            SelectionYMax = yMax;
        }
    }
}
