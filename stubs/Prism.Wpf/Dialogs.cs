// Stands in for Prism.Wpf (Prism.Services.Dialogs): the dialog service and its parameters and results,
// written from the callers.
using System.Windows;
using System.Windows.Data;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Services.Dialogs
{
    /// <summary>The button a dialog was closed with.</summary>
    public enum ButtonResult
    {
        /// <summary>No button.</summary>
        None = 0,

        /// <summary>OK.</summary>
        OK = 1,

        /// <summary>Cancel.</summary>
        Cancel = 2,
    }

    /// <summary>Parameters handed to or back from a dialog.</summary>
    public interface IDialogParameters
    {
        /// <summary>The value under the key as T, or default(T).</summary>
        T GetValue<T>(string key);
    }

    /// <summary>Parameters handed to or back from a dialog.</summary>
    public class DialogParameters : ParametersBase, IDialogParameters
    {
    }

    /// <summary>What a dialog hands back when it closes.</summary>
    public interface IDialogResult
    {
        /// <summary>The button the dialog was closed with.</summary>
        ButtonResult Result { get; }

        /// <summary>Values the dialog hands back.</summary>
        IDialogParameters Parameters { get; }
    }

    /// <summary>What a dialog hands back when it closes.</summary>
    public class DialogResult : IDialogResult
    {
        /// <summary>Creates a result with the button and the values handed back.</summary>
        public DialogResult(ButtonResult result = ButtonResult.None, IDialogParameters? parameters = null)
        {
            Result = result;
            Parameters = parameters ?? new DialogParameters();
        }

        /// <inheritdoc/>
        public ButtonResult Result { get; }

        /// <inheritdoc/>
        public IDialogParameters Parameters { get; }
    }

    /// <summary>The view model of a dialog shown by the dialog service.</summary>
    public interface IDialogAware
    {
        /// <summary>The dialog window's title.</summary>
        string Title { get; }

        /// <summary>Raised by the view model to close the dialog with a result.</summary>
        event Action<IDialogResult> RequestClose;

        /// <summary>Tells whether the dialog may close now.</summary>
        bool CanCloseDialog();

        /// <summary>Called after the dialog has closed.</summary>
        void OnDialogClosed();

        /// <summary>Called with the parameters before the dialog is shown.</summary>
        void OnDialogOpened(IDialogParameters parameters);
    }

    /// <summary>Shows the dialogs registered with RegisterDialog.</summary>
    public interface IDialogService
    {
        /// <summary>Shows the dialog registered under name modally and hands its result to callback when it closes.</summary>
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }

    /// <summary>Shows a registered dialog view in a window with its IDialogAware view model as DataContext.</summary>
    public class DialogService : IDialogService
    {
        private readonly IContainerExtension _container;

        /// <summary>Creates the service over the application's container.</summary>
        public DialogService(IContainerExtension container)
        {
            _container = container;
        }

        /// <inheritdoc/>
        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            if (!_container.IsRegistered(typeof(object), name))
            {
                throw new InvalidOperationException($"No dialog is registered as '{name}'.");
            }
            var view = (FrameworkElement)_container.Resolve(typeof(object), name);
            ViewModelLocator.AutowireViewModel(view);
            if (view.DataContext is not IDialogAware viewModel)
            {
                throw new InvalidOperationException($"The view model of dialog '{name}' does not implement IDialogAware.");
            }

            IDialogResult? result = null;
            var window = new Window
            {
                Content = view,
                DataContext = viewModel,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            window.SetBinding(Window.TitleProperty, new Binding(nameof(IDialogAware.Title)));
            var owner = Application.Current?.MainWindow;
            if (owner != null && owner != window && owner.IsLoaded)
            {
                window.Owner = owner;
            }

            void OnRequestClose(IDialogResult r)
            {
                result = r;
                window.Close();
            }
            viewModel.RequestClose += OnRequestClose;
            window.Closing += (_, e) => e.Cancel = !viewModel.CanCloseDialog();
            window.Closed += (_, _) =>
            {
                viewModel.RequestClose -= OnRequestClose;
                viewModel.OnDialogClosed();
                window.Content = null;
                callback?.Invoke(result ?? new DialogResult());
            };

            viewModel.OnDialogOpened(parameters);
            window.ShowDialog();
        }
    }
}
