/*
 * Configures a dial gauge that holds a label text size, a scale text size and a dial colour; each
 * setter calls SetProperty and then MarkAsUnsaved. Both constructors settle the display and
 * warning bounds before they create the GaugeDialView. Saving writes all four bounds, and disposal
 * releases the view.
 */
using System.Globalization;
using CyreZa;
using CyreZa.Core;
using System.Windows;
using System.Xml;

namespace CyreZa;

public class DialGauge : GaugeBase
{
    public override object GaugeContent => _dialGaugeContent;

    private GaugeDialView? _dialGaugeContent;

    // Default to 12 (8-pt looks small)
    private int _labelTextSize = 12;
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

    private string _dialColour = "#FFADFF2F"; // Green-Yellow
    public string DialColour
    {
        get => _dialColour;
        set
        {
            SetProperty(ref _dialColour, value);
            MarkAsUnsaved();
        }
    }

    /// <summary>
    /// The base constructor reads the XML, and any bound it leaves at double.MinValue or
    /// double.MaxValue is treated as missing. For example, a node that saved only DisplayMin=20
    /// ends with a range of 20–100 and warnings at 10 and 90.
    /// </summary>
    public DialGauge(IGaugeTab parentTab, XmlNode gaugeNode) : base(GaugeTypes.Dial, parentTab, gaugeNode)
    {
        // Fill the missing fields (useful for compatibility).
        if (_displayMin == double.MinValue) _displayMin = 0;
        // Same fallbacks as the bar gauge: a display range of 0–100 with warnings at 10 and 90.
        if (_displayMax == double.MaxValue) _displayMax = 100;
        if (_warningMin == double.MinValue) _warningMin = 10;
        if (_warningMax == double.MaxValue) _warningMax = 90;

        // The view is created after the fallbacks, so it reads the corrected bounds.
        _dialGaugeContent = new GaugeDialView(this);
    }

    public DialGauge(IGaugeTab parentTab, string title, double top = 5, double left = 5) : base(GaugeTypes.Dial, parentTab, title, top, left)
    {
        // A square 180 by 180 keeps the dial round.
        _height = 180;
        _width = 180;
        // The new-gauge path sets every bound unconditionally. It gets the same 0–100 range and
        // 10/90 warnings as a loaded gauge that saved no bounds.
        _displayMin = 0;
        _displayMax = 100;
        _warningMin = 10;
        _warningMax = 90;
        _dialGaugeContent = new GaugeDialView(this);
    }

    /// <summary>
    /// InvariantCulture keeps the decimal point fixed, so 12.5 is written as "12.5" even where the
    /// locale uses a comma, and it reads back the same.
    /// </summary>
    protected override void WriteTypeSpecificAttributes(ref XmlWriter xmlWriter)
    {
        // Unlike the bar gauge, no title is written here.
        xmlWriter.WriteAttributeString("DisplayMin", DisplayMin.ToString(CultureInfo.InvariantCulture));
        xmlWriter.WriteAttributeString("WarningMin", WarningMin.ToString(CultureInfo.InvariantCulture));
        xmlWriter.WriteAttributeString("WarningMax", WarningMax.ToString(CultureInfo.InvariantCulture));
        xmlWriter.WriteAttributeString("DisplayMax", DisplayMax.ToString(CultureInfo.InvariantCulture));
    }

    protected override void OnDispose()
    {
        // The view is disposed and the field is nulled, so GaugeContent returns null afterwards.
        _dialGaugeContent?.Dispose();
        _dialGaugeContent = null;
    }
}
