using Valvario.Common;
using Prism.Commands;
using CyreZa.Core.Languages;

namespace CyreZa.Core;

/// <summary>
/// Time plots use only the shared Y-runtime editing from the base class.
/// </summary>
public class TimePlotPropertiesViewModel : ChartPropertiesViewModelBase
{
    public TimePlotPropertiesViewModel() : base()
    {
        Title = StringsGeneral.TimePlotProperties;
    }

    //External trigger to open this view with content
    public override void Init(ILoggingChart chart)
    {
        base.Init(chart);
    }
}
