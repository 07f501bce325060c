/*
 * Editor for one transmit CAN message backed by a CanTxMessageViewModel. TxInterval and Transmit
 * expose the view model's settings, falling back to 0 and false when there is none. SendMessage
 * puts the current message on the application's CAN interface.
 */
using Valvario.CAN;
using CyreZa.Core;
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using Valvario.Common;

namespace CyreZa
{
    public partial class CanTxMessageView : UserControl
    {
        private readonly CanTxMessageViewModel _viewModel;

        public int TxInterval
        {
            get
            {
                if (_viewModel == null)
                {
                    return 0;
                }
                return _viewModel.TxInterval;
            }
        }

        public bool Transmit => _viewModel?.Transmit ?? false;

        public CanTxMessageView()
        {
            InitializeComponent();
            // Without a supplied message, the editor starts from a normal frame with ID 1000 and a
            // DLC of 8.
            _viewModel = new CanTxMessageViewModel
            {
                Message = new CANFrameNormal
                {
                    ID = 1000,
                    DLC = 8
                }
            };
            DataContext = _viewModel;
        }

        public CanTxMessageView(ICanMessage message)
        {
            InitializeComponent();
            _viewModel = new CanTxMessageViewModel
            {
                Message = message
            };

            DataContext = _viewModel;
        }

        /// <summary>
        /// Returns silently when there is no message or no CAN interface. The timestamp is written
        /// onto the message object itself before sending. The FD or standard sender is then chosen
        /// from IsCanFd, and the extended-ID flag is taken from IdType.
        /// </summary>
        public void SendMessage(TimeSpan timeStamp)
        {
            ICanMessage message = _viewModel?.Message;
            if (message == null)
            {
                return;
            }

            ICanInterface app = Factory.AppController.CanInterface;
            if (app == null)
            {
                return;
            }

            message.TimeStamp = timeStamp;

            if (message.IsCanFd)
            {
                CanDataFd.SendFrame(app, message.ID, message.DLC, message.Bytes, message.IdType == CanIdentifierTypes.Extended);
            }
            else
            {
                CanDataStd.SendFrame(app, message.ID, message.DLC, message.Bytes, message.IdType == CanIdentifierTypes.Extended);
            }
        }


    }
}
