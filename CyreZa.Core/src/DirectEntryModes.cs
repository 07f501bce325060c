namespace CyreZa.Core
{
    /// <summary>
    /// Direct entry modes
    /// </summary>
    public enum DirectEntryModes
    {
        /// <summary>
        /// Enter numeric values
        /// </summary>
        Numeric,

        /// <summary>
        /// Enter text values
        /// </summary>
        Text,

        /// <summary>
        /// Enter both numeric and text
        /// </summary>
        Both
    }
}
