/*
 * Shows a notification window whose content comes entirely from a NotificationViewModel: the
 * constructor copies its arguments onto the view model, binds it as DataContext and gives it a
 * reference back to this window.
 */
using CyreZa.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Valvario.Common.MVVM;

namespace CyreZa
{
    public partial class NotificationView : Window, IView
    {
        private readonly NotificationViewModel _viewModel = new NotificationViewModel();

        public NotificationView(string title, string message, string icon = "", string colour = "#FF000000", string okText = "OK", int timeout = 0)
        {
            this.InitializeComponent();

            _viewModel.DialogBackground = colour;
            _viewModel.Title = title;
            _viewModel.Message = message;
            _viewModel.ButtonText = okText;
            _viewModel.Icon = icon;
            _viewModel.Timeout = timeout;

            DataContext = _viewModel;
            // The back-reference gives the view model a way to reach RequestClose, which just
            // closes the window.
            _viewModel.View = this;
        }


        public void OnAttached()
        {
        }

        public void RequestClose()
        {
            this.Close();
        }
    }
}
