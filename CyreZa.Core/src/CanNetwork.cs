/*
 * Root of a CAN network tree: it holds nodes, routes each incoming frame down to them, and keeps a
 * flat collection of the signal runtimes registered anywhere beneath it. A frame is offered to the
 * nodes in order until one handles it. If none does, a default node is created on first need and
 * given the frame. Only a default node creates new messages, so unknown ids collect there. Signals
 * reach Signals through AddSignal, which base AddItem calls before it attaches a signal, and
 * lookups walk the tree depth first.
 */
using Valvario.CAN;
using Valvario.Common;

using System.Xml;
using System.Xml.Serialization;

namespace CyreZa.Core
{
    public class CanNetwork : CanNetworkItemBase, ICanNetwork
    {
        /// <summary>
        /// Shared by all networks; each constructor increments it and takes the new value as _id,
        /// so the first network built gets id 1.
        /// </summary>
        private static int _networkCount = 0;

        private CanStudio? _canStudio;

        private ICanNetworkNode? _defaultNode;

        private readonly RuntimesCollection _signals;

        private string? _filePath;

        /// <summary>
        /// Read by messages that get a frame while they have no signals; when false, they get no
        /// per-byte signals.
        /// </summary>
        public static bool AutoCreateMessageSignals { get; set; } = true;

        public RuntimesCollection Signals => _signals;

        public string? FilePath
        {
            get => _filePath;
            set => SetProperty(ref _filePath, value);
        }

        public override string IconString => "\uF6FF";

        public override string IconColour => "#FFDDFFDD";

        private readonly object _signalsLock = new();

        public CanNetwork(string label = "") : base(CanNetworkItemTypes.Network, label)
        {
            _canStudio = Factory.CanStudio;
            _signals = new RuntimesCollection();

            _networkCount++;
            _id = _networkCount;

            // An empty label is replaced using the id, so the third network built is labelled "CAN
            // Network 3".
            if (label == "")
            {
                label += $"CAN Network {_id}";
            }

            // Written straight to the field, so the Label setter and its notifications do not run
            // for this final label.
            _label = label;
        }

        public CanNetwork(XmlNode canNode) : base(CanNetworkItemTypes.Network, "CAN Network")
        {
            _canStudio = Factory.CanStudio;
            _signals = new RuntimesCollection();

            _networkCount++;
            _id = _networkCount;

            // Passes this network as the parent network, so signals loaded from the XML register
            // in Signals.
            LoadFromXml(canNode, this);
        }

        public override bool Equals(object? obj)
        {
            // If the objects are of different types they can't be equal as there is cast in place
            // so obj will only get updated if it the types are valid
            if (obj is not CanNetwork canNetwork)
            {
                return false;
            }

            // Networks compare equal by label alone, whatever their ids.
            if (canNetwork.Label == Label)
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(_id);
        }

        public override bool OnNewCanMessage(ICanData message)
        {
            if (message is null)
            {
                return false;
            }

            var success = false;
            // Nodes are tried in list order, and the first that reports success ends the search.
            // Once created, the default node is in this list too, so later frames also reach it
            // here.
            lock (_itemsLock)
            {
                // go through the subitems
                foreach (var item in pSubItems)
                {
                    success = item.OnNewCanMessage(message);
                    if (success)
                    {
                        break;
                    }
                }
            }
            if (!success)                                           // check default node
            {
                // A default node is made only once. If AddItem refuses it, for instance because a
                // node labelled "Default Node" already exists, _defaultNode stays null, this frame
                // returns false, and creation is tried again on the next unhandled frame.
                if (_defaultNode is null)                          // create default if dont have
                {
                    ICanNetworkItem item = new CanNetworkNode("Default Node", true);
                    if (AddItem(item, this))
                    {
                        _defaultNode = item as ICanNetworkNode;
                    }
                }
                success = _defaultNode?.OnNewCanMessage(message) ?? false;
            }

            return success;
        }

        public override bool AcceptsSubItemsOfType(CanNetworkItemTypes itemType)
        {
            // A network accepts only nodes as direct sub-items.
            if (itemType == CanNetworkItemTypes.Node)
            {
                return true;
            }

            return false;
        }

        public bool AddSignal(CanNetworkSignal signal)
        {
            // Listeners are notified only when the collection reports the signal as newly added.
            if (Signals.AddRuntime(signal))
            {
                _canStudio?.RaiseNetworkSignalsListChanged(this);
                return true;
            }

            return false;
        }

        public bool RemoveSignal(CanNetworkSignal signal)
        {
            if (Signals.RemoveRuntime(signal))
            {
                _canStudio?.RaiseNetworkSignalsListChanged(this);
                return true;
            }

            return false;
        }

        public bool ClearSignals()
        {
            // An empty collection returns false and raises nothing.
            if (Signals.Count < 1)
            {
                return false;
            }

            Signals.ClearRuntimes();
            RaisePropertyChanged(nameof(Signals));
            return true;
        }
        public void ClearSignalLoggedSeries()
        {
            // Keeps the signals but clears the logged data series of each one.
            foreach (var runtime in Signals.Runtimes)
            {
                runtime.ClearLoggedSeries();
            }
        }

        /// <summary>
        /// Finds the first item below this network, depth first, whose id matches: a node's ID,
        /// a message's CAN id or a signal's runtime ID.
        /// </summary>
        public ICanNetworkItem? FindItem(int id)
        {
            return FindItem(this, item => item switch
            {
                CanNetworkNode node => node.ID == id,
                CanNetworkMessage message => message.MessageId == id,
                CanNetworkSignal signal => signal.ID == id,
                _ => false
            });
        }

        /// <summary>
        /// Finds the first item below this network, depth first, whose label or abbreviation
        /// matches the name.
        /// </summary>
        public ICanNetworkItem? FindItem(string name)
        {
            return FindItem(this, item => item.Label == name || item.Abbreviation == name);
        }

        private static ICanNetworkItem? FindItem(ICanNetworkItem parent, Func<ICanNetworkItem, bool> match)
        {
            // Signals have no sub-items and report null.
            foreach (var item in parent.SubItems ?? Array.Empty<ICanNetworkItem>())
            {
                if (match(item))
                {
                    return item;
                }

                var found = FindItem(item, match);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        protected void OnDispose()
        {
            // Empties this level's item lists and the network's signal runtimes.
            ClearItems();
            Signals.ClearRuntimes();
        }
    }
}
