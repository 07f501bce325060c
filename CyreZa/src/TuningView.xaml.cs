/*
 * Lays out a docked tuning navigation panel (DockTuning) and a gauges panel (DockGauges) under a
 * DockingManager. In the constructor it restores their sizes and the navigation panel's dock state
 * from AppConfig under "Views". Whenever these values change, it writes them back. While the view
 * is loaded, it listens to the app controller's preview focus-change request, so asking for the
 * nav tree re-docks an auto-hidden navigation panel.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Syncfusion.UI.Xaml.NavigationDrawer;
using Valvario.CAN;
using Valvario.Common;
using Microsoft.Win32;
using Syncfusion.UI.Xaml.TreeView;
using Syncfusion.Windows.Tools.Controls;
using CyreZa.Core;
using Button = System.Windows.Controls.Button;

namespace CyreZa
{
    public partial class TuningView
    {
        private TuningViewModel _viewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="TuningView" /> class.
        /// </summary>
        public TuningView()
        {
            InitializeComponent();

            _viewModel = DataContext as TuningViewModel;

            // Runs in the constructor, before Loaded, so the saved sizes and dock state are set
            // before the panels are first shown.
            SetWindowStates();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        #region Event Handlers

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Factory.AppController.PreviewRequestChangeFocusedView += OnPreviewRequestChangeFocusedView;
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Factory.AppController.PreviewRequestChangeFocusedView -= OnPreviewRequestChangeFocusedView;
        }

        private void OnPreviewRequestChangeFocusedView(object? sender, TuningViews view)
        {
            if(view == TuningViews.NavTree)
            {
                // Only AutoHidden is changed to Dock; every other state is left as it is.
                if (DockingManager.GetState(DockTuning) == DockState.AutoHidden)
                {
                    DockingManager.SetState(DockTuning, DockState.Dock);
                }
            }
        }

        void DockTuning_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The desired docked width is saved, not the actual size, because that is the value
            // SetWindowStates passes back to SetDesiredWidthInDockedMode.
            var width = DockingManager.GetDesiredWidthInDockedMode(DockTuning);
            AppConfig.Write("Views", "TuningNavWidth", width);
        }

        void DockGauges_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var height = DockingManager.GetDesiredHeightInDockedMode(DockGauges);
            AppConfig.Write("Views", "GaugesPanelHeight", height);
        }

        private void DockingManager_DockStateChanged(FrameworkElement? sender, DockStateEventArgs e)
        {
            // Only the navigation panel's state is persisted, and it is matched by element Name.
            if (sender.Name == DockTuning.Name) 
            {
                AppConfig.Write("Views", "TuningNavState", e.NewState.ToString());
            }
        }


        #endregion


        // Set the window's parameters from the saved config.
        private void SetWindowStates()
        {            
            DockingManager.SetDesiredWidthInDockedMode(DockTuning, AppConfig.Read("Views", "TuningNavWidth", 300));            
            // The state is stored as the enum name written by DockingManager_DockStateChanged, and
            // it defaults to Dock when nothing is saved.
            DockingManager.SetState(DockTuning, AppConfig.Read("Views", "TuningNavState", DockState.Dock));

            DockingManager.SetDesiredHeightInDockedMode(DockGauges, AppConfig.Read("Views", "GaugesPanelHeight", 400));
        }
    }
}
