/*
 * Metadata carried by each scatter chart point: its time, Z value, units, display string, runtime
 * source and visibility. Change notification lets bindings observe these values.
 */
using CyreZa.Core;
using SciChart.Charting.Model.DataSeries;
using System.ComponentModel;

namespace CyreZa
{
    public interface IScatterPointMetaData : IPointMetadata, INotifyPropertyChanged
    {
        float Time { get; }
        float ZValue { get; }
        string ZUnits { get;  }
        IRuntime RuntimeZ { get; }
        string ZValueString { get; }
        bool IsWithinVisibleRange { get; }
    }
}
