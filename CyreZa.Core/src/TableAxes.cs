/// <summary>
/// The TableAxes enum is used to determine the axes of the table, basically used to make code more readable
/// </summary>
namespace CyreZa.Core;
/// <summary>
/// ZAxis is the data direction, not a third input axis.
/// </summary>
public enum TableAxes { 
    XAxis = 0,      //Horizontal Axis
    YAxis = 1,      //Vertical Axis
    ZAxis = 2      //Z (Data) Axis
}
