using Valvario.Common;

namespace Valvario.CAN
{
    /// <summary>
    /// Identifier limits and the format bit shared by the CAN code.
    /// </summary>
    public static class CANDefs
    {
        public const int CAN_MAX_11BITS = 0x7FF;        // 11-bit CAN max = 0x7FF (2047)
        public const int CAN_MAX_29BITS = 0x1FFFFFFF;   // 29-bit CAN max = 0x1FFFFFFF (536 870 911)
        /// <summary>
        /// Zero-based index 31 is the top bit of a 32-bit value.
        /// </summary>
        public const int CAN_FMT_BIT = 31;  // Bit 32 for FD type
    }
}
