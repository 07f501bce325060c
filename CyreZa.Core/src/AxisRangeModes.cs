namespace CyreZa.Core
{
    /// <summary>
    /// Axis range modes
    /// </summary>
    public enum AxisRangeModes
    {
        /// <summary>
        /// Automatically resize plot to fit data
        /// </summary>
        Auto,

        /// <summary>
        /// Resize plot to custom min/max
        /// </summary>
        Custom
    }
}
