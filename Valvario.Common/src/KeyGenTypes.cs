/*
 * Key generator kinds. The two real types are offsets 1 and 2 from a shared base number, and None
 * is zero.
 */
namespace Valvario.Common;

public enum KeyGenTypes : uint
{
    None = 0x0000_0000,
    MecScript = 0x0ACE_BABD + 1,
    VehicleIntegration = 0x0ACE_BABD + 2
}
