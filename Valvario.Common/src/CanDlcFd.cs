/*
 * CAN FD data length codes. Codes 0 to 8 equal their byte counts, but codes 9 to 15 map to 12, 16,
 * 20, 24, 32, 48 and 64 bytes, so the code alone is not the length.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CanDlcFd 
{ 
    [Description("No Data")]
    NoData = 0x00, 
    [Description("1 Byte")]
    Dlc1 = 0x01, 
    [Description("2 Bytes")]
    Dlc2 = 0x02, 
    [Description("3 Bytes")]
    Dlc3 = 0x03, 
    [Description("4 Bytes")]
    Dlc4 = 0x04, 
    [Description("5 Bytes")]
    Dlc5 = 0x05, 
    [Description("6 Bytes")]
    Dlc6 = 0x06, 
    [Description("7 Bytes")]
    Dlc7 = 0x07, 
    [Description("8 Bytes")]
    Dlc8 = 0x08, 
    /// <summary>
    /// From here the code stops matching the length: Dlc9 is code 9 but carries 12 bytes, and Dlc15
    /// is code 15 but carries 64.
    /// </summary>
    [Description("FD 12 Bytes")]
    Dlc9 = 0x09, 
    [Description("FD 16 Bytes")]
    Dlc10 = 0x0A, 
    [Description("FD 20 Bytes")]
    Dlc11 = 0x0B, 
    [Description("FD 24 Bytes")]
    Dlc12 = 0x0C, 
    [Description("FD 32 Bytes")]
    Dlc13 = 0x0D, 
    [Description("FD 48 Bytes")]
    Dlc14 = 0x0E, 
    [Description("FD 64 Bytes")]
    Dlc15 = 0x0F 
}
