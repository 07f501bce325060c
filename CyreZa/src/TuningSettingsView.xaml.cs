/*
 * Hosts the tuning variable list and keeps the width of its first grid column in AppConfig under
 * "Views"/"TuningSettingsContentWidth". The width is restored in the constructor and saved when
 * the splitter drag ends. While the view is loaded, it listens for focus-change requests from the
 * app controller. A request for the tuning settings view selects, scrolls to and focuses the
 * current variable. Any other request clears the selection in both the list and the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Valvario.Common;
using Valvario.Wpf;
using Syncfusion.Windows.Tools.Controls;
using CyreZa.Core;

namespace CyreZa
{
    public partial class TuningSettingsView
    {
        private TuningSettingsViewModel _viewModel;

        public TuningSettingsView()
        {
            InitializeComponent();

            SetWindowStates();

            // The handlers below use _viewModel without a null check, so DataContext must already
            // be a TuningSettingsViewModel after InitializeComponent.
            _viewModel = DataContext as TuningSettingsViewModel;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Set the size and position of elements in the layout.
        /// </summary>
        void SetWindowStates()
        {
            double width = AppConfig.Read("Views", "TuningSettingsContentWidth", 700);
            // A stored value of zero or less keeps the XAML width; any other value is clamped to
            // 50–5000, so 8000 becomes 5000.
            if (width > 0) 
            {
                grid.ColumnDefinitions[0].Width = new GridLength(width.LimitToRange(50, 5000));
            }
        }

        /// <summary>
        /// Event handler to focus on the variable list when it is the selected element.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="view"></param>
        void OnRequestChangeFocusedView(object sender, TuningViews view)
        {
            if (view == TuningViews.TuningSettings)
            {
                VariableList.SelectedIndex = _viewModel.SelectedIndex;
                VariableList.Focus();
                VariableList.ScrollIntoView(_viewModel.SelectedVariableRef);

                // The container is null when nothing is selected or when no container has been
                // generated for the selected item yet.
                ListBoxItem item = VariableList.ItemContainerGenerator.ContainerFromItem(VariableList.SelectedItem) as ListBoxItem;

                // If nothing is selected, select the first item.
                if (item == null && VariableList.Items.Count > 0)
                {
                    item = VariableList.ItemContainerGenerator.ContainerFromItem(VariableList.Items[0]) as ListBoxItem;
                }

                if (item != null)
                {
                    item.Focus();
                }
            }
            else
            {
                // Any other view clears both the view model's selected variable and the list
                // selection.
                _viewModel.SelectedVariableRef = null;
                VariableList.SelectedIndex = -1;
            }
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The handler is added on Loaded and removed on Unloaded, so it only runs while the
            // view is loaded.
            Factory.AppController.RequestChangeFocusedView += OnRequestChangeFocusedView;
            _viewModel.OnLoaded();
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Factory.AppController.RequestChangeFocusedView -= OnRequestChangeFocusedView;
            _viewModel.OnUnloaded();
        }

        private void GridSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {           
            if(grid.ColumnDefinitions.Count > 0)
            {
                var width = grid.ColumnDefinitions[0].Width.Value;
                // The width is clamped to the same 50–5000 range that is used when it is read
                // back.
                AppConfig.Write<double>("Views", "TuningSettingsContentWidth", width.LimitToRange(50, 5000));
            }
        }
    }

}
