/*
 * Splash screen that loads its image from the application's resources and shows the executing
 * assembly's version.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace CyreZa;

/// <summary>
/// Interaction logic for SplashView.xaml
/// </summary>
public partial class SplashView
{
    private bool beta;
    private bool alpha;
    public SplashView()
    {
        InitializeComponent();
        SplashImage.Source = new BitmapImage(new System.Uri("pack://application:,,,/images/CyreZa_Splash.png"));

        var name = Assembly.GetExecutingAssembly().GetName();
        var version = name.Version!;
        tbVersion.Text = $"Version: {version.Major}.{version.Minor}.{version.Build}";
        if (alpha)
        {
            tbVersion.Text += " (Alpha)";
        }
        else if (beta)
        {
            tbVersion.Text += " (Beta)";
        }
    }
}
