using System.ComponentModel;
using Valvario.Common;

namespace CyreZa.Core
{
    /// <summary>
    /// Gauge device types
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum GaugeDevices
    {
        /// <summary>
        /// Default
        /// </summary>
        [Description("All Devices")]
        Default = 0,

        /// <summary>
        /// μPDM4 devices
        /// </summary>
        [Description("μPDM4")]
        uPDM4 = 150,

        /// <summary>
        /// MVIC devices
        /// </summary>
        [Description("MVIC")]
        MVIC = 160,

        /// <summary>
        /// MTC devices
        /// </summary>
        [Description("MTC")]
        MTC = 197,

        /// <summary>
        /// User Defined CAN Network
        /// </summary>
        [Description("User CAN Network")]
        CANNetwork = 255
    };
}
