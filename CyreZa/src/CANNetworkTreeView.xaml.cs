/*
 * User control for the CAN network tree. It creates its own CanNetworkTreeViewModel as DataContext
 * and, once loaded, subscribes to the view model's expand-all and collapse-all requests.
 */
using CyreZa.Core;
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace CyreZa
{
    public partial class CANNetworkTreeView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Created once in the constructor and never replaced, so the null check in
        /// TuningTreeView_Loaded always passes.
        /// </summary>
        private readonly CanNetworkTreeViewModel _vm;

        public CANNetworkTreeView()
        {
            InitializeComponent();
            _vm = new CanNetworkTreeViewModel();
            DataContext = _vm;
        }

        private void OnTreeCollapseAllRequested(object sender, EventArgs e)
        {
        }

        private void OnTreeExpandAllRequested(object sender, EventArgs e)
        {
        }

        private void TuningTreeView_Loaded(object sender, RoutedEventArgs e)
        {
            if (_vm != null)
            {
                _vm.TreeExpandAllRequested += OnTreeExpandAllRequested;
                _vm.TreeCollapseAllRequested += OnTreeCollapseAllRequested;
            }
        }

    }
}
