/*
 * Forwards the control's Loaded and Unloaded events to the LoggingManagerViewModel in its
 * DataContext. When the DataContext is null or of another type, both events do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using CyreZa.Core;
using Syncfusion.Windows.Tools.Controls;
using Valvario.Common;

namespace CyreZa
{
    public partial class LoggingManagerView : UserControl
    {
        #region Constructor

        public LoggingManagerView()
        {
            InitializeComponent();
        }
        #endregion
        #region Event Handlers

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoggingManagerViewModel vm)
            {
                vm.OnLoaded();
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoggingManagerViewModel vm)
            {
                vm.OnUnloaded();
            }
        }
        #endregion
    }
}
