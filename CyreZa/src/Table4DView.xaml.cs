using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Valvario.Common;
using Valvario.Wpf;
using Syncfusion.Windows.Controls.Grid;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Controls.Tree;
using CyreZa.Core;
using SciChart.Charting3D;
using SciChart.Charting3D.Model;
using SciChart.Data.Model;
using SciChart.Drawing.Common;

namespace CyreZa
{
    public partial class Table4DView : RealtimeUserControl
    {
        /// <summary>
        /// Created once per view and kept as the DataContext; the view model holds the table grid,
        /// axis grid and 3D surface, so it must be built after InitializeComponent.
        /// </summary>
        Table4DViewModel _vm;

        public Table4DView()
        {
            InitializeComponent();

            // Create VM, passing UI controls
            _vm = new Table4DViewModel(tGrid, tGridZ, SurfaceMesh3D);

            DataContext = _vm;

            // Subscribed only while the view is loaded, so the static controller does not keep
            // closed views alive.
            Loaded += (s, e) =>
            {
                Factory.AppController.RequestChangeFocusedView -= OnRequestChangeFocusedView;
                Factory.AppController.RequestChangeFocusedView += OnRequestChangeFocusedView;
            };
            Unloaded += (s, e) => Factory.AppController.RequestChangeFocusedView -= OnRequestChangeFocusedView;
        }

        /// <summary>
        /// Restore the width of the surface panel and the height of the help panel from the saved config.
        /// </summary>
        void SetWindowStates()
        {

            // The saved width is applied only while the right panel is shown; a stored 0 or
            // negative value keeps the XAML width of 600.
            if (_vm.ShowRightPanel)
            {
                double width = AppConfig.Read("Views", "TuningTableSurfaceWidth", 600);
                if (width > 0)
                {
                    // Clamped to 50..5000 so a corrupt config value cannot collapse or blow up the
                    // column; for example 20 becomes 50 and 9000 becomes 5000.
                    surfaceColumn.Width = new GridLength(width.LimitToRange(50, 5000));
                }
            }

            if (_vm.ShowHelp)
            {
                double height = AppConfig.Read("Views", "TuningTableHelpHeight", 400);
                if (height > 0)
                {
                    // Same 50..5000 clamp as the surface width, so a saved 10 is restored as 50.
                    helpRow.Height = new GridLength(height.LimitToRange(50, 5000));
                }
            }
        }

        protected override void OnRendering(object sender, EventArgs e)
        {
           // Runs on every render frame, so the live cursors and value labels follow the incoming
           // data without a separate timer.
           _vm.UpdateLiveCursorsAndValues(liveValueCursor, zAxisliveValueCursor,
                xValLabel, yValLabel, zValLabel, outValLabel);

            _vm.UpdateLoggedCursors(loggedValueCursor, zAxisLoggedValueCursor);
        }

        /// <summary>
        /// Called when both the list view and surface view are present.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void SurfaceSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Both column widths are handed to the view model because the splitter resizes the
            // previous and next columns together.
            _vm.SurfaceWidth = surfaceColumn.Width.Value;
            _vm.TableWidth = tableColumn.Width.Value;
        }

        /// <summary>
        /// Called when both the Help view and surface view are present.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void HelpSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            _vm.HelpHeight = helpRow.Height.Value;
        }

        /// <summary>
        /// Adjust the grid's width to match with the width of the top axis label.
        /// This must be done because the table must be fixed width, but it can't read it's own width if the width is fixed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void TableOutputLabel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The label width is passed on so the view model can size the fixed-width table
            // against it.
            _vm.OutputLabelWidth = TableOutputLabel.ActualWidth;
        }

        private void AxisLabelY_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary> 
        /// Adjust the grid's width to match with the width of the top axis label.
        /// This must be done because the table must be fixed width, but it can't read it's own width if the width is fixed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AxisLabelX_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _vm.AxisLabelXWidth = AxisLabelX.ActualWidth;
        }


        /// <summary>
        /// Event handler to focus on the table when the table is the selected element.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="view"></param>
        void OnRequestChangeFocusedView(object sender, TuningViews view)
        {
            if (view == TuningViews.TuningSettings)
            {
                // Moving focus into the table resets the selection to the first cell before the
                // grid takes keyboard focus.
                _vm.SetSelection(0, 0, 0, 0);
                tGrid.Focus();
            }
        }
    }
}
