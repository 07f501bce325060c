/*
 * Hooks for an object pool, one for handing an object out and one for taking it back.
 */
namespace Valvario.Common;

public interface IPoolObject
{
    void OnRented();
    void OnReturned();
}
