// Stands in for SciChart.Drawing (SciChart.Drawing.Common, SciChart.Drawing.VisualXcceleratorRasterizer):
// the render settings App.StartupTasks sets. Nothing is drawn, so they are kept as plain settings.
namespace SciChart.Drawing.Common
{
    /// <summary>
    /// Settings shared by every render surface.
    /// </summary>
    public abstract class RenderSurfaceBase
    {
        /// <summary>Whether surfaces render on a timer thread.</summary>
        public static bool UseThreadedRenderTimer { get; set; }
    }
}

namespace SciChart.Drawing.VisualXcceleratorRasterizer
{
    /// <summary>
    /// The DirectX version the accelerated renderer asks for.
    /// </summary>
    public enum DirectXMode
    {
        /// <summary>DirectX 11.</summary>
        DirectX11,

        /// <summary>DirectX 12.</summary>
        DirectX12,
    }

    /// <summary>
    /// Full-screen anti-aliasing of the accelerated renderer.
    /// </summary>
    public enum FullScreenAntiAliasingMode
    {
        /// <summary>No anti-aliasing.</summary>
        None,

        /// <summary>Multi-sample anti-aliasing.</summary>
        MSAA,
    }

    /// <summary>
    /// Settings for the accelerated renderer.
    /// </summary>
    public class VxRenderSettings
    {
        /// <summary>The DirectX version.</summary>
        public DirectXMode DirectXMode { get; set; }

        /// <summary>The anti-aliasing mode.</summary>
        public FullScreenAntiAliasingMode FullScreenAntiAliasingMode { get; set; }
    }
}
