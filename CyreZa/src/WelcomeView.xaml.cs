/*
 * View that runs the startup arguments once it has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using CyreZa.Core;

namespace CyreZa;

/// <summary>
/// Interaction logic for WelcomeView.xaml
/// </summary>
public partial class WelcomeView
{
    public WelcomeView()
    {
        InitializeComponent();
    }

    private void WelcomeView_OnLoaded(object sender, RoutedEventArgs e)
    {
        // ApplicationIdle priority delays RunStartupArgs until the dispatcher has finished its
        // pending higher-priority work.
        Dispatcher.BeginInvoke(() =>
        {
            Factory.Files.RunStartupArgs();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

    }
}
