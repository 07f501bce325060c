using System.ComponentModel;

namespace CyreZa.Core
{
    /// <summary>
    /// Options on how to import table data from CSV
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverterLocalised))]
    public enum CsvDataImportOptions
    {
        /// <summary>
        /// Import as raw values
        /// </summary>
        ImportAsRawValue,
        /// <summary>
        /// Import as base values
        /// </summary>
        ImportAsBaseValue,
        /// <summary>
        /// Import as display values
        /// </summary>
        ImportAsDisplayValue,
    }
}
