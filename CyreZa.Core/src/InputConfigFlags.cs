/*
 * Bit flags for an input's configuration in a 16-bit value; most are single bits, but the
 * ratiometric mode takes a three-bit field under mask 0x0700 and the top four bits are reserved.
 */
namespace CyreZa.Core;

public enum InputConfigFlags : ushort
{
    icfgClampLowEnable       = 0x0001,
    icfgClampHighEnable      = 0x0002,
    icfgErrorLowEnable       = 0x0004,
    icfgErrorHighEnable      = 0x0008,
    icfgDtcLowEnable         = 0x0010,
    icfgDtcHighEnable        = 0x0020,
    icfgDtcAutoClear         = 0x0040,
    icfgUseErrorValueWhenOff = 0x0080,
    icfgRatiometricModeMask  = 0x0700,
    icfgPullupEn             = 0x0800,
    icfgReserved1            = 0xF000
}
