/*
 * Live CAN traffic control backed by a CanSnifferViewModel. Each OnRendering callback from
 * RealtimeUserControl refreshes the view model, and load and unload are passed on to it as
 * OnLoaded and OnViewClosed. It implements the CAN receiver interface but reads none of the data
 * passed in.
 */
using Valvario.CAN;
using Valvario.Common;
using Valvario.Wpf;
using CyreZa.Core;
using System;
using System.CodeDom.Compiler;
using System.Windows;

namespace CyreZa
{
    public partial class CANSnifferView : RealtimeUserControl, ICanMessageReceiver
    {
        private readonly CanSnifferViewModel _vm;
        private const int _refreshInterval = 16;

        public CANSnifferView()
        {
            InitializeComponent();
            _vm = new CanSnifferViewModel();
            DataContext = _vm;


        }

        protected override void OnRendering(object sender, EventArgs e)
        {
            _vm?.Refresh();
        }

        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Base handling runs before the view model is told the view has loaded.
            base.OnLoaded(sender, e);
            _vm?.OnLoaded();
        }

        protected override void OnUnloaded(object sender, RoutedEventArgs e)
        {
            base.OnUnloaded(sender, e);
            _vm?.OnViewClosed();
        }

        /// <summary>
        /// Accepts a message batch by returning true without reading it; the single-message and
        /// logged-frame callbacks return false.
        /// </summary>
        public bool OnNewCanMessages(CommsMessageEventArgs e)
        {
            return true;
        }
        public bool OnNewCanMessage(ICanMessage message)
        {
            return false;
        }

        public bool OnNewLoggedCanFrame(ILoggedCanFrame frame)
        {
            return false;
        }
    }
}
