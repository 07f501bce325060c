/*
 * Window code-behind that creates its own DtcViewModel as the DataContext. It forwards load and
 * unload to that view model and closes on the OK button or the Escape key.
 */
using System.Windows;
using System.Windows.Input;
using CyreZa.Core;
using Syncfusion.Windows.Controls.Grid.Converter;
using Syncfusion.Windows.Shared;

namespace CyreZa;

/// <summary>
/// Interaction logic for DtcView.xaml
/// </summary>
public partial class DtcView
{
    private DtcViewModel _viewModel = null!;
    public DtcView()
    {
        InitializeComponent();
        _viewModel = new DtcViewModel();
        DataContext = _viewModel;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// Reads the DataContext again, so a view model assigned after construction replaces the one
    /// the constructor created before OnLoaded is called.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if(DataContext is DtcViewModel vm)
        {
            _viewModel = vm;
            _viewModel.OnLoaded();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _viewModel?.OnUnloaded();
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marking Escape as handled stops it reaching child controls after the window has been
        // asked to close.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }
}
