using System.ComponentModel;
using Valvario.Common;

namespace CyreZa.Core
{
    /// <summary>
    /// CSV Delimiters
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum CsvDelimiters
    {
        /// <summary>
        /// To,
        /// </summary>
        [Description("Comma")]
        Comma = 0,

        /// <summary>
        /// To;
        /// </summary>
        [Description("Semicolon")]
        SemiColon = 1,

        /// <summary>
        /// To\t
        /// </summary>
        [Description("Tab")]
        Tab = 2,
    }
}
