namespace CyreZa.Core
{
    /// <summary>
    /// Enum type to describe the type of file being operated on or with
    /// </summary>
    public enum FileClasses
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown,

        /// <summary>
        /// Valvario Calibration File
        /// </summary>
        CalFile,

        /// <summary>
        /// Valvario Log File
        /// </summary>
        LogFile,

        /// <summary>
        /// Valvario Calibration Table
        /// </summary>
        TableFile,

        /// <summary>
        /// Valvario Calibration Module
        /// </summary>
        CalModule,

        /// <summary>
        /// Valvario Log Layout File
        /// </summary>
        LogLayoutFile,

        /// <summary>
        /// Valvario Gauge Layout File
        /// </summary>
        GaugeLayoutFile,

        /// <summary>
        /// User Device Tables
        /// </summary>
        UserDevices,

        /// <summary>
        /// Valvario User Script (.mecscript)
        /// </summary>
        MecScript,

        /// <summary>
        /// CAN JSON Template (.mecjson)
        /// </summary>
        CanNetwork,

        /// <summary>
        /// Valvario CAN Log format (.canlog32 or .canlog64)
        /// </summary>
        CanLogValvario,

        /// <summary>
        /// PEAK CAN FD Trace format (.trc)
        /// </summary>
        CanLogPeak,

        /// <summary>
        /// Kvaser CAN Log format (.csv)
        /// </summary>
        CanLogKvaser,

        /// <summary>
        /// Microchip CAN Log format (.txt)
        /// </summary>
        CanLogMicrochip,

        /// <summary>
        /// Vector CAN Log format (.asc)
        /// </summary>
        CanLogVector,

        /// <summary>
        /// Generic CSV CAN Log format
        /// </summary>
        CanLogGeneric,

        /// <summary>
        /// CAN Stream file (raw CAN Id/Data sets) for future implementation
        /// </summary>
        CanStreamFile,
    }
}
