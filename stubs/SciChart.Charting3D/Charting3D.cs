// Stands in for SciChart.Charting3D (SciChart.Charting3D, .Model, .RenderableSeries): the 3D surface
// control, a grid data series that keeps its cell values, and the settings of a surface mesh.
// Nothing is drawn. Written from the callers (Table4DViewModel, Table4DView.xaml).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting3D.Model;

namespace SciChart.Charting3D
{
    /// <summary>
    /// A 3D chart surface.
    /// </summary>
    public class SciChart3DSurface : Control
    {
    }

    /// <summary>
    /// A vector of three floats.
    /// </summary>
    public class Vector3
    {
        private float _x;
        private float _y;
        private float _z;

        /// <summary>Sets the three components.</summary>
        public void Assign(float x, float y, float z)
        {
            _x = x;
            _y = y;
            _z = z;
        }
    }
}

namespace SciChart.Charting3D.Model
{
    /// <summary>
    /// A 3D data series.
    /// </summary>
    public interface IDataSeries3D
    {
        /// <summary>Whether the data changed since the surface last drew it.</summary>
        bool IsDirty { get; set; }

        /// <summary>Reports a change of the data.</summary>
        void OnDataSeriesChanged(DataSeriesUpdate dataSeriesUpdate, DataSeriesAction dataSeriesAction);
    }

    /// <summary>
    /// The base of the 3D data series. Changes made while updates are suspended are reported once
    /// when the last suspension ends.
    /// </summary>
    public abstract class DataSeries3D : IDataSeries3D
    {
        private int _suspendCount;

        /// <summary>The series name.</summary>
        public string SeriesName { get; set; }

        /// <inheritdoc/>
        public bool IsDirty { get; set; }

        /// <summary>Marks the data changed; the surface would redraw it, nothing is drawn here.</summary>
        public void OnDataSeriesChanged(DataSeriesUpdate dataSeriesUpdate, DataSeriesAction dataSeriesAction)
        {
            IsDirty = true;
        }

        /// <summary>Holds back change reports until the returned object is disposed.</summary>
        public IDisposable SuspendUpdates()
        {
            _suspendCount++;
            return new Resumer(this);
        }

        /// <summary>Reports a change unless updates are suspended.</summary>
        protected void DataChanged()
        {
            if (_suspendCount == 0)
            {
                OnDataSeriesChanged(DataSeriesUpdate.SeriesDataChanged, DataSeriesAction.UpdatePart);
            }
        }

        private sealed class Resumer : IDisposable
        {
            private DataSeries3D? _series;

            public Resumer(DataSeries3D series)
            {
                _series = series;
            }

            public void Dispose()
            {
                if (_series != null)
                {
                    _series._suspendCount--;
                    _series.DataChanged();
                    _series = null;
                }
            }
        }
    }

    /// <summary>
    /// A grid of values over X and Z cells, indexed [z, x]. The cell positions come from the
    /// mapping functions; nothing is drawn, so only the values are kept.
    /// </summary>
    public class NonUniformGridDataSeries3D<T> : DataSeries3D
    {
        private readonly T[,] _values;

        /// <summary>Creates a grid of xSize by zSize cells.</summary>
        public NonUniformGridDataSeries3D(int xSize, int zSize, Func<int, double> xPositionMapping, Func<int, double> zPositionMapping)
        {
            _values = new T[zSize, xSize];
        }

        /// <summary>The value of the cell at z, x.</summary>
        public T this[int z, int x]
        {
            get => _values[z, x];
            set
            {
                _values[z, x] = value;
                DataChanged();
            }
        }
    }
}

namespace SciChart.Charting3D.RenderableSeries
{
    /// <summary>
    /// A series shown on a 3D surface.
    /// </summary>
    public interface IRenderableSeries3D
    {
        /// <summary>The data shown.</summary>
        IDataSeries3D DataSeries { get; set; }
    }

    /// <summary>
    /// The base of the 3D series.
    /// </summary>
    public abstract class BaseRenderableSeries3D : FrameworkElement, IRenderableSeries3D
    {
        /// <inheritdoc/>
        public IDataSeries3D DataSeries { get; set; }
    }

    /// <summary>How a surface mesh is drawn.</summary>
    public enum DrawMeshAs
    {
        /// <summary>As a solid surface.</summary>
        SolidMesh,
    }

    /// <summary>
    /// Colours a mesh by value along gradient stops.
    /// </summary>
    public class GradientColorPalette
    {
        /// <summary>The stops, from the lowest value (0) to the highest (1).</summary>
        public GradientStopCollection GradientStops { get; } = new GradientStopCollection();
    }

    /// <summary>
    /// A surface mesh over a grid data series. Nothing is drawn; the settings are kept.
    /// </summary>
    public class SurfaceMeshRenderableSeries3D : BaseRenderableSeries3D
    {
        /// <summary>How hard the cell edges look.</summary>
        public float CellHardnessFactor { get; set; }

        /// <summary>The contour line colour.</summary>
        public Color ContourStroke { get; set; }

        /// <summary>How the mesh is drawn.</summary>
        public DrawMeshAs DrawMeshAs { get; set; }

        /// <summary>Whether a skirt is drawn down to the floor.</summary>
        public bool DrawSkirt { get; set; }

        /// <summary>The highlight strength.</summary>
        public double Highlight { get; set; }

        /// <summary>The value at the top of the palette.</summary>
        public double Maximum { get; set; }

        /// <summary>The value at the bottom of the palette.</summary>
        public double Minimum { get; set; }

        /// <summary>The palette colouring the mesh by value.</summary>
        public GradientColorPalette MeshColorPalette { get; set; }

        /// <summary>Gives colours per cell over the palette.</summary>
        public IPaletteProvider PaletteProvider { get; set; }

        /// <summary>The mesh line colour.</summary>
        public Color Stroke { get; set; }

        /// <summary>The mesh line thickness.</summary>
        public float StrokeThickness { get; set; }
    }
}
