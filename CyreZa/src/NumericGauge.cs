/*
 * Configures a numeric readout gauge that holds a label text size and a target colour; both
 * setters call MarkAsUnsaved after SetProperty. The XML constructor keeps whatever bounds the base
 * constructor set. The new-gauge constructor sets only the size. Saving writes the warning limits
 * only as overrides of the first runtime's limits.
 */
using System.Globalization;
using CyreZa;
using CyreZa.Core;
using System.Windows;
using System.Xml;

namespace CyreZa;

public class NumericGauge : GaugeBase
{
    public override object GaugeContent => _numericGaugeContent;

    private GaugeNumericView? _numericGaugeContent;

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

    /// <summary>
    /// Unlike the dial and bar gauges, no MinValue or MaxValue fallbacks are applied, so the bounds
    /// stay as the base constructor left them.
    /// </summary>
    public NumericGauge(IGaugeTab parentTab, XmlNode gaugeNode) : base(GaugeTypes.Numeric, parentTab, gaugeNode)
    {
        _numericGaugeContent = new GaugeNumericView(this);
    }

    public NumericGauge(IGaugeTab parentTab, string title, double top = 5, double left = 5) : base(GaugeTypes.Numeric, parentTab, title, top, left)
    {
        // This gives a short, wide box of 80 by 160. The warning bounds are not set here.
        _height = 80;
        _width = 160;
        _numericGaugeContent = new GaugeNumericView(this);
    }

    protected override void WriteTypeSpecificAttributes(ref XmlWriter xmlWriter)
    {
        // Write them only if they have been customized.
        if (_runtimes.Count > 0)
        {
            // Warnings are saved only when they differ from the first runtime's limits; with no
            // runtimes they are never saved.
            if (_warningMin != _runtimes[0].WarningLow)
                xmlWriter.WriteAttributeString("WarningMin", WarningMin.ToString(CultureInfo.InvariantCulture));
            // Each limit is compared on its own. For example, if the first runtime's limits are 10
            // and 90 and the gauge holds 10 and 95, only WarningMax="95" is written.
            if (_warningMax != _runtimes[0].WarningHigh)
                xmlWriter.WriteAttributeString("WarningMax", WarningMax.ToString(CultureInfo.InvariantCulture));
        }
    }

    protected override void OnDispose()
    {
        // The view is disposed and the field is nulled, so GaugeContent returns null after
        // disposal.
        _numericGaugeContent?.Dispose();
        _numericGaugeContent = null;
    }
}
