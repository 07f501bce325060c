using System.ComponentModel;

namespace CyreZa.Core
{
    /// <summary>
    /// How to match options in headers
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverterLocalised))]
    public enum CsvHeaderCaseMatchOptions
    {
        /// <summary>
        /// Ignore case
        /// </summary>
        IgnoreCase,

        /// <summary>
        /// Match case
        /// </summary>
        MatchCase,
    }

}
