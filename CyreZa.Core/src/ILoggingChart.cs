/*
 * A chart sits inside a logging tab and can be split either way, unsplit or deleted, with CanSplit
 * and CanRemoveSplit checked first.
 */
using System.Windows.Controls;


namespace CyreZa.Core;

public interface ILoggingChart : ILoggingLayoutItem
{
    ILoggingTab ParentTab { get; }


    SharedPlotProperties PlotProperties { get; set; }


    DataLoggingChartTypes ChartType { get; }


    void SplitVertically();

    void SplitHorizontally();

    bool CanSplit { get; }

    bool CanRemoveSplit { get; }


    void Delete();

    void RemoveSplit();
}
