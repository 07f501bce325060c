/*
 * Carries a settable height and width for a view, as doubles.
 */
namespace CyreZa.Core;

public interface IViewSize
{
    #region Properties
    public double Height { get; set; }
    public double Width { get; set; }
    #endregion
}
