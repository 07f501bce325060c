/*
 * Contract with two members: one signals the view was attached, the other asks it to close.
 */
namespace Valvario.Common.MVVM;

public interface IView
{
    void OnAttached();

    void RequestClose();
}
