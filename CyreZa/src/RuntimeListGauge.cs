using CyreZa.Core;
using Valvario.Common;
using System.Xml;

namespace CyreZa;

/// <summary>
/// Specialized gauge where you specify various runtime commands and provide a short name for each one.
/// </summary>
public class RuntimeListGauge : GaugeBase
{
    /// <summary>
    /// The list view is not editable, so this gauge writes only its title.
    /// </summary>
    public override object GaugeContent => _gaugeRuntimeList;

    private GaugeRuntimeListView? _gaugeRuntimeList;

    public RuntimeListGauge(IGaugeTab parentTab, XmlNode gaugeNode) : base(GaugeTypes.List, parentTab, gaugeNode)
    {
        // Create the list gauge content (Syncfusion DataGrid non-editable).
        _gaugeRuntimeList = new GaugeRuntimeListView(this);
    }

    public RuntimeListGauge(IGaugeTab parentTab, string title, double top, double left) : base(GaugeTypes.List, parentTab, title, top, left)
    {
        // The size defaults are 180 by 220.
        _height = 180;
        _width = 220;
        _gaugeRuntimeList = new GaugeRuntimeListView(this);
    }

    protected override void WriteTypeSpecificAttributes(ref XmlWriter xmlWriter)
    {
        if (Title.HasData()) xmlWriter.WriteAttributeString("Title", Title);
    }

    protected override void OnDispose()
    {
        _gaugeRuntimeList?.Dispose();
        _gaugeRuntimeList = null;
    }
}
