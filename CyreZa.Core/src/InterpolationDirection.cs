/// <summary>
/// The InterpolationDirection enum is used to determine which way the table is interpolating
/// </summary>
namespace CyreZa.Core;
/// <summary>
/// Keep values in step with InterpolationDirections, which uses the same numbers.
/// </summary>
public enum InterpolationDirection
{
    Horizontal = 0,   //Horizontal Axis (X)
    Vertical = 1,      //Vertical Axis (Y)
    Bidirectional = 2  //X&Y - For Bi-directional table (3D)
}
