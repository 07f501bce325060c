/*
 * Declares an empty bindable view model with only a parameterless constructor.
 */
namespace CyreZa.Core
{
    using Valvario.Common.MVVM;

    public class MecScriptDevViewModel : Valvario.Common.MVVM.BindableBase
    {
        public MecScriptDevViewModel()
        {
        }
    }
}
