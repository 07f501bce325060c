using Valvario.CAN;
using Prism.Mvvm;
using System.Collections.ObjectModel;

namespace CyreZa
{
    /// <summary>
    /// Holds eight test frames with IDs 2000 to 2007 and sends each one on its own interval from a
    /// single shared timer.
    /// </summary>
    public class CanTransmitBasicViewModel : BindableBase
    {
        #region Members

        ObservableCollection<CanTxMessageView> _txMessages;
        public ObservableCollection<CanTxMessageView> TxMessages 
        {
            get { return _txMessages; }
            set
            {
                SetProperty(ref _txMessages, value);
            }
        }

        #endregion;

        #region ConstructorsAndDestructors

        public CanTransmitBasicViewModel()
        {
            _txMessages = new ObservableCollection<CanTxMessageView>();
            TxMessages.Add(new CanTxMessageView(new CANFrameNormal() { ID = 2000 }));
            TxMessages.Add(new CanTxMessageView(new CANFrameNormal() { ID = 2001 }));
            TxMessages.Add(new CanTxMessageView(new CANFrameNormal() { ID = 2002 }));
            TxMessages.Add(new CanTxMessageView(new CANFrameNormal() { ID = 2003 }));
            TxMessages.Add(new CanTxMessageView(new CANFrameNormal() { ID = 2004 }));
            TxMessages.Add(new CanTxMessageView(new CANFrameNormal() { ID = 2005 }));
            TxMessages.Add(new CanTxMessageView(new CANFrameNormal() { ID = 2006 }));
            TxMessages.Add(new CanTxMessageView(new CANFrameNormal() { ID = 2007 }));

            // System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread.
            _canTxTimer = new System.Timers.Timer();
            StartTransmits();
        }

        #endregion ConstructorsAndDestructors

        #region Functions
        /// <summary>
        /// Resets the elapsed counter and the timer. Removing the handler before adding it stops a
        /// repeated call from sending every frame twice per tick.
        /// </summary>
        public void StartTransmits()
        {
            _txMillis = 0;
            _canTxTimer.AutoReset = true;
            _canTxTimer.Interval = 10;
            _canTxTimer.Elapsed -= OnCanTxTimerElapsed;
            _canTxTimer.Elapsed += OnCanTxTimerElapsed;
            _canTxTimer.Start();
        }

        public void StopTransmits()
        {
            _canTxTimer.Stop();
        }

        #endregion Functions

        #region Events
        /// <summary>
        /// Each 10 ms tick adds the timer interval to the elapsed milliseconds. A frame is sent when
        /// the counter is a multiple of its TxInterval, for example TxInterval 20 sends on counts
        /// 20, 40, and so on, which is every 2 ticks. A TxInterval that is not a multiple of 10
        /// never matches. An interval of 0 or less is skipped, which avoids a modulo by zero.
        /// </summary>
        private void OnCanTxTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            _txMillis += (int)_canTxTimer.Interval;

            foreach (var message in TxMessages)
            {
                if (message.Transmit && message.TxInterval > 0)
                {
                    if (_txMillis%message.TxInterval == 0)
                    {
                        message.SendMessage(TimeSpan.FromMilliseconds(_txMillis));
                    }
                }
            }
        }
        #endregion Events

        #region protected members
        protected readonly System.Timers.Timer _canTxTimer;
        protected long _txMillis;

        #endregion
    }
}
