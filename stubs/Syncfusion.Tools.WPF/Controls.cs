// Stands in for Syncfusion.Tools.WPF (Syncfusion.Windows.Tools.Controls, Syncfusion.Windows.Controls.Tools,
// .Tree, .RangeBar, Syncfusion.UI.Xaml.NavigationDrawer): the label text block, the event argument
// types LoggingMainView's handlers take, and namespaces the code imports without using a member of.
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.Windows.Tools.Controls
{
    /// <summary>
    /// A text block used as a label.
    /// </summary>
    public class LabelTextBlock : TextBlock
    {
    }

    /// <summary>
    /// Arguments of an event that can be cancelled, such as a tab closing.
    /// </summary>
    public class CancelingRoutedEventArgs : RoutedEventArgs
    {
    }

    /// <summary>
    /// Arguments of a change of the selected item.
    /// </summary>
    public class SelectedItemChangedEventArgs : EventArgs
    {
    }
}

namespace Syncfusion.Windows.Controls.Tools
{
    /// <summary>Keeps the namespace the callers import; it holds no member they use.</summary>
    internal static class NamespaceHolder
    {
    }
}

namespace Syncfusion.Windows.Controls.Tree
{
    /// <summary>Keeps the namespace the callers import; it holds no member they use.</summary>
    internal static class NamespaceHolder
    {
    }
}

namespace Syncfusion.Windows.Controls.RangeBar
{
    /// <summary>Keeps the namespace the callers import; it holds no member they use.</summary>
    internal static class NamespaceHolder
    {
    }
}

namespace Syncfusion.UI.Xaml.NavigationDrawer
{
    /// <summary>Keeps the namespace the callers import; it holds no member they use.</summary>
    internal static class NamespaceHolder
    {
    }
}
