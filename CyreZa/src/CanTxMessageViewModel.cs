using Prism.Mvvm;
using Valvario.CAN;

namespace CyreZa
{
    /// <summary>
    /// One test frame of the CAN transmit panel: the frame, whether it is sent and how often.
    /// </summary>
    public class CanTxMessageViewModel : BindableBase
    {
        private ICanMessage _message;
        private int _txInterval = 100;
        private bool _transmit;

        public ICanMessage Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        /// <summary>
        /// Send interval in milliseconds.
        /// </summary>
        public int TxInterval
        {
            get => _txInterval;
            set => SetProperty(ref _txInterval, value);
        }

        /// <summary>
        /// When set, the transmit panel sends the frame every TxInterval.
        /// </summary>
        public bool Transmit
        {
            get => _transmit;
            set => SetProperty(ref _transmit, value);
        }
    }
}
