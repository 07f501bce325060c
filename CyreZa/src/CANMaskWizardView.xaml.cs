using System.Windows;
using CyreZa.Core;
using Syncfusion.Windows.Shared;
using Valvario.CAN;

namespace CyreZa
{
    /// <summary>
    /// CAN mask wizard over CANMaskWizardViewModel; the mask changes only when OK applies it.
    /// </summary>
    public partial class CANMaskWizardView : ChromelessWindow
    {
        private readonly CANMaskWizardViewModel _viewModel;

        public CANMaskWizardView(CANMask mask)
        {
            InitializeComponent();
            _viewModel = new CANMaskWizardViewModel(mask);
            DataContext = _viewModel;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // An invalid input leaves the dialog open.
            if (_viewModel.Apply())
            {
                DialogResult = true;
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
