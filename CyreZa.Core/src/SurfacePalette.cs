namespace CyreZa.Core;

/// <summary>
/// Specifies the available surface color palettes for rendering 2D and 3D table views.
/// </summary>
/// <remarks>Use these values to select the desired color scheme when visualizing surfaces or grids. The
/// palette choice affects how colors are assigned to data values in the rendered output.</remarks>
public enum SurfacePalette
{ 
    /// <summary>
    /// Default keeps the original surface palette look.
    /// </summary>
    Default = 0,  // The original UpdateTool style surface palette
    Green = 1,    // A green color palette
}
