/*
 * A CAN network is a tree of items whose root, the network, also keeps a file path and a
 * collection of signals. ICanNetwork extends ICanNetworkItem, so the network is itself a tree
 * node. Each item links up to its parent item and to its owning network. Its children are exposed
 * both as SubItems and as an observable VisibleSubItems list, and both types can be read from and
 * written to XML.
 */
using Valvario.Common;
using Valvario.CAN;
using System.Collections.ObjectModel;


namespace CyreZa.Core;

/// <summary>
/// A CAN network holding signals and network items.
/// </summary>
public interface ICanNetwork : ICanNetworkItem, IXmlReadWritable
{
    #region Attributes

    string FilePath { get; set; }

    RuntimesCollection Signals { get; }

    #endregion


    #region Methods

    bool AddSignal(CanNetworkSignal signal);

    bool RemoveSignal(CanNetworkSignal signal);

    bool ClearSignals();

    void ClearSignalLoggedSeries();

    /// <summary>
    /// Items can be looked up by numeric id or by name; both overloads return a tree item, not a
    /// signal.
    /// </summary>
    ICanNetworkItem FindItem(int id);

    ICanNetworkItem FindItem(string name);

    void ClearItems();

    #endregion
}


/// <summary>
/// An item within a CAN network tree.
/// </summary>
public interface ICanNetworkItem : IXmlReadWritable
{
    #region Attributes

    ICanNetworkItem ParentItem { get; set; }

    ICanNetwork ParentNetwork { get; }

    string Abbreviation { get; set; }

    string Label { get; set; }

    string TreeLabel { get; }

    string HierarchyLabel { get; }

    string HeaderFull { get; }

    string Description { get; set; }

    string IconString { get; }

    string IconColour { get; }

    string TreeFontColour { get; }

    CanNetworkItemTypes ItemType { get; }

    bool IsVisible { get; }

    bool IsExpanded { get; set; }

    bool IsEnabled { get; }

    IReadOnlyCollection<ICanNetworkItem> SubItems { get; }

    ObservableCollection<ICanNetworkItem> VisibleSubItems { get; }

    #endregion


    #region Methods

    /// <summary>
    /// The owning network is passed alongside the item, so an added item can be tied to both its
    /// parent item and its network.
    /// </summary>
    bool AddItem(ICanNetworkItem item, ICanNetwork parentNetwork);

    bool RemoveItem(ICanNetworkItem item);

    bool CheckVisibility();

    bool CheckVisibility(string filter);

    bool AcceptsSubItemsOfType(CanNetworkItemTypes itemType);

    bool OnNewCanMessage(ICanData message);

    #endregion
}
