/*
 * Driver state with display text. DriverError is 0, so it is the default value.
 */
using System.ComponentModel;

namespace Valvario.Common;

public enum CanDriverStatus
{
    [Description("Error")]
    DriverError,
    [Description("OK")]
    DriverOK
}
