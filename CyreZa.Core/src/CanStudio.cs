using Valvario.CAN;
using Valvario.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyreZa.Core
{
    /// <summary>
    /// CanStudio controller and main orchestrator for CAN bus analysis workstation.
    /// Manages CAN network instances, traffic logging, and frame routing.
    /// </summary>
    public class CanStudio : CanMessageSubscriberBase
    {
        #region Events
        /// <summary>
        /// Event raised before CanStudio opens. Cancellable.
        /// </summary>
        public event EventHandler<CanStudioEventArgs> CanStudioOpening;

        /// <summary>
        /// Event raised after CanStudio successfully opens.
        /// </summary>
        public event EventHandler<CanStudioEventArgs> CanStudioOpened;

        /// <summary>
        /// Event raised before CanStudio closes. Cancellable.
        /// </summary>
        public event EventHandler<CanStudioEventArgs> CanStudioClosing;

        /// <summary>
        /// Event raised after CanStudio closes.
        /// </summary>
        public event EventHandler<CanStudioEventArgs> CanStudioClosed;

        /// <summary>
        /// Event raised when loaded network list changes (add/remove).
        /// </summary>
        public event EventHandler<CanStudioEventArgs> NetworkListChanged;

        /// <summary>
        /// Event raised when selected network changes.
        /// </summary>
        public event EventHandler<ICanNetwork> SelectedNetworkChanged;

        /// <summary>
        /// Event raised when network items (messages/signals) change.
        /// </summary>
        public event EventHandler<ICanNetwork> NetworkItemsChanged;

        /// <summary>
        /// Event raised when network signals list changes.
        /// </summary>
        public event EventHandler<ICanNetwork> NetworkSignalsListChanged;
        #endregion Events

        #region Static Members and Methods

        /// <summary>
        /// Static initializers run in textual order: the instance is built first, and its
        /// constructor sets both format strings. The two flag initializers below then assign the
        /// same false values again.
        /// </summary>
        private static readonly CanStudio _instance = new CanStudio();
        private static bool _idInHex = false;
        private static bool _dataInHex = false;

        /// <summary>
        /// Gets or sets whether CAN data bytes are displayed in hexadecimal format.
        /// </summary>
        public static bool DataInHex
        {
            get { return _dataInHex; }
            set 
            {
                _dataInHex = value;
                if (_dataInHex)
                {
                    // "X2" gives at least two hex digits (10 → "0A"). "D3" gives at least three
                    // decimal digits (10 → "010", 255 → "255").
                    DataFormatString = "X2";
                }
                else
                {
                    DataFormatString = "D3";
                }
            }
        }

        /// <summary>
        /// Gets or sets whether CAN message IDs are displayed in hexadecimal format.
        /// </summary>
        public static bool IdInHex
        {
            get { return _idInHex; }
            set
            {
                _idInHex = value;
                if (_idInHex)
                {
                    // "X2" pads short IDs to two hex digits and prints longer IDs in full (0x7FF →
                    // "7FF"). "D" adds no padding.
                    IdFormatString = "X2";
                }
                else
                {
                    IdFormatString = "D";
                }
            }
        }

        /// <summary>
        /// Gets the format string used for CAN data byte display (X2 or D3).
        /// </summary>
        public static string DataFormatString { get; private set; }

        /// <summary>
        /// Gets the format string used for CAN message ID display (X2 or D).
        /// </summary>
        public static string IdFormatString { get; private set; }

        #endregion Static Members and Methods

        #region Constructors

        private CanStudio()
        {
            // Assigning through the setters ensures DataFormatString and IdFormatString are never
            // null.
            DataInHex = false;
            IdInHex = false;
        }

        #endregion Constructors

        #region Member Variables

        /// <summary>
        /// This is the same CanLogger singleton that CanLogger.GetInstance returns everywhere else.
        /// </summary>
        private readonly CanLogger _logger = CanLogger.GetInstance();
        private readonly List<ICanNetwork> _loadedCanNetworks = new List<ICanNetwork>();
        private ICanMessageReceiver _canTrafficView;
        private bool _isOpen;
        private ICanNetwork _selectedCanNetwork;

        #endregion Member Variables

        #region Properties

        /// <summary>
        /// Constant used as tab header for default CanStudio logging session.
        /// </summary>
        public const string DefaultLoggingTabHeader = "_CanStudio_";

        /// <summary>
        /// Gets whether CanStudio is currently open and active.
        /// </summary>
        public bool IsOpen => _isOpen;

        /// <summary>
        /// Gets read-only collection of all loaded CAN networks.
        /// </summary>
        public IReadOnlyCollection<ICanNetwork> LoadedCanNetworks => _loadedCanNetworks.AsReadOnly();

        /// <summary>
        /// Gets or sets the currently selected CAN network for viewing and logging.
        /// </summary>
        public ICanNetwork SelectedCanNetwork
        {
            get
            {
                return _selectedCanNetwork;
            }
            set
            {
                // The events fire only when the reference changes, always in this order:
                // selection, items, signal list.
                if (SetProperty(ref _selectedCanNetwork, value))
                {
                    SelectedNetworkChanged?.Invoke(this, _selectedCanNetwork);
                    NetworkItemsChanged?.Invoke(this, _selectedCanNetwork);
                    NetworkSignalsListChanged?.Invoke(this, _selectedCanNetwork);
                }
            }
        }

        /// <summary>
        /// Gets the CanLogger instance for CAN traffic monitoring and logging.
        /// </summary>
        public CanLogger Logger => _logger;

        #endregion Properties

        #region Public Interface

        /// <summary>
        /// Gets the singleton instance of CanStudio.
        /// </summary>
        /// <returns>The CanStudio singleton.</returns>
        public static CanStudio GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Assigns a message receiver view for displaying CAN traffic.
        /// </summary>
        /// <param name="view">The message receiver view implementation.</param>
        public void SetCanTrafficView(ICanMessageReceiver view)
        {
            _canTrafficView = view;
        }

        /// <summary>
        /// Opens CanStudio, starts CAN interface subscription, and initializes logging.
        /// </summary>
        /// <returns>True if successfully opened; false if cancelled by event handler.</returns>
        public bool Open()
        {
            var args = new CanStudioEventArgs(true);
            CanStudioOpening?.Invoke(this, args);
            // Handlers of CanStudioOpening may set Cancel; when they do, nothing is initialized
            // and IsOpen stays false.
            if (args.Cancel) return false;

            // Gives the logger its CanStudio reference before traffic starts; ImportLog depends on
            // it.
            _logger.Init();

            CanStart();
            _isOpen = true;
            
            CanStudioOpened?.Invoke(this, new CanStudioEventArgs(false));
            return true;
        }

        /// <summary>
        /// Closes CanStudio, stops CAN subscription, and saves logging settings.
        /// </summary>
        /// <returns>True if successfully closed; false if cancelled by event handler.</returns>
        public bool Close()
        {
            var args = new CanStudioEventArgs(true);
            CanStudioClosing?.Invoke(this, args);
            if (args.Cancel) return false;

            CanStop();
            _isOpen = false;

            CanStudioClosed?.Invoke(this, new CanStudioEventArgs(false));
            // The logging layout is saved after the Closed event has been raised.
            Factory.DataLogger.SaveLoggingLayout();
            return true;
        }

        /// <summary>
        /// Loads a default CAN network if none exist.
        /// </summary>
        public void LoadDefaultNetwork()
        {
            // Does nothing when any network is already loaded. Otherwise the new default network
            // becomes the selection.
            if (_loadedCanNetworks.Count == 0)
            {
                AddNetwork(Factory.CreateCanNetwork());
                SelectedCanNetwork = _loadedCanNetworks.First();
            }
        }

        /// <summary>
        /// Adds a CAN network to the loaded networks collection.
        /// </summary>
        /// <param name="network">CAN network to add.</param>
        /// <returns>True if successfully added; false if null or already exists.</returns>
        public bool AddNetwork(ICanNetwork network)
        {
            if (network == null) return false;
            // A network already in the list is rejected, so the list never holds duplicates.
            if (_loadedCanNetworks.Contains(network)) return false;
            _loadedCanNetworks.Add(network);
            // LoadedCanNetworks returns a new read-only wrapper on each access, so bindings must
            // be told to read it again.
            RaisePropertyChanged(nameof(LoadedCanNetworks));
            NetworkListChanged?.Invoke(this, new CanStudioEventArgs(false));
            return true;
        }

        /// <summary>
        /// Removes a CAN network from the loaded networks collection.
        /// </summary>
        /// <param name="network">CAN network to remove.</param>
        /// <returns>True if successfully removed; false if null or not found.</returns>
        public bool RemoveNetwork(ICanNetwork network)
        {
            if(network == null) return false;
            bool success = false;
            if (_loadedCanNetworks.Contains(network))
            {
                success = _loadedCanNetworks.Remove(network);
            }
            // Notifications are raised only when something was actually removed.
            if (success)
            {
                RaisePropertyChanged(nameof(LoadedCanNetworks));
                NetworkListChanged?.Invoke(this, new CanStudioEventArgs(false));
            }
            return success;
        }

        private void AddMessage(CommsMessageEventArgs e)
        {

        }

        /// <summary>
        /// Manually raises NetworkItemsChanged event for specified or selected network.
        /// </summary>
        /// <param name="network">Network to raise event for. Uses SelectedCanNetwork if null.</param>
        public void RaiseNetworkItemsChanged(ICanNetwork network = null)
        {
            // Falls back to the selected network; with neither available, no event is raised.
            if (network == null && SelectedCanNetwork != null) network = SelectedCanNetwork;
            if (network == null) return;
            NetworkItemsChanged?.Invoke(this, network);
        }

        /// <summary>
        /// Manually raises NetworkSignalsListChanged event for specified or selected network.
        /// </summary>
        /// <param name="network">Network to raise event for. Uses SelectedCanNetwork if null.</param>
        public void RaiseNetworkSignalsListChanged(ICanNetwork network = null)
        {
            if (network == null && SelectedCanNetwork != null) network = SelectedCanNetwork;
            if (network == null) return;
            NetworkSignalsListChanged?.Invoke(this, network);
        }

        #endregion Public Interface

        #region Protected Implementations

        /// <summary>
        /// Routes incoming CAN messages to the logger and the selected network.
        /// Automatically loads default network if none exist.
        /// </summary>
        /// <param name="message">The incoming CAN data message.</param>
        protected override void OnNewCanMessage(ICanData message)
        {
            // The first message to arrive with no networks loaded creates and selects a default
            // network, so traffic always has a target.
            if (_loadedCanNetworks.Count == 0)
            {
                LoadDefaultNetwork();
            }
            if (message != null)
            {
                // The logger is fed before the network. The logger ignores frames unless it is
                // recording, and a null message reaches neither.
                _logger.OnNewCanMessage(message);
                SelectedCanNetwork?.OnNewCanMessage(message);
            }
        }

        /// <summary>
        /// Loads signal data from CAN trace log into selected network.
        /// Skips if currently recording or no log data available.
        /// </summary>
        public void LoadSignalsFromTrace()
        {
            if (_logger.IsRecording) return;
            // A log with no frames, or whose last frame is at 0 s, is not converted.
            if (_logger.LogEndTime == 0) return;
            if (SelectedCanNetwork == null) return;

            LogFileData log = null;
            // The result is captured by the closure and handed to the data logger in the
            // continuation. It can be null when the log had no frames.
            var task = Factory.Task.Run(() => { log = _logger.CreateLogFileData(SelectedCanNetwork); }, "LoadSignalsFromTrace");
            task.Await(() => { Factory.DataLogger.LoadFromCanStudio(log); });
        }

        /// <summary>
        /// Loads a CAN network definition from file and selects it.
        /// </summary>
        public void LoadNetworkFromFile()
        {
            // Null means no network was loaded, so the current selection is kept.
            var network = Factory.Files.LoadCanNetwork();
            if (network == null) return;
            // AddNetwork rejects a network that is already loaded, but that network is still
            // selected below.
            AddNetwork(network);
            SelectedCanNetwork = network;
        }
        #endregion Protected Implementations
    }
}
