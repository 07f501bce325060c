// Stands in for Microsoft.Xaml.Behaviors (TriggerAction, TargetedTriggerAction<T>): the action base
// TreeViewFilterTrigger derives from. Written from that caller; no XAML in the program attaches an
// action, so nothing here sets the target.
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// An action run when its trigger fires.
    /// </summary>
    public abstract class TriggerAction : DependencyObject
    {
        /// <summary>Runs the action.</summary>
        protected abstract void Invoke(object parameter);
    }

    /// <summary>
    /// An action that works on a target element of type T.
    /// </summary>
    public abstract class TargetedTriggerAction<T> : TriggerAction where T : class
    {
        /// <summary>The element the action works on; null until the action is attached to one.</summary>
        protected T? Target { get; }
    }
}
