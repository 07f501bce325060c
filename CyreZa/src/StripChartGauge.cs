/*
 * Defines a strip chart gauge that reports itself as historical, so GaugeTab's
 * UpdateLiveHistoricalGauges refreshes it. It shows a GaugeStripChartView over a time range that
 * defaults to 10 when the XML has none.
 */
using System.Globalization;
using CyreZa;
using CyreZa.Core;
using Valvario.Common;
using System.Xml;

namespace CyreZa;

public class StripChartGauge : GaugeBase
{
    public override bool IsHistoricalGauge => true;

    public override object GaugeContent => _stripChartContent;

    private GaugeStripChartView? _stripChartContent;

    public StripChartGauge(IGaugeTab parentTab, XmlNode gaugeNode) : base(GaugeTypes.Strip, parentTab, gaugeNode)
    {
        _timeRange = XMLParser.AttributeToDouble(gaugeNode, "TimeRange", 10d);
        _stripChartContent = new(this);
    }

    public StripChartGauge(IGaugeTab parentTab, string title, double top = 5, double left = 5) : base(GaugeTypes.Strip, parentTab, title, top, left)
    {
        _height = 200;
        _width = 550;
        _timeRange = 10d;
        _stripChartContent = new(this);
    }

    protected override void WriteTypeSpecificAttributes(ref XmlWriter xmlWriter)
    {
        if (Title.HasData()) xmlWriter.WriteAttributeString("Title", Title);
        xmlWriter.WriteAttributeString("TimeRange", TimeRange.ToString());
        // Y-axis settings are written only in Custom range mode, and a bound still at
        // double.MinValue or double.MaxValue is left out. For example, a custom range with only
        // DisplayMax set writes RangeMode and DisplayMax alone.
        if (RangeMode == AxisRangeModes.Custom)
        {
            // Write all properties on the Y-Axis.
            xmlWriter.WriteAttributeString("RangeMode", RangeMode.ToString());

            if (DisplayMin > double.MinValue)
                xmlWriter.WriteAttributeString("DisplayMin", DisplayMin.ToString(CultureInfo.InvariantCulture));

            if (DisplayMax < double.MaxValue)
                xmlWriter.WriteAttributeString("DisplayMax", DisplayMax.ToString(CultureInfo.InvariantCulture));
        }
    }

    protected override void OnDispose()
    {
        _stripChartContent?.Dispose();
        _stripChartContent = null;
    }
}
