// Stands in for Syncfusion.SfInput.WPF (Syncfusion.Windows.Controls.Input): the code imports the
// namespace without using a member of it.
namespace Syncfusion.Windows.Controls.Input
{
    /// <summary>Keeps the namespace the callers import; it holds no member they use.</summary>
    internal static class NamespaceHolder
    {
    }
}
