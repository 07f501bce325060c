using System.ComponentModel;

namespace CyreZa.Core
{
    /// <summary>
    /// Types of device to export to
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverterLocalised))]
    public enum CsvTargetDeviceTypes
    {
        /// <summary>
        /// A Valvario Device
        /// </summary>
        ValvarioDevice, 
        /// <summary>
        /// Export to an existing user defined device
        /// </summary>
        ExistingUserDevice,
        /// <summary>
        /// Export to a new user defined device
        /// </summary>
        NewUserDevice,
        /// <summary>
        /// Export to CanStudio as an XML Template
        /// </summary>
        CanStudio,
    }
}
