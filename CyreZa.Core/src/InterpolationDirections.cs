/// <summary>
/// The InterpolationDirections enum is used to determine which way the table is interpolating
/// </summary>
namespace CyreZa.Core;
/// <summary>
/// Same numbers as InterpolationDirection, using axis letters.
/// </summary>
public enum InterpolationDirections
{
    X = 0,      //Horizontal Axis
    Y = 1,      //Vertical Axis
    XY = 2      //X&Y - For Bi-directional table (3D)
}
