/*
 * Shows a waiting dialog whose behaviour lives in a WaitingViewModel. The constructor builds and
 * binds the view model and listens for CloseRequested, which closes the window through
 * Factory.RunDispatcherAction. On close, the handler is detached and the view model's OnClosed
 * runs.
 */
using CyreZa.Core;
using System;
using System.Windows;
using Valvario.Common;

namespace CyreZa
{
    public partial class WaitingView
    {
        private readonly WaitingViewModel _viewModel;

        public WaitingView(string message, string key, string cancelText = "Cancel", Action? cancelCallback = null, WaitingAnimations animation = WaitingAnimations.Default, int timeout = 0)
        {
            InitializeComponent();

            _viewModel = new WaitingViewModel(message, key, cancelText, cancelCallback, animation, timeout);
            DataContext = _viewModel;
            _viewModel.CloseRequested += OnCloseRequested;
        }

        private void OnCloseRequested(object? sender, WaitingDialogEventArgs e)
        {
            Factory.RunDispatcherAction(() =>
            {
                Close();
            });
        }

        private void WaitingView_OnClosed(object? sender, EventArgs e)
        {
            // Detaching first means a later CloseRequested cannot call Close on a window that has
            // already closed.
            _viewModel.CloseRequested -= OnCloseRequested;
            _viewModel?.OnClosed();
        }
    }
}
