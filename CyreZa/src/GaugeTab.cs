/*
 * Holds one tab of a gauge layout: its gauges, header, device and the names of the navigation
 * items it listens to. A tab is built empty or from a Tab XML node; in that case gauges come from
 * Factory, and trigger names are read and then resolved into INavTreeItem objects from the current
 * device's firmware. gaugesLock guards the gauge list across adding, removing, saving and live
 * updates, and triggerLock guards the trigger lists. Dispose is one-way: it disposes every gauge
 * and drops the list, and later update calls return at once.
 */
using CyreZa.Core;
using Valvario.Common;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CyreZa;

/// <summary>
/// A tab inside the Gauges layout.
/// Such a tab holds the gauges and a list of navigation elements it listens to.
/// </summary>
public class GaugeTab : BindableBase, IGaugeTab, IXmlReadWritable, IDisposable
{
    private readonly object gaugesLock = new();
    private readonly object triggerLock = new();

    private bool disposed;
    private GaugesLayout? _parentLayout = null;
    public GaugesLayout? ParentLayout
    {
        get => _parentLayout;
        set => SetProperty(ref _parentLayout, value);
    }

    public bool LayoutIsLocked => _parentLayout is not null && _parentLayout.LayoutIsLocked;

    private string _header;
    public string Header
    {
        get => _header;
        // Header and Device changes mark the parent layout unsaved; Index changes do not.
        set { SetProperty(ref _header, value); ParentLayout?.MarkAsUnsaved(); }
    }

    private string _device;
    public string Device
    {
        get => _device;
        set { SetProperty(ref _device, value); ParentLayout?.MarkAsUnsaved(); }
    }

    /// <summary>
    /// Gets or sets the zero-based position of the item in its parent collection.
    /// </summary>
    private int _index = -1;
    public int Index
    {
        get => _index;
        set => SetProperty(ref _index, value);
    }

    public bool IsVisible { get; set; }

    private List<IGauge> _gauges;
    public List<IGauge> Gauges
    {
        get => _gauges;
        // Replacing the list takes gaugesLock, so it cannot be swapped out under an update or save
        // that is iterating it.
        set { lock (this.gaugesLock) { SetProperty(ref _gauges, value); } }
    }

    /// <summary>
    /// These events are static, so a subscriber hears from every tab and tells them apart by the
    /// sender. AddGauge and RemoveGauge do not raise them; that is left to RaiseGaugeAddedEvent and
    /// RaiseGaugeRemovedEvent.
    /// </summary>
    public static event EventHandler<GaugeEventArgs>? GaugeRemoved;
    public static event EventHandler<GaugeEventArgs>? GaugeAdded;

    private readonly List<INavTreeItem> _navTriggers;
    public List<INavTreeItem> NavigationTriggers => _navTriggers;

    /// <summary>
    /// Trigger names are kept sorted and unique, so a name listed twice is stored and saved once.
    /// These names, not _navTriggers, are what gets written to XML.
    /// </summary>
    private readonly SortedSet<string> _navTriggerNames;

    // The taskView that holds all the gauges of this tab
    private GaugesPanelView? _gaugesPanel;
    public object TabPanel => _gaugesPanel;

    public GaugeTab(GaugesLayout parentLayout, string header = "New Tab")
    {
        _gauges = [];
        _navTriggerNames = [];
        _navTriggers = [];

        _parentLayout = parentLayout;
        _header = header;
        _gaugesPanel = new(this);
        _index = -1;
    }

    public GaugeTab(GaugesLayout parentLayout, XmlNode tabNode)
    {
        _gauges = [];
        _navTriggerNames = [];
        _navTriggers = [];

        _parentLayout = parentLayout;
        // A tab loaded from XML starts visible; the other constructor leaves IsVisible false.
        this.IsVisible = true;
        _header = XMLParser.AttributeToString(tabNode, "Header", "New Tab");
        _index = XMLParser.AttributeToInt(tabNode, "Index", -1);
        _device = XMLParser.AttributeToString(tabNode, "Device", "");

        // Gauges are read from a Gauges wrapper element and also from Gauge elements placed
        // directly under the tab, so both shapes load; saving writes only the wrapped form.
        XmlNode? gaugesNode = tabNode.SelectSingleNode("Gauges");
        if (gaugesNode is not null)
        {
            foreach (XmlNode node in gaugesNode?.SelectNodes("Gauge")!)
            {
                IGauge? gauge = Factory.CreateGauge(this, node);
                // CreateGauge may return null; such a gauge is skipped.
                if (gauge is not null)
                    AddGauge(gauge);
            }
        }

        foreach (XmlNode node in tabNode.SelectNodes("Gauge")!)
        {
            IGauge? gauge = Factory.CreateGauge(this, node);
            if (gauge is not null)
                AddGauge(gauge);
        }

        lock (triggerLock)
        {
            // Load the tabs registered navigation element triggers.
            XmlNode? triggersNode = tabNode.SelectSingleNode("NavTriggers");
            if (triggersNode is not null)
            {
                foreach (XmlNode node in triggersNode?.SelectNodes("NavTrigger")!)
                {
                    string? navTriggerName = node.Attributes?.GetNamedItem("Name")?.Value;
                    if (navTriggerName is not null)
                        _navTriggerNames?.Add(navTriggerName);
                }
            }
        }

        // Names are resolved only here, after all have been read. A name with no matching firmware
        // item is left out of NavigationTriggers but stays in the name set and is still saved.
        RefreshNavigationTriggers();
        _gaugesPanel = new GaugesPanelView(this);
    }

    /// <summary>
    /// Replaces the whole name set with the names of the given items, then resolves them again; an
    /// empty list clears every trigger.
    /// </summary>
    public void LoadNavigationTriggersFromNavItemList(List<INavTreeItem> navItems)
    {
        _navTriggerNames.Clear();
        foreach (INavTreeItem navItem in navItems)
            _navTriggerNames.Add(navItem.Name);

        RefreshNavigationTriggers();
    }

    /// <summary>
    /// Uses the _navTriggerNames list to find the associated INavTrigger objects.
    /// This method is typically called after construction when all NavigationItems in the IFirmware are ready.
    /// </summary>
    public void RefreshNavigationTriggers()
    {
        lock (triggerLock)
        {
            _navTriggers?.Clear();
            // With no current device or firmware the trigger list stays empty while the names are
            // kept, so calling this again once firmware is loaded fills it.
            IFirmware? firmware = ApplicationController.GetInstance()?.CurrentDevice?.Firmware;
            if (firmware is not null)
            {
                // Determine the associated INavTreeItem from the _navTriggerNames.
                foreach (string trig in _navTriggerNames)
                {
                    INavTreeItem? navItem = firmware.AllNavigationItems.Find(n => n.Name == trig);
                    if (navItem is not null)
                        _navTriggers!.Add(navItem);
                }
            }
        }
        // The change notice is raised after triggerLock is released, so listeners reading
        // NavigationTriggers do not run while the lock is held.
        base.RaisePropertyChanged(nameof(NavigationTriggers));
    }

    public void ShowGauges() => base.RaisePropertyChanged("Gauges");

    /// <summary>
    /// Returns false and changes nothing when Contains already finds the gauge in the list.
    /// </summary>
    public bool AddGauge(IGauge gauge)
    {
        bool added = false;
        lock (this.gaugesLock)
        {
            if (!this.Gauges!.Contains(gauge))
            {
                this.Gauges!.Add(gauge);
                added = true;
            }
        }
        return added;
    }

    public bool RemoveGauge(IGauge gauge)
    {
        bool removed = false;
        lock (this.gaugesLock)
        {
            // Monitor locks are re-entrant, so taking gaugesLock a second time on the same thread
            // does not block.
            lock (this.gaugesLock)
            {
                if (this.Gauges.Contains(gauge))
                {
                    this.Gauges.Remove(gauge);
                    removed = true;
                }
            }
        }
        return removed;
    }

    public void RaiseGaugeAddedEvent(IGauge gauge)
    {
        if (gauge == null) return;
        GaugeAdded?.Invoke(this, new GaugeEventArgs(gauge));
    }

    public void RaiseGaugeRemovedEvent(IGauge gauge)
    {
        if (gauge == null) return;
        GaugeRemoved?.Invoke(this, new GaugeEventArgs(gauge));
    }

    public void WriteSelfToXML(ref XmlWriter xmlWriter)
    {
        // tab
        // |_gauges
        // | |_gauge
        xmlWriter.WriteStartElement("Tab");

        xmlWriter.WriteAttributeString("Header", Header);
        if (Device.HasData()) xmlWriter.WriteAttributeString("Device", Device);

        lock (triggerLock)
        {
            // tab
            // |_gauges
            // |_navTriggers
            // |_navTrigger
            if (_navTriggerNames.Count > 0)
            {
                xmlWriter.WriteStartElement("NavTriggers");
                foreach (string navTriggerName in _navTriggerNames)
                {
                    xmlWriter.WriteStartElement("NavTrigger");
                    xmlWriter.WriteAttributeString("Name", navTriggerName);
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
            }
        }

        lock (this.gaugesLock)
        {
            if (Gauges.Count > 0)
            {
                xmlWriter.WriteStartElement("Gauges");
                foreach (IGauge gauge in Gauges)
                    gauge.WriteSelfToXML(ref xmlWriter);
                xmlWriter.WriteEndElement();
            }
        }
        xmlWriter.WriteEndElement();
    }

    /// <summary>
    /// Updates the contents of all gauges
    /// </summary>
    public void UpdateLiveGaugeData()
    {
        // disposed is checked both before and after taking gaugesLock. Dispose sets the flag
        // before it takes the lock, so an update that waited for the lock while Dispose cleared
        // the list sees the flag and returns instead of walking a null list.
        if (this.disposed) return;

        lock (this.gaugesLock)
        {
            if (this.disposed) return;
            
            foreach (IGauge gauge in Gauges)
                gauge.UpdateLiveData();
        }
    }

    /// <summary>
    /// Updates only the historical gauges like line charts.
    /// They can be updated at a lower rate separate from the other gauges.
    /// </summary>
    public void UpdateLiveHistoricalGauges()
    {
        if (this.disposed) return;

        lock (this.gaugesLock)
        {
            if (this.disposed) return;
            foreach (IGauge gauge in Gauges)
            {
                // Gauges whose IsHistoricalGauge is false are skipped here; UpdateLiveGaugeData
                // updates every gauge, historical ones included.
                if (gauge.IsHistoricalGauge)
                    gauge.UpdateLiveData();
            }
        }
    }

    // ── IDisposable ─────────────────────────────────────────────────────────
    /// <summary>
    /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose()
    {
        if (this.disposed) return;
        // The flag is set before anything is released, so a second Dispose returns at once and
        // live updates stop before the gauge list is cleared.
        this.disposed = true;

        lock (this.gaugesLock)
        {
            if (_gauges is not null)
            {
                foreach (IGauge gauge in _gauges)
                    gauge.Dispose();
                _gauges!.Clear();
                // The list is dropped rather than kept empty, so Gauges returns null from here on.
                _gauges = null!;
            }
        }

        if (_navTriggerNames is not null) _navTriggerNames!.Clear();
        if (_navTriggers is not null) _navTriggers!.Clear();
        _parentLayout = null;

        _gaugesPanel?.Dispose();
        _gaugesPanel = null;
    }
}
