/*
 * Defines a bar gauge. It holds display and warning bounds, label and scale text sizes and a
 * target colour, and shows them through a GaugeBarView built over itself. When saved it writes its
 * title and four bounds as XML attributes. Both constructors create the view last, after the
 * bounds are set, and OnDispose releases it, after which GaugeContent is null and
 * ForceRefreshContent does nothing.
 */
using System.Globalization;
using CyreZa;
using CyreZa.Core;
using Valvario.Common;
using System.Windows;
using System.Xml;

namespace CyreZa;

public class BarGauge : GaugeBase
{
    public override object GaugeContent => _targetGaugeContent;

    private GaugeBarView? _targetGaugeContent;

    // Default to 10 (8-pt looks small)
    private int _labelTextSize = 10;
    /// <summary>
    /// Assigning any value, even the current one, marks the gauge unsaved, because MarkAsUnsaved
    /// runs whatever SetProperty reports; ScaleTextSize and TargetColour behave the same way.
    /// </summary>
    public int LabelTextSize
    {
        get => _labelTextSize;
        set
        {
            SetProperty(ref _labelTextSize, value);
            MarkAsUnsaved();
        }
    }

    // Default to 10 (8-pt looks small)
    private int _scaleTextSize = 10;
    public int ScaleTextSize
    {
        get => _scaleTextSize;
        set
        {
            SetProperty(ref _scaleTextSize, value);
            MarkAsUnsaved();
        }
    }

    private string _targetColour = "#FFADFF2F"; // Green-Yellow
    public string TargetColour
    {
        get => _targetColour;
        set
        {
            SetProperty(ref _targetColour, value);
            MarkAsUnsaved();
        }
    }
    public BarGauge(IGaugeTab parentTab, XmlNode gaugeNode) : base(GaugeTypes.Bar, parentTab, gaugeNode)
    {
        // Fill the missing fields (useful for compatibility).
        if (_displayMin == double.MinValue) _displayMin = 0;
        if (_displayMax == double.MaxValue) _displayMax = 100;
        if (_warningMin == double.MinValue) _warningMin = 10;
        if (_warningMax == double.MaxValue) _warningMax = 90;
        _targetGaugeContent = new GaugeBarView(this);
    }

    public BarGauge(IGaugeTab parentTab, string title, double top = 5, double left = 5) : base(GaugeTypes.Bar, parentTab, title, top, left)
    {
        _height = 220;
        _width = 90;
        _displayMin = 0;
        _displayMax = 100;
        _warningMin = 10;
        _warningMax = 90;
        _targetGaugeContent = new GaugeBarView(this);
    }

    public override void ForceRefreshContent() => _targetGaugeContent?.ViewModel?.Refresh();

    protected override void WriteTypeSpecificAttributes(ref XmlWriter xmlWriter)
    {
        if (Title.HasData()) 
            xmlWriter.WriteAttributeString("Title", Title);

        // InvariantCulture keeps the decimal point fixed, so 12.5 is written as "12.5" on every
        // locale and reads back the same.
        xmlWriter.WriteAttributeString("DisplayMin", DisplayMin.ToString(CultureInfo.InvariantCulture));
        xmlWriter.WriteAttributeString("WarningMin", WarningMin.ToString(CultureInfo.InvariantCulture));
        xmlWriter.WriteAttributeString("WarningMax", WarningMax.ToString(CultureInfo.InvariantCulture));
        xmlWriter.WriteAttributeString("DisplayMax", DisplayMax.ToString(CultureInfo.InvariantCulture));
    }

    protected override void OnDispose()
    {
        _targetGaugeContent?.Dispose();
        _targetGaugeContent = null;
    }
}
