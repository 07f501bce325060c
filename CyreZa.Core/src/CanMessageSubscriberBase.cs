using Valvario.CAN;
using Valvario.Common;
using Prism.Mvvm;

namespace CyreZa.Core
{
    /// <summary>
    /// Abstract base class for subscribing to CAN message traffic.
    /// Derived classes override OnNewCanMessage to filter and process CAN frames.
    /// </summary>
    public abstract class CanMessageSubscriberBase : BindableBase
    {
        private ICanInterface _canInterface;

        /// <summary>
        /// Initializes a new instance of CanMessageSubscriberBase.
        /// </summary>
        public CanMessageSubscriberBase()
        {

        }

        /// <summary>
        /// Starts CAN message subscription.
        /// Attaches to CanInterfaceChanged and begins receiving CAN traffic.
        /// </summary>
        public virtual void CanStart()
        {
            // Each call adds another handler to CanInterfaceChanged, so CanStart should be paired
            // with CanStop.
            Factory.AppController.CanInterfaceChanged += OnCanInterfaceChanged;
            SetCanInterface(Factory.AppController.CanInterface);
        }

        /// <summary>
        /// Stops CAN message subscription.
        /// Detaches from events and stops receiving CAN traffic.
        /// </summary>
        public virtual void CanStop()
        {
            Factory.AppController.CanInterfaceChanged -= OnCanInterfaceChanged;
            SetCanInterface(null);
        }

        /// <summary>
        /// Detaches from the previous interface before attaching to the new one, so at most one
        /// interface feeds this subscriber. Passing null only detaches.
        /// </summary>
        private void SetCanInterface(ICanInterface can)
        {
            if (_canInterface != null)
            {
                _canInterface.NewCanMessageReceived -= OnNewCanMessageReceived;
                _canInterface.NewCanMessageTransmitted -= OnNewCanMessageTransmitted;
            }
            _canInterface = can;
            if (_canInterface != null)
            {
                _canInterface.NewCanMessageReceived += OnNewCanMessageReceived;
                _canInterface.NewCanMessageTransmitted += OnNewCanMessageTransmitted;
            }
        }
        /// <summary>
        /// Handles new CAN message events from either transmit or receive direction.
        /// Forwards message to derived class for processing.
        /// </summary>
        /// <param name="message">The CAN frame being processed.</param>
        protected abstract void OnNewCanMessage(ICanData message);

        private void OnCanInterfaceChanged(object sender, CanInterfaceEventArgs e)
        {
            SetCanInterface(e.CanInterface);
        }

        /// <summary>
        /// Received and transmitted frames go to the same method, so a derived class cannot tell
        /// them apart from the call alone.
        /// </summary>
        private void OnNewCanMessageReceived(object sender, ICanData message)
        {
            OnNewCanMessage(message);
        }

        private void OnNewCanMessageTransmitted(object sender, ICanData message)
        {
            OnNewCanMessage(message);
        }
    }
}
