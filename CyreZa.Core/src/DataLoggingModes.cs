namespace CyreZa.Core
{
    /// <summary>
    /// Data recording types
    /// </summary>
    public enum DataLoggingModes
    {
        /// <summary>
        /// Log on New Data
        /// </summary>
        LogOnNewData,

        /// <summary>
        /// Log on set schedule
        /// </summary>
        LogOnFixedInterval
    }
}
