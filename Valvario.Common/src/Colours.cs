/*
 * Named colour choices numbered 0 to 12 in declaration order, with White first.
 */
namespace Valvario.Common;

public enum Colours
{
    White,
    Red,
    Orange,
    Gold,
    Yellow,
    YellowGreen,
    Green,
    GreenYellow,
    Cyan,
    Blue,
    Pink,
    Indigo,
    Violet
}
