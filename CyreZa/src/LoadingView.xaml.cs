using System.Windows.Controls;

namespace CyreZa;

/// <summary>
/// Interaction logic for LoadingView.xaml
/// </summary>
public partial class LoadingView : UserControl
{
    /// <summary>
    /// Holds only the layout from XAML.
    /// </summary>
    public LoadingView()
    {
        InitializeComponent();
    }
}
