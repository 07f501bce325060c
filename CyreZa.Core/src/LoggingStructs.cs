/*
 * Small enums for data logging: markers recorded in a log, the slot a log file opens into, a
 * configuration bit, and sample rate codes.
 */
using System.ComponentModel;

namespace CyreZa.Core;

public enum LogMarkers
{
    None = 0,   // No Marker
    LogStartStop = 1,   // Log Start/End
    User = 2,   // User Marker
    DeviceConnectionLost = 3,   // Device Connection Lost
    DeviceConnectionFound = 4,   // Device Connection Found
    
}

public enum LogFileOpenModes
{
    OpenAsCurrent = 0,
    OpenAsComparison1 = 1,
    OpenAsComparison2 = 2,
}

public enum LoggingConfigBits : byte
{
    Enabled = 1,
}

/// <summary>
/// These rate values are byte codes 0 to 9, not frequencies; the Description gives the rate, so
/// code 3 means 10 Hz.
/// </summary>
public enum LoggingRates : byte
{
    [Description("1 Hz")] Rate1Hz = 0,
    [Description("2 Hz")] Rate2Hz = 1,
    [Description("5 Hz")] Rate5Hz = 2,
    [Description("10 Hz")] Rate10Hz = 3,
    [Description("25 Hz")] Rate25Hz = 4,
    [Description("50 Hz")] Rate50Hz = 5,
    [Description("100 Hz")] Rate100Hz = 6,
    [Description("250 Hz")] Rate250Hz = 7,
    [Description("500 Hz")] Rate500Hz = 8,
    [Description("1000 Hz")] Rate1000Hz = 9,
}
