/*
 * Progress dialog view model that adds nothing to its base dialog.
 */
namespace CyreZa.Core;

public class ProgressViewModel : BaseDialogViewModel
{
    public ProgressViewModel()
    {
        
    }
}
