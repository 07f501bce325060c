/*
 * Holds a layout's title, description and ordered list of gauge tabs. It builds the layout from a
 * layout XML node or as an empty default, and writes it back to XML. Every change to the tab list
 * goes through tabsLock and sets SaveRequired, which MarkAsSaved clears while also recording the
 * file path. MarkAsUnsaved lets other objects flag edits.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Valvario.Common;

namespace CyreZa.Core;
public class GaugesLayout : IXmlReadWritable, IDisposable
{
    private bool disposed = false;
    private string _title;
    private string _description;
    private bool _isLocked;
    private List<IGaugeTab> _tabs;
    private readonly object tabsLock = new();

    private string _filePath;

    // Constructors & Destructors *********************************************************************
    /// <summary>
    /// Constructor to create a Gauge Layout from XML
    /// </summary>
    public GaugesLayout(XmlNode layoutNode)
    {
        _tabs = new List<IGaugeTab>();

        Title = XMLParser.AttributeToString(layoutNode, "Title", "");
        Description = XMLParser.AttributeToString(layoutNode, "Description", "");
        lock (tabsLock)
        {
            // Tabs are read from Tab elements under a Tabs child; a node without Tabs gives an
            // empty layout.
            XmlNode rootNode = layoutNode?.SelectSingleNode("Tabs");
            if (rootNode != null)
            {
                XmlNodeList tabNodes = rootNode.SelectNodes("Tab");
                foreach (XmlNode tabNode in tabNodes)
                {
                    IGaugeTab newTab = Factory.CreateGaugeTab(this, tabNode);
                    _tabs.Add(newTab);
                }
            }
        }
    }

    /// <summary>
    /// Constructor to create a default gauge layout
    /// </summary>
    public GaugesLayout(string title = "Default")
    {
        _tabs = new List<IGaugeTab>();
        Title = title;
    }

    ~GaugesLayout() => Dispose();

    // Methods ****************************************************************************************
    public void AddTab(IGaugeTab tab)
    {
        lock (tabsLock)
        {
            // A tab that is already present is ignored and does not set SaveRequired.
            if (!_tabs.Contains(tab))
            {
                _tabs.Add(tab);
                // The tab is appended, so its Index becomes the old count: adding a tab to a
                // layout with three tabs gives it Index 3.
                tab.Index = _tabs.IndexOf(tab);
                SaveRequired = true;
            }
        }
    }

    public void RemoveTab(IGaugeTab tab)
    {
        lock (tabsLock)
        {
            // The remaining tabs keep their Index values, and the removed tab is not disposed.
            if (_tabs.Contains(tab))
            {
                _tabs.Remove(tab);
                SaveRequired = true;
            }
        }
    }

    public void ClearTabs()
    {
        lock (tabsLock)
        {
            // Tabs are dropped without being disposed, and SaveRequired is set even if the list
            // was already empty.
            _tabs.Clear();
        }
        SaveRequired = true;
    }

    /// <summary>
    /// Will change the order of the tabs according to the provided list order
    /// </summary>
    public void ReorderTabs(ICollection<IGaugeTab> tabs)
    {
        lock (tabsLock)
        {
            // Each tab is moved to its own Index in the order given, so later moves shift earlier
            // ones; a tab not yet in the layout is inserted as well. Example: with A, B, C and
            // C.Index 0, C is removed and inserted at 0, giving C, A, B.
            foreach (IGaugeTab tab in tabs)
            {
                int newIndex = tab.Index;
                if (_tabs.Contains(tab))
                {
                    _tabs.Remove(tab);
                }
                try
                {
                    _tabs.Insert(newIndex, tab);
                }
                catch
                {
                    // Insert throws for an index past the end, such as 5 with two tabs; the tab is
                    // then appended instead.
                    Factory.Logger.Log($"Can't change tab order. Tabs Count: {_tabs.Count}. Index: {newIndex}.", LogLevel.Warning);
                    _tabs.Add(tab);
                }
            }
        }
        SaveRequired = true;
    }

    public void WriteSelfToXML(ref XmlWriter xmlWriter)
    {
        xmlWriter.WriteStartElement("ValvarioGaugeLayout");

        xmlWriter.WriteAttributeString("CreationDate", DateTime.Now.ToString());
        xmlWriter.WriteAttributeString("Device", Factory.AppController.CurrentDevice?.Abbreviation);
        if (Title.HasData())
        {            
            xmlWriter.WriteAttributeString("Title", Title);
        }
        if (Description.HasData())
        {            
            xmlWriter.WriteAttributeString("Description", Description);
        }

        xmlWriter.WriteStartElement("Tabs");

        lock (tabsLock)
        {
            foreach (IGaugeTab tab in _tabs)
            {
                tab.WriteSelfToXML(ref xmlWriter);
            }
        }
        xmlWriter.WriteEndElement();
    }
    /// <summary>
    /// An empty or missing path keeps the previously recorded file path.
    /// </summary>
    public void MarkAsSaved(string filePath)
    {
        SaveRequired = false;
        if (filePath.HasData())
        {
            _filePath = filePath;
        }
    }

    public void MarkAsUnsaved()
    {
        SaveRequired = true;
    }

    public void Dispose()
    {
        if (disposed == false)
        {
            lock (tabsLock)
            {
                if (_tabs != null)
                {
                    foreach (IGaugeTab tab in Tabs)
                    {
                        tab.Dispose();
                    }
                    _tabs.Clear();
                }
            }
            disposed = true;
        }
    }

    // Properties *************************************************************************************
    public string FilePath { get { return _filePath; } }
    public bool SaveRequired { get; private set; }
    public bool LayoutIsLocked
    {
        get
        {
            // Developer mode reports the layout as unlocked regardless of the stored flag, which
            // the setter still records.
            if (AppConfig.DeveloperMode)
            {
                return false;
            }
            else
            {
                return _isLocked;
            }
        }
        set { _isLocked = value; }
    }
    public string Title
    {
        get { return _title; }
        set { _title = value; }
    }
    public string Description
    {
        get { return _description; }
        set { _description = value; }
    }
    public IReadOnlyCollection<IGaugeTab> Tabs
    {
        // AsReadOnly gives a live view of the list, not a copy, and enumerating it is not covered
        // by tabsLock.
        get { return _tabs.AsReadOnly(); }
    }
}
