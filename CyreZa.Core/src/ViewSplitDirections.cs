/*
 * Says whether a view is split, and if so, horizontally or vertically.
 */
namespace CyreZa.Core;

public enum ViewSplitDirections
{
    None = 0,
    Horizontal = 1,
    Vertical = 2
}
