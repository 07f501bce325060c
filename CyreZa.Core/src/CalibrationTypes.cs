/*
 * Lists the calibration kinds as enum values, numbered from zero in declaration order.
 */
namespace CyreZa.Core;

/// <summary>
/// Calibration types
/// </summary>
public enum CalibrationTypes
{
   CalADC,
   Cal5V0Int,
   Cal5V0Ext1,
   Cal5V0Ext2,
   Cal3V3,
   Cal2V5,
   Cal1V0,
   Cal1V35,
   Cal1V5,
   Cal1V8,
   Cal8V0Ext,
   CalSupply
}
