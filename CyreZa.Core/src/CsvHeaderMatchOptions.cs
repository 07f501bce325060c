using System.ComponentModel;

namespace CyreZa.Core
{
    /// <summary>
    /// Options for matching to csv header files
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverterLocalised))]
    public enum CsvHeaderMatchOptions
    {
        /// <summary>
        /// Not required
        /// </summary>
        None,

        /// <summary>
        /// Match the abbreviation
        /// </summary>
        MatchAbbreviation,

        /// <summary>
        /// Match on ID number
        /// </summary>
        MatchId,

        /// <summary>
        /// Match to the label
        /// </summary>
        MatchLabel,
    }

}
