/*
 * Shared base for gauges: holds position, size, title, value-range settings and the list of
 * runtime references, and handles their XML load and save. A gauge is built either from a Gauge
 * XML node or from a title and position; subclasses supply the content object, their own XML
 * attributes and their own cleanup. Setters on geometry and range fields tell the parent tab's
 * layout that it needs saving, and geometry and lock changes also raise static events shared by
 * every gauge. Dispose releases the runtime references before calling the subclass's OnDispose.
 */
using System.Globalization;
using Valvario.Common;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Xml;

namespace CyreZa.Core;
public abstract class GaugeBase : BindableBase, IGauge, IXmlReadWritable, IDisposable
{
    private bool disposed = false;

    private ApplicationController _appController;
    private IGaugeTab _parentTab;

    protected string _title;
    protected double _top;
    protected double _left;
    protected double _width;
    protected double _height;

    protected bool _initRequired = true;
    protected bool _isLocked = true;

    protected List<RuntimeReference> _runtimes;
    protected TimeSpan _interval;
    protected AxisRangeModes _rangeMode;
    protected double _displayMax = 100;
    protected double _displayMin = 0;
    protected double _warningMin = 10;
    protected double _warningMax = 90;
    protected double _timeRange = 10;

    // Constructors & Destructors ********************************************************************
    public GaugeBase(GaugeTypes type, IGaugeTab parentTab, XmlNode gaugeNode)
    {
        this._appController = ApplicationController.GetInstance();
        this._parentTab = parentTab;
        this.GaugeType = type;
        Runtimes = new List<RuntimeReference>();
        _title = XMLParser.AttributeToString(gaugeNode, "Title", "");
        string xmlRuntimes = XMLParser.AttributeToString(gaugeNode, "Runtimes", "");

        _height = XMLParser.AttributeToDouble(gaugeNode, "Height", 100);
        _width = XMLParser.AttributeToDouble(gaugeNode, "Width", 100);
        _left = XMLParser.AttributeToDouble(gaugeNode, "Left", 10);
        _top = XMLParser.AttributeToDouble(gaugeNode, "Top", 10);
        _rangeMode = AxisRangeModes.Auto;
        // The range mode becomes Custom only when the RangeMode attribute reads custom in any
        // letter case; any other value or a missing attribute keeps Auto.
        string? xmlAtt = gaugeNode.Attributes.GetNamedItem("RangeMode")?.Value;
        if (xmlAtt.HasData() && xmlAtt.ToLower() == "custom")
        {
            _rangeMode = AxisRangeModes.Custom;
        }
        // Missing range attributes default to the extreme doubles, so an absent DisplayMin reads
        // as double.MinValue, the most negative double, not the field's initial 0.
        _displayMin = XMLParser.AttributeToDouble(gaugeNode, "DisplayMin", double.MinValue);
        _displayMax = XMLParser.AttributeToDouble(gaugeNode, "DisplayMax", double.MaxValue);
        _warningMin = XMLParser.AttributeToDouble(gaugeNode, "WarningMin", double.MinValue);
        _warningMax = XMLParser.AttributeToDouble(gaugeNode, "WarningMax", double.MaxValue);

        // Runtime child elements take precedence; the comma-separated Runtimes attribute is read
        // only when no such child exists.
        XmlNodeList runtimeNodes = gaugeNode.SelectNodes("Runtime");
        if (runtimeNodes.Count > 0)
        {
            foreach (XmlNode child in runtimeNodes)
            {
                Runtimes.Add(new RuntimeReference(child));
            }
        }
        else if (xmlRuntimes.HasData())
        {
            // Any exception from parsing or building the references is swallowed, leaving whatever
            // references were added before it.
            try
            {
                int[] rIds = xmlRuntimes.SplitToIntArray(',');
                for (int i = 0; i < rIds.Length; i++)
                {
                    Runtimes.Add(new RuntimeReference(rIds[i]));
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Range fields keep their initial values here (display 0 to 100, warning 10 to 90), and the
    /// runtime list starts empty.
    /// </summary>
    public GaugeBase(GaugeTypes type, IGaugeTab parentTab, string title, double top, double left)
    {
        this._appController = ApplicationController.GetInstance();
        this._parentTab = parentTab;
        this.GaugeType = type;
        Runtimes = new List<RuntimeReference>();
        _title = title;
        _top = top;
        _left = left;
        _width = 100;
        _height = 100;
    }

    /// <summary>
    /// The finalizer routes to Dispose, whose disposed flag makes a later explicit call a no-op.
    /// </summary>
    ~GaugeBase() => Dispose();

    // Methods ****************************************************************************************
    public virtual void ForceRefreshContent()
    {
        if (GaugeContent is IGaugeContent content)
        {
            content.ForceRefreshContent();
        }
    }

    public virtual void UpdateLiveData()
    {
        if (GaugeContent is IGaugeContent content)
        {
            content.UpdateLiveData();
        }
    }

    /// <summary>
    /// The old list instance is emptied before being replaced by a new list holding the same
    /// references, so any other holder of the old list sees it cleared.
    /// </summary>
    public void CopyRuntimesFromList(List<RuntimeReference> sourceList)
    {
        _runtimes?.Clear();
        _runtimes = new(sourceList);
    }

    /// <summary>
    /// This event is static: every gauge raises this one event and passes itself as sender, so
    /// subscribers must check which gauge moved.
    /// </summary>
    public static event EventHandler<GaugeEventArgs>? GaugePositionChanged;
    protected void RaiseGaugePositionChanged()
    {
        GaugePositionChanged?.Invoke(this, new GaugeEventArgs(this));
    }

    public static event EventHandler<GaugeEventArgs>? GaugePropertiesChanged;
    public void RaiseGaugePropertiesChangedEvent()
    {
        GaugePropertiesChanged?.Invoke(this, new GaugeEventArgs(this));
    }

    /// <summary>
    /// Does nothing when the parent tab has no layout.
    /// </summary>
    protected void MarkAsUnsaved()
    {
        ParentTab.ParentLayout?.MarkAsUnsaved();
    }

    public bool LayoutIsLocked { get { return this._parentTab.LayoutIsLocked; } }
    public GaugeTypes GaugeType { get; protected set; }
    public IGaugeTab ParentTab { get { return this._parentTab; } }
    public abstract object GaugeContent { get; }

    public string Title
    {
        get { return _title; }
        set 
        { 
            // TitleIsVisible is derived from Title, so its change notice is raised too; it is
            // raised even when the title is unchanged.
            SetProperty(ref _title, value);
            RaisePropertyChanged(nameof(TitleIsVisible));
        }
    }

    public bool TitleIsVisible
    {
        get { return (Title.HasData() ? true : false); }
    }

    public double Top
    {
        get { return _top; }
        set
        {
            // SetProperty's result is ignored, so the layout is marked unsaved and the position
            // event is raised even when the value is unchanged; Left, Height and Width behave the
            // same way.
            SetProperty(ref _top, value);
            MarkAsUnsaved();
            RaiseGaugePositionChanged();
        }
    }
    public double Left
    {
        get { return _left; }
        set
        {
            SetProperty(ref _left, value);
            MarkAsUnsaved();
            RaiseGaugePositionChanged();
        }
    }

    public double Height
    {
        get { return _height; }
        set
        {
            SetProperty(ref _height, value);
            MarkAsUnsaved();
            RaiseGaugePositionChanged();
        }
    }

    public double Width
    {
        get { return _width; }
        set
        {
            SetProperty(ref _width, value);
            MarkAsUnsaved();
            RaiseGaugePositionChanged();
        }
    }

    public bool IsLocked
    {
        get { return _isLocked; }
        set 
        { 
            SetProperty(ref _isLocked, value); 
            RaiseGaugePropertiesChangedEvent(); 
        } 
    }

    public virtual bool IsHistoricalGauge { get { return false; } }

    public List<RuntimeReference> Runtimes
    {
        get { return _runtimes; }
        set { _runtimes = value; }
    }

    public double RefreshRate 
    { 
        get { return AppConfig.GaugeRefreshRate; } 
    }

    public AxisRangeModes RangeMode
    {
        get { return _rangeMode; }
        set 
        { 
            SetProperty(ref _rangeMode, value); 
            MarkAsUnsaved();
        }
    }
    /// <summary>
    /// These setters, like the warning ones below, mark the layout unsaved but raise no property
    /// change notification.
    /// </summary>
    public double DisplayMin { get { return _displayMin; } set { _displayMin = value; MarkAsUnsaved(); } }
    public double DisplayMax { get { return _displayMax; } set { _displayMax = value; MarkAsUnsaved(); } }

    public double WarningMin
    {
        get
        {
            return this._warningMin;
        }
        set
        {
            this._warningMin = value;
            this.MarkAsUnsaved();
        }
    }

    public double WarningMax
    {
        get
        {
            return this._warningMax;
        }
        set
        {
            this._warningMax = value;
            this.MarkAsUnsaved();
        }
    }
    public double TimeRange 
    {
        get { return _timeRange; }
        set
        {
            // The stored value goes through LimitToRange with bounds 2 and 240, so the getter may
            // return something other than what was set.
            _timeRange = value.LimitToRange(2, 240);
            MarkAsUnsaved();
        }
    }
    protected abstract void WriteTypeSpecificAttributes(ref XmlWriter xmlWriter);

    /// <summary>
    /// Writes only the type, geometry, subclass attributes and runtime children; title and range
    /// settings appear here only if the subclass writes them.
    /// </summary>
    public void WriteSelfToXML(ref XmlWriter xmlWriter)
    {
        xmlWriter.WriteStartElement("Gauge");
        xmlWriter.WriteAttributeString("Type", this.GaugeType.ToString());
        // Negative geometry is left out, so on reload the constructor's defaults apply: a Top of
        // -5 comes back as 10.
        if (Top >= 0)
        {
            // Rounded to 2 decimals in the invariant number format.
            xmlWriter.WriteAttributeString("Top", System.Math.Round(Top, 2).ToString(CultureInfo.InvariantCulture));
        }
        if (Left >= 0)
        {
            xmlWriter.WriteAttributeString("Left", System.Math.Round(Left, 2).ToString(CultureInfo.InvariantCulture));
        }
        if (Width >= 0)
        {
            xmlWriter.WriteAttributeString("Width", System.Math.Round(Width, 2).ToString(CultureInfo.InvariantCulture));
        }
        if (Height >= 0)
        {
            xmlWriter.WriteAttributeString("Height", System.Math.Round(Height, 2).ToString(CultureInfo.InvariantCulture));
        }

        // Subclass attributes must come before the runtime child elements, because XmlWriter
        // rejects attributes once a child element has started.
        WriteTypeSpecificAttributes(ref xmlWriter);

        foreach (RuntimeReference runtime in Runtimes)
        {
            runtime.WriteSelfToXML(ref xmlWriter);
        }

        xmlWriter.WriteEndElement();
    }

    protected abstract void OnDispose();

    /// <summary>
    /// Runtimes are disposed before OnDispose runs, and afterwards Runtimes returns null.
    /// </summary>
    public void Dispose()
    {
        if (disposed == false)
        {
            Factory.Logger.Log("Disposing of Gauge: " + this.GaugeType.ToString());
            if (_runtimes != null)
            {
                foreach (RuntimeReference r in _runtimes)
                {
                    r.Dispose();
                }
                _runtimes.Clear();
                _runtimes = null;
            }
            OnDispose();
            disposed = true;
        }
    }
}
