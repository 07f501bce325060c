namespace CyreZa.Core
{
    /// <summary>
    /// Gauge types
    /// </summary>
    public enum GaugeTypes
    {
        /// <summary>
        /// No gauge set
        /// </summary>
        None,

        /// <summary>
        /// List gauge
        /// </summary>
        List,

        /// <summary>
        /// Target gauge
        /// </summary>
        Target,

        /// <summary>
        /// Dial gauge
        /// </summary>
        Dial,

        /// <summary>
        /// Numeric gauge
        /// </summary>
        Numeric,

        /// <summary>
        /// Bar gauge
        /// </summary>
        Bar,

        /// <summary>
        /// Strip gauge
        /// </summary>
        Strip
    }
}
