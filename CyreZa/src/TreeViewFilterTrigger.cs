namespace CyreZa;

using Microsoft.Xaml.Behaviors;
using Syncfusion.UI.Xaml.TreeView;

/// <summary>
/// Triggers the command whenever filter changed in the tree view.
/// </summary>
public class TreeViewFilterTrigger : TargetedTriggerAction<SfTreeView>
{
  /// <inheritdoc/>
  protected override void Invoke (object parameter)
  {
    if (Target == null)
    {
      return;
    }

    // Acts only when the tree's DataContext is a TuningTreeViewModel; any other context is
    // ignored.
    if (Target.DataContext is not TuningTreeViewModel viewModel)
    {
      return;
    }

    OnFilterChanged ();
  }

  private void OnFilterChanged ()
  {
  }
}
