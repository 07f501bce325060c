namespace CyreZa.Core
{
    /// <summary>
    /// CAN logging file formats
    /// </summary>
    public enum CanLogFileTypes
    {
        /// <summary>
        /// Valvario CAN log
        /// </summary>
        CanLogValvario = 0,

        /// <summary>
        /// PEAK CAN Log
        /// </summary>
        CanLogPeak = 1,

        /// <summary>
        /// Kvaser CAN Log
        /// </summary>
        CanLogKvaser = 2,

        /// <summary>
        /// Microchip CAN Log
        /// </summary>
        CanLogMicrochip = 3,

        /// <summary>
        /// Vector CAN Log
        /// </summary>
        CanLogVector = 4,

        /// <summary>
        /// Generic CSV format
        /// </summary>
        CanLogGeneric = 5
    }
}
