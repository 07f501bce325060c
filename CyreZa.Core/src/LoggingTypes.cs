#region Usings
using Valvario.Common;
using System.ComponentModel;
#endregion

namespace CyreZa.Core;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum LoggedDevices
{
    /// <summary>
    /// Values are device type numbers and are not in order; keep them as they are.
    /// </summary>
    [Description("MTC")] PraetorPTC = 129,   // Logged Device MTC
    [Description("μPDM4")] uPDM4 = 150,   // Logged Device uPDM4
    [Description("MVIC")] MVIC = 160,   // Logged Device MVIC
}

public enum LoggedDataTypes
{
    /// <summary>
    /// Which stage of conversion logged values were stored at.
    /// </summary>
    RawValues = 0,  // Raw Variable Values
    BaseValues = 1,  // Base Display Variable Values
    DisplayValues = 2  // Display Variable Values
}
