/*
 * Code-behind for the application's shell window. It restores and saves the event log panel's
 * height and dock state in AppConfig, and closes any open splash window once the shell has loaded.
 * Closing is routed through the application controller instead of letting the window close on its
 * own. Escape is mapped to focusing the tuning help view.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CyreZa.Core;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;

namespace CyreZa;

/// <summary>
/// Interaction logic for Shell.xaml
/// </summary>
public partial class ShellView
{
    private readonly IDialogs _dialogs;

    public ShellView(IDialogs dialogs)
    {
        _dialogs = dialogs;
        InitializeComponent();
        Icon = new BitmapImage(new System.Uri("pack://application:,,,/cyreza.ico"));

        // Next restore the window states so we can catch saved
        // user preferances
        SetWindowStates();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void DockEventLog_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var height = DockingManager.GetDesiredHeightInDockedMode(DockEventLog);
        AppConfig.Write("Views", "EventLogHeight", height);
    }

    private void DockingManager_DockStateChanged(FrameworkElement sender, DockStateEventArgs e)
    {
        if (sender.Name != DockEventLog.Name) return;
        AppConfig.Write("Views", "EventLogState", e.NewState);
    }

    private void SetWindowStates()
    {
        // Defaults are a height of 160 and an auto-hidden state when nothing has been saved yet.
        DockingManager.SetDesiredHeightInDockedMode(DockEventLog, AppConfig.Read("Views", "EventLogHeight", 160));
        DockingManager.SetState(DockEventLog, AppConfig.Read("Views", "EventLogState", DockState.AutoHidden));

    }

    /// <summary>
    /// Every open SplashView is closed before the view model's OnLoaded runs. When the DataContext
    /// is not a ShellViewModel, only the splash windows are closed.
    /// </summary>
    private void ShellView_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded complete, so close the splash window
        foreach (var window in Application.Current.Windows)
        {
            if (window is not SplashView splash) continue;
            splash.Close();
        }

        if (DataContext is not ShellViewModel vm) return;
        vm.OnLoaded();
    }

    private void Wdw_ShellView_Closing(object sender, CancelEventArgs e)
    {
        // The window's own close is always cancelled. Whether and how the application shuts down
        // is left to AppController.CloseApplication.
        e.Cancel = true;
        Factory.AppController.CloseApplication();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Factory.AppController.RequestFocus(TuningViews.TuningHelp);
                e.Handled = true;
                break;
        }
    }
}
