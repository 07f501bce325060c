/*
 * Dockable CAN workspace whose panel layout persists in the "Views" section of AppConfig, under
 * keys made of a panel name plus "State" or "Size". The constructor first subscribes save handlers
 * to dock state and size changes. It then restores each panel's saved state and size. Finally it
 * creates the trace and traffic views, puts them into their dock panels and registers them with
 * Factory.CanStudio: the trace view through its Logger, the traffic view through
 * SetCanTrafficView.
 */
using Valvario.CAN;
using Valvario.Common;
using Valvario.Wpf;
using CyreZa.Core;
using System.CodeDom.Compiler;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.Windows.Tools.Controls;

namespace CyreZa
{
    public partial class CANStudioView : UserControl
    {
        private readonly CanTraceView _traceView;
        private readonly CANSnifferView _trafficView;

        public CANStudioView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            DockManagerCan.DockStateChanged += OnDockStateChanged;

            DockCanStudioNav.SizeChanged += OnDockedSizeChanged;
            DockCanEditor.SizeChanged += OnDockedSizeChanged;
            DockCanTraffic.SizeChanged += OnDockedSizeChanged;
            DockCanTransmit.SizeChanged += OnDockedSizeChanged;
            DockCanTrace.SizeChanged += OnDockedSizeChanged;

            SetWindowStates();

            // The instance shown in DockCanTrace is the same one handed to the logger.
            _traceView = new CanTraceView();
            DockCanTrace.Content = _traceView;
            Factory.CanStudio.Logger.SetTraceView(_traceView);

            _trafficView = new CANSnifferView();
            DockCanTraffic.Content = _trafficView;
            Factory.CanStudio.SetCanTrafficView(_trafficView);
        }

        /// <summary>
        /// Saves a panel's docked size under its name plus "Size". The navigation panel stores its
        /// desired docked width; every other panel stores its desired height. The starting value of
        /// 200 is always overwritten by one of the two branches.
        /// </summary>
        private void OnDockedSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is ContentControl window)
            {
                double size = 200;
                if (window.Name == DockCanStudioNav.Name)
                {
                    size = DockingManager.GetDesiredWidthInDockedMode(window);
                }
                else
                {
                    size = DockingManager.GetDesiredHeightInDockedMode(window);
                }

                AppConfig.Write("Views", window.Name + "Size", size);
            }
        }

        /// <summary>
        /// Stores the new state as its enum name under the sender's name plus "State", the key
        /// SetWindowStates reads back.
        /// </summary>
        private void OnDockStateChanged(FrameworkElement sender, DockStateEventArgs e)       
        {
            AppConfig.Write("Views", sender.Name + "State", e.NewState.ToString());
        }

        /// <summary>
        /// Restores all five panels. Missing keys default to floating, with a 300 width for the
        /// navigation panel, a 400 height for the editor and a 200 height for traffic, transmit and
        /// trace.
        /// </summary>
        private void SetWindowStates()
        {
            DockingManager.SetState(DockCanStudioNav, (DockState)AppConfig.Read("Views", DockCanStudioNav.Name + "State", DockStates.Float));
            DockingManager.SetDesiredWidthInDockedMode(DockCanStudioNav, AppConfig.Read("Views", DockCanStudioNav.Name + "Size", 300));

            DockingManager.SetState(DockCanEditor, (DockState)AppConfig.Read("Views", DockCanEditor.Name + "State", DockStates.Float));
            DockingManager.SetDesiredHeightInDockedMode(DockCanEditor, AppConfig.Read("Views", DockCanEditor.Name + "Size", 400));

            DockingManager.SetState(DockCanTraffic, (DockState)AppConfig.Read("Views", DockCanTraffic.Name + "State", DockStates.Float));
            DockingManager.SetDesiredHeightInDockedMode(DockCanTraffic, AppConfig.Read("Views", DockCanTraffic.Name + "Size", 200));

            DockingManager.SetState(DockCanTransmit, (DockState)AppConfig.Read("Views", DockCanTransmit.Name + "State", DockStates.Float));
            DockingManager.SetDesiredHeightInDockedMode(DockCanTransmit, AppConfig.Read("Views", DockCanTransmit.Name + "Size", 200));

            DockingManager.SetState(DockCanTrace, (DockState)AppConfig.Read("Views", DockCanTrace.Name + "State", DockStates.Float));
            DockingManager.SetDesiredHeightInDockedMode(DockCanTrace, AppConfig.Read("Views", DockCanTrace.Name + "Size", 200));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
        }


    }

}
