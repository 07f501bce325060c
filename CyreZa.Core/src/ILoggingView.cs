/*
 * A view splits its area in one direction and holds child layout items, so views can nest inside
 * one another.
 */
namespace CyreZa.Core;

public interface ILoggingView : ILoggingLayoutItem
{
    #region Attributes

    ViewSplitDirections Split { get; set; }

    double Size { get; set; }


    List<ILoggingLayoutItem> Children { get; }

    #endregion


    #region Methods

    void SplitVertically();

    void SplitHorizontally();

    void RemoveSplit();


    bool CanSplit { get; }

    bool CanRemoveSplit { get; }


    DataLoggingChartSplitLocations ContainsChart { get; }

    #endregion
}
