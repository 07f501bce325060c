// Stands in for Syncfusion.Shared.WPF (Syncfusion.Windows.Shared, Syncfusion.Shared,
// Syncfusion.SfSkinManager): the window the dialogs derive from, and namespaces the code imports
// without using a member of. Written from the callers (AboutView, OptionsView.xaml, ...), which use
// only Window members.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Shared")]

namespace Syncfusion.Windows.Shared
{
    /// <summary>
    /// A window whose frame the library draws itself; here a plain window.
    /// </summary>
    public class ChromelessWindow : Window
    {
    }
}

namespace Syncfusion.Shared
{
    /// <summary>Keeps the namespace the callers import; it holds no member they use.</summary>
    internal static class NamespaceHolder
    {
    }
}

namespace Syncfusion.SfSkinManager
{
    /// <summary>Keeps the namespace the callers import; it holds no member they use.</summary>
    internal static class NamespaceHolder
    {
    }
}
