/*
 * Fixed node IDs. uPDM4 matches DeviceTypes.uPDM4 at 0x96, and its bootloader ID is one higher.
 */
namespace Valvario.Common;

public enum CanNodeIDs
{
    PraetorPTC = 0x81,
    uPDM4 = 0x96,
    uPDM4Bootloader = 0x97,
}
