/*
 * Font size choices whose integer values are 12, 14 and 16.
 */
namespace CyreZa
{
    public enum FontSizeSelections
    {
        Small  = 12,
        Medium = 14,
        Large  = 16
    }
}
