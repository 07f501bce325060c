using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Syncfusion.UI.Xaml.TreeView;
using Syncfusion.UI.Xaml.TreeView.Engine;
using Syncfusion.Windows.Tools.Controls;
using CyreZa.Core;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for TuningTreeView.xaml
    /// </summary>
    public partial class TuningTreeView : UserControl
    {
        private TuningTreeViewModel _viewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="TuningTreeView"/>.
        /// </summary>
        public TuningTreeView()
        {
            InitializeComponent();
            // Taken from the DataContext that Prism's AutoWireViewModel set during
            // InitializeComponent.
            _viewModel = DataContext as TuningTreeViewModel;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            Factory.AppController.RequestChangeFocusedView += OnRequestChangeFocusedView;

            // Modified keydown behavior to allow the enter key to expand or collapse tree item.
            TreeViewNav.KeyDown += OnTreeViewNavKeyDown;
        }

        /// <summary>
        /// Override keydown behavior to allow for the enter key to expand or collapse tree views (without reloading the datacontents).
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTreeViewNavKeyDown(object sender, KeyEventArgs e)
        {
            // Enter Behavior - expand / collapse tree items.
            if (e.Key == Key.Enter)
            {
                // Enter toggles only Root nodes; on any other node, or with nothing selected, it
                // moves focus to the actions view.
                if (_viewModel.SelectedNode?.ItemType == Valvario.Common.NavItemTypes.Folder)
                {
                    _viewModel.SelectedNode.IsExpanded = !_viewModel.SelectedNode.IsExpanded;
                }
                else
                {
                    Factory.AppController.RequestFocus(TuningViews.TuningSettings);
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// The tree's selected item is read-only, so the selection is pushed to the view model here;
        /// a selection cleared to null (when the tree is rebuilt) is not pushed.
        /// </summary>
        private void TreeViewNav_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is ITuningNavigationItem node)
            {
                _viewModel.SelectedNode = node;
            }
        }

        void OnTreeCollapseAllRequested(object sender, EventArgs e)
        {
            TreeViewNav.CollapseAll();
        }

        void OnTreeExpandAllRequested(object sender, EventArgs e)
        {
            TreeViewNav.ExpandAll();
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Events are hooked here and released nowhere; repeated Loaded events add duplicate
            // handlers, so expand or collapse then runs more than once.
            if (_viewModel != null) 
            {
                _viewModel.TreeExpandAllRequested += OnTreeExpandAllRequested;
                _viewModel.TreeCollapseAllRequested += OnTreeCollapseAllRequested;

                _viewModel.OnLoaded();
            }

            TreeViewNav.Focus();

            // Default - Select the first item in the tree.
            if (_viewModel.SelectedNode == null)
            {
                _viewModel.SelectFirstNode();
            }
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _viewModel.OnUnloaded();
        }

        /// <summary>
        /// Event handler to focus on the tree view when tree is the selected element.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnRequestChangeFocusedView(object sender, TuningViews e)
        {
            if (e == TuningViews.NavTree)
            {
                // Focus is taken first so the selection made below is visible as the keyboard
                // position.
                TreeViewNav.Focus();

                // Default - Select the first item in the tree.
                if (_viewModel.SelectedNode == null)
                {
                    _viewModel.SelectFirstNode();
                }
            }
        }
    }
}
