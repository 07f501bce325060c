/*
 * Chooses the animation shown while waiting: the default one or gears.
 */
namespace CyreZa.Core;

public enum WaitingAnimations
{
    Default = 0,
    Gears = 1
}
