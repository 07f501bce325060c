/*
 * Shared base that networks, nodes and messages derive from. It holds a label, a description, a
 * lock-guarded list of sub-items, and a filtered copy of that list for display. AddItem checks
 * AcceptsSubItemsOfType and registers signals with the owning network before it sets the parent
 * and appends the item, then rebuilds visibility. CheckVisibility recomputes visibility bottom-up,
 * replaces VisibleSubItems with a fresh collection, and raises notifications through the
 * dispatcher. Incoming frames pass to sub-items until one handles them, and XML load and save
 * recurse through the same tree.
 */
using Valvario.CAN;
using Valvario.Common;

using Prism.Mvvm;

using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace CyreZa.Core
{
    public abstract class CanNetworkItemBase : BindableBase, ICanNetworkItem
    {
        /// <summary>
        /// Fixed at construction; Equals, GetHashCode and the XML writer all use it.
        /// </summary>
        protected readonly CanNetworkItemTypes pItemType;

        /// <summary>
        /// Set by AddItem when this item is attached under a parent.
        /// </summary>
        protected ICanNetworkItem? _parentItem;

        protected string _abbreviation;

        protected string? _label;

        protected string _description;

        protected int _id;

        /// <summary>
        /// Guards changes to pSubItems and the loops that walk it.
        /// </summary>
        protected readonly object _itemsLock = new();

        protected bool _isEnabled = true;

        protected bool _isVisible = true;

        /// <summary>
        /// Set by CheckVisibility whenever any sub-item is visible.
        /// </summary>
        protected bool _isChildVisible;

        /// <summary>
        /// Cleared by a filtered CheckVisibility when HeaderFull does not contain the filter text.
        /// </summary>
        protected bool _isVisibleFiltered = true;

        protected readonly List<ICanNetworkItem> pSubItems;

        /// <summary>
        /// Replaced by a new collection on each visibility check rather than edited in place.
        /// </summary>
        protected ObservableCollection<ICanNetworkItem>? _visibleSubItems;

        public ICanNetworkItem? ParentItem
        {
            get => _parentItem;
            set => _parentItem = value;
        }

        public ICanNetwork? ParentNetwork
        {
            // Walks up the parent chain to the nearest network. It starts at the parent, so a
            // detached item, or a network with no parent, gets null.
            get
            {
                ICanNetwork? network = null;
                var item = ParentItem;
                while (item != null)
                {
                    if (item is ICanNetwork)
                    {
                        network = (ICanNetwork)item;
                        break;
                    }
                    item = item.ParentItem;
                }

                return network;
            }
        }

        public string Abbreviation
        {
            get => _abbreviation;
            set => SetProperty(ref _abbreviation, value);
        }

        public string Label
        {
            // Falls back to Abbreviation while no label has been set.
            get => _label ?? Abbreviation;
            set
            {
                if (SetProperty(ref _label, value))
                {
                    // The abbreviation follows each label change through the field directly, with
                    // no change notification of its own.
                    _abbreviation = _label.RemoveSpecialCharacters();
                    // The owning network is null until the item has a parent, as it is while being
                    // constructed.
                    Factory.CanStudio.RaiseNetworkItemsChanged(ParentNetwork);
                }
            }
        }

        public virtual string TreeLabel => Label;

        public virtual string TreeFontColour => "#FFFFFFFF";

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public string HierarchyLabel => "Not Implemented";

        public virtual string HeaderFull => Label;

        public virtual string IconString => "\uF6FF";

        public virtual string IconColour => "#FF93FF00";

        public CanNetworkItemTypes ItemType => pItemType;

        /// <summary>
        /// An item is shown when it is visible and matches the filter, or when any child is
        /// visible. A parent that fails the filter therefore stays shown, so its matching children
        /// are revealed.
        /// </summary>
        public bool IsVisible { get => (_isVisible && _isVisibleFiltered) || _isChildVisible; }

        public bool IsEnabled => _isEnabled;

        public bool IsExpanded { get; set; }

        /// <summary>
        /// A read-only view of the live list, not a copy.
        /// </summary>
        public virtual IReadOnlyCollection<ICanNetworkItem> SubItems => pSubItems.AsReadOnly();

        public virtual ObservableCollection<ICanNetworkItem>? VisibleSubItems
        {
            get => _visibleSubItems;
            set => SetProperty(ref _visibleSubItems, value);
        }

        protected CanNetworkItemBase(CanNetworkItemTypes itemType, string? label)
        {
            pItemType = itemType;
            // The label is set before the list exists; the Label setter does not read sub-items.
            Label = label;

            pSubItems = new();
        }

        protected CanNetworkItemBase(CanNetworkItemTypes itemType, XmlNode node, ICanNetwork parentNetwork)
        {
            pItemType = itemType;

            pSubItems = new();

            // LoadFromXml is virtual and runs before the derived constructor body, so a subclass
            // reads its own attributes, such as a message's CanId, after this load.
            LoadFromXml(node, parentNetwork);
        }

        public virtual void LoadFromXml(XmlNode node, ICanNetwork parentNetwork)
        {
            // A missing Label attribute keeps the current label.
            Label = node.AttributeToString("Label", _label);
            Description = node.AttributeToString("Description", "");

            // Expects a SubItems child element. Each CanNetworkItem inside it is built by the
            // factory, and any that the factory returns null for are skipped.
            var subItemsNode = node.SelectSingleNode("SubItems");
            var canItemsNodeList = subItemsNode!.SelectNodes("CanNetworkItem");
            foreach (XmlNode item in canItemsNodeList!)
            {
                var canItem = Factory.CreateCanNetworkItem(item, parentNetwork);
                if (canItem != null)
                {
                    AddItem(canItem, parentNetwork);
                }
            }

            // Only messages read Runtime elements. Each becomes a signal that AddItem registers
            // with the network before attaching it.
            if (ItemType == CanNetworkItemTypes.Message)
            {
                var runtimesNodeList = subItemsNode.SelectNodes("Runtime");
                foreach (XmlNode item in runtimesNodeList!)
                {
                    var canSignal = new CanNetworkSignal(item);
                    if (canSignal != null)
                    {
                        AddItem(canSignal, parentNetwork);
                    }
                }
            }
        }

        public override bool Equals(object? obj)
        {
            // If the objects are of different types they can't be equal as there is cast in place
            // so obj will only get updated if it the types are valid
            if (obj is not ICanNetworkItem item)
            {
                return false;
            }

            // Items are equal by type and label. AddItem and RemoveItem find duplicates with this
            // through List.Contains, so siblings of one type cannot share a label.
            if (item.ItemType == ItemType && item.Label == Label)
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine((int)ItemType, Abbreviation);
        }

        public virtual bool AddItem(ICanNetworkItem item, ICanNetwork parentNetwork)
        {
            if (item is null)
            {
                return false;
            }

            if (!AcceptsSubItemsOfType(item.ItemType))
            {
                return false;
            }

            var success = true;
            // A signal must first be accepted by the network's signal collection; with no network,
            // or a refusal, it is not attached. Other item types skip this step.
            if (item is CanNetworkSignal signal)
            {
                if (parentNetwork != null && parentNetwork.AddSignal(signal))
                {
                    success = true;
                }
                else
                {
                    success = false;
                }
            }

            if (!success)
            {
                return false;
            }

            var added = false;
            lock (_itemsLock)
            {
                // A duplicate by Equals is left out, and its parent is not changed.
                if (!pSubItems.Contains(item))
                {
                    item.ParentItem = this;
                    pSubItems.Add(item);
                    added = true;
                }
            }

            if (added)
            {
                // Visibility is rebuilt outside the lock; CheckVisibility takes its own snapshot.
                CheckVisibility();
            }

            return added;
        }

        public virtual bool RemoveItem(ICanNetworkItem item)
        {
            if (item is null)
            {
                return false;
            }

            var removed = false;
            lock (_itemsLock)
            {
                if (pSubItems.Contains(item))
                {
                    removed = pSubItems.Remove(item);
                }
            }

            if (removed)
            {
                // The item leaves the tree first; the signal is then dropped from the network
                // found through this item's parent chain.
                if (item is CanNetworkSignal signal)
                {
                    ParentNetwork?.RemoveSignal(signal);
                }

                CheckVisibility();
            }

            return removed;
        }

        public virtual void ClearItems()
        {
            lock (_itemsLock)
            {
                // Clears only this level; sub-items keep their own lists.
                pSubItems?.Clear();
                VisibleSubItems?.Clear();
            }
        }

        public virtual bool CheckVisibility()
        {
            var visibleItems = new ObservableCollection<ICanNetworkItem>();
            // Children are checked first, so visibility settles bottom-up. This overload leaves
            // the filter flag as the last filtered check set it.
            foreach (var item in SnapshotSubItems())
            {
                if (item.CheckVisibility())
                {
                    visibleItems.Add(item);
                }
            }

            VisibleSubItems = visibleItems;
            _isChildVisible = VisibleSubItems.Count > 0;
            // The item's own flag is forced on; hiding comes only from the filter flag.
            _isVisible = true;
            // Change notifications are handed to Factory.RunDispatcherAction rather than raised
            // here.
            Factory.RunDispatcherAction(() =>
            {
                RaisePropertyChanged(nameof(IsVisible));
                RaisePropertyChanged(nameof(VisibleSubItems));
            });
            return IsVisible;
        }

        public virtual bool CheckVisibility(string? filter)
        {
            var visibleItems = new ObservableCollection<ICanNetworkItem>();
            foreach (var item in SnapshotSubItems())
            {
                // The same filter goes to every child, whatever this item's own match is.
                if (item.CheckVisibility(filter))
                {
                    visibleItems.Add(item);
                }
            }

            VisibleSubItems = visibleItems;
            _isChildVisible = VisibleSubItems.Count > 0;
            _isVisible = true;
            if (filter.HasData())
            {
                // Matches HeaderFull case-insensitively. Filter "100" matches a message shown as
                // "Speed [100]", and its node stays visible through that child.
                _isVisibleFiltered = HeaderFull.CaseInsensitiveContains(filter, StringComparison.CurrentCultureIgnoreCase);
            }
            else
            {
                // A filter without data turns filtering off for this item.
                _isVisibleFiltered = true;
            }

            Factory.RunDispatcherAction(() =>
            {
                RaisePropertyChanged(nameof(IsVisible));
                RaisePropertyChanged(nameof(VisibleSubItems));
            });
            return IsVisible;
        }

        public virtual bool AcceptsSubItemsOfType(CanNetworkItemTypes itemType)
        {
            // The base accepts only groups; networks, nodes and messages override this.
            if (itemType == CanNetworkItemTypes.Group)
            {
                return true;
            }

            return false;
        }

        public virtual bool OnNewCanMessage(ICanData message)
        {
            bool success = false;
            lock (_itemsLock)
            {
                // The lock is held while children handle the frame, and the first child that
                // reports success ends the loop.
                foreach (var item in pSubItems)
                {
                    success = item.OnNewCanMessage(message);
                    if (success)
                    {
                        break;
                    }
                }
            }

            return success;
        }

        private List<ICanNetworkItem> SnapshotSubItems()
        {
            lock (_itemsLock)
            {
                // A copy taken under the lock lets callers loop and recurse without holding it.
                return pSubItems.ToList();
            }
        }

        /// <summary>
        /// Hook for subclass attributes. It is called after the common attributes and before the
        /// SubItems element, because XmlWriter needs attributes written before child content.
        /// </summary>
        protected virtual void WriteAdditionCanNetworkDataToXML(ref XmlWriter xmlWriter)
        {

        }

        public virtual void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
            if (ItemType == CanNetworkItemTypes.Network)
            {
                // Only a network writes a CanNetwork element with a save-time attribute. Every
                // other item writes CanNetworkItem, the element that LoadFromXml reads back.
                xmlWriter.WriteStartElement("CanNetwork");
                xmlWriter.WriteAttributeString("DateTime", DateTime.Now.ToString("g"));
            }
            else
            {
                xmlWriter.WriteStartElement("CanNetworkItem");
            }

            xmlWriter.WriteAttributeString("ItemType", ItemType.ToString());
            xmlWriter.WriteAttributeString("Label", Label);
            xmlWriter.WriteAttributeString("Description", Description);

            WriteAdditionCanNetworkDataToXML(ref xmlWriter);

            xmlWriter.WriteStartElement("SubItems");
            // Read from a copy taken under the lock, so live traffic cannot change the list mid-save.
            foreach (var item in SnapshotSubItems())
            {
                item.WriteSelfToXML(ref xmlWriter);
            }
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
        }
    }
}
