/*
 * Numbers the tabs of the options view, from General at 0 to Language at 4.
 */
namespace CyreZa.Core;

public enum OptionsTabs
{
    General = 0,
    Paths = 1,
    Units = 2,
    Comms = 3,
    Language = 4,
}
