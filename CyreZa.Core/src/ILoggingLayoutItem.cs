/*
 * Tabs, views and charts share this logging-layout base, so each knows its layout, its parent item
 * and its position on a split.
 */
using System.Windows.Controls;
using Valvario.Common;


namespace CyreZa.Core;

public interface ILoggingLayoutItem : IDisposable, IXmlReadWritable
{
    #region Attributes

    ILoggingLayout ParentLayout { get; set; }


    string Name { get; set; }

    int ID { get; set; }


    DataLoggingLayoutItemTypes Type { get; }


    ILoggingLayoutItem Parent { get; set; }


    DataLoggingChartSplitLocations PositionOnSplit { get; set; }

    #endregion


    #region Methods

    void Show(bool force = false);

    void Clear();

    #endregion
}
