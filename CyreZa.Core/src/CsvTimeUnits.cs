using System.ComponentModel;

namespace CyreZa.Core
{
    /// <summary>
    /// CSV time unit options
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverterLocalised))]
    public enum CsvTimeUnits
    {
        /// <summary>
        /// Milliseconds
        /// </summary>
        Milliseconds,

        /// <summary>
        /// Seconds
        /// </summary>
        Seconds,

        /// <summary>
        /// Minutes
        /// </summary>
        Minutes,

        /// <summary>
        /// Hours
        /// </summary>
        Hours,
    }
}
