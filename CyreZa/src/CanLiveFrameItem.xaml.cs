/*
 * Row control for one CAN frame. UpdateUi writes the frame's formatted values into text blocks
 * inside an action passed to Factory.RunDispatcherAction.
 */
using Valvario.CAN;
using CyreZa.Core;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace CyreZa
{
    public partial class CanLiveFrameItem : UserControl
    {
        private CANFrameBase _msg;

        public CanLiveFrameItem()
        {
            _msg = new CANFrameNormal();
            InitializeComponent();
        }

        public CanLiveFrameItem(ICanMessage msg)
        {
            // A message that is not a CANFrameBase leaves _msg null, and UpdateUi then returns
            // without doing anything.
            _msg = msg as CANFrameBase;
            InitializeComponent();
        }

        public void UpdateUi(bool fullUpdate = false)
        {
            if (_msg == null)
            {
                return;
            }

            Factory.RunDispatcherAction(() =>
            {
                // ID and direction are written only on a full update; DLC, data, timestamp,
                // interval, frequency and count are rewritten on every call.
                if (fullUpdate)
                {
                    tbId.Text = _msg.ID.ToString(CanStudio.IdFormatString);
                    tbDir.Text = _msg.Direction.ToString();
                }

                tbDlc.Text = _msg.DLC.ToString();
                tbData.Text = _msg.DataString;
                tbTime.Text = _msg.TimeStampString;
                tbDelta.Text = _msg.IntervalString;
                tbFreq.Text = _msg.FrequencyString;
                tbCount.Text = _msg.CountString;
            });
        }
    }

}
