namespace Valvario.CAN
{
    /// <summary>
    /// Position in the frame bit stream at which a bus error occurred; the values are not in frame
    /// order and have gaps.
    /// </summary>
    public enum CanErrorStreamPosition: int
    {
        /// <summary>
        /// Values are fixed codes, so reordering or renumbering members changes how reported errors
        /// are read.
        /// </summary>
        Id28toId21 = 2,             // Standard Format or Extended Format Identifier
        StartOfFrame = 3,           // Start of Frame
        BitSRTR = 4,                // Bit SRTR 
        BitIDE = 5,                 // Bit IDE
        Id20toId18 = 6,             // Extended Format Identifier (contd.)
        Id17toId13 = 7,             // Extended Format Identifier (contd.)
        CrcSequence = 8,            // Cyclic Redundancy Check Sequence
        ReservedBit0 = 9,           // Reserved Bit 0
        DataField = 10,             // Data Field
        DataLengthCode = 11,        // Data Length Code
        BitRTR = 12,                // Bit RTR       
        ReservedBit1 = 13,          // Reserved Bit 1 
        Id4toId00 = 14,             // Extended Format Identifier (contd.)
        Id12toId5 = 15,             // Standard Format or Extended Format Identifier  
        ActiveErrorFlag = 17,       // Active Error Flag
        Intermission = 18,          // Intermission
        TolerateDominantBits = 19,  // Tolerate Dominant Bits
        ErrorDelimiter = 23,        // Error Delimiter
        CrcDelimiter = 24,          // CRC Delimiter
        AcknowledgeSlot = 25,       // Acknowledge Slot
        EndOfFrame = 26,            // End of Frame
        AcknowledgeLimiter = 27,    // Acknowledge Limiter 
        OverloadFlag = 28,          // Overload Flag       
    } 
}
