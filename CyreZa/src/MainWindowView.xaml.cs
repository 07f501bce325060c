/*
 * Restores and saves the layout of two docked panels in the main window, the runtimes panel and
 * the log manager. Their widths and dock states are read from the "Views" section of AppConfig
 * when the window is built. They are written back whenever a panel is resized or changes dock
 * state.
 */
using System.Windows;
using System.Windows.Controls;
using Syncfusion.Windows.Tools.Controls;
using CyreZa.Core;

namespace CyreZa;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindowView
{
    
    public MainWindowView()
    {
        InitializeComponent();
        SetWindowStates();
        // Subscribed only after SetWindowStates, so applying the saved states does not immediately
        // write them back.
        dockManager.DockStateChanged += DockManager_DockStateChanged;
        
        
    }

    private void DockManager_DockStateChanged(FrameworkElement sender, DockStateEventArgs e)
    {
        // Panels are told apart by element name. A state change from any other panel is not saved.
        if (sender.Name == DockRuntines.Name)
        {
            AppConfig.Write("Views", "RuntimesState", e.NewState);
            return;
        }
        if (sender.Name == DockLogManager.Name)
        {
            AppConfig.Write("Views", "LogManagerState", e.NewState);
        }
    }

    private void DockRuntines_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var width = DockingManager.GetDesiredWidthInDockedMode(DockRuntines);
        AppConfig.Write("Views", "RuntimesWidth", width);
    }
    /// <summary>
    /// Despite its name, this handler measures and saves the width of DockLogManager under
    /// "LogManagerWidth".
    /// </summary>
    private void DockLogFiles_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var width = DockingManager.GetDesiredWidthInDockedMode(DockLogManager);
        AppConfig.Write("Views", "LogManagerWidth", width);
    }
    private void SetWindowStates()
    {
        // Without saved values, both panels start 260 wide, with runtimes docked and the log
        // manager auto-hidden.
        DockingManager.SetDesiredWidthInDockedMode(DockRuntines, AppConfig.Read("Views", "RuntimesWidth", 260));
        DockingManager.SetState(DockRuntines, AppConfig.Read("Views", "RuntimesState", DockState.Dock));
        DockingManager.SetDesiredWidthInDockedMode(DockLogManager, AppConfig.Read("Views", "LogManagerWidth", 260));
        DockingManager.SetState(DockLogManager, AppConfig.Read("Views", "LogManagerState", DockState.AutoHidden));
    }
}
