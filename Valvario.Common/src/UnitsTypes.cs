/*
 * Enumerates unit formats, each member pairing a Description label with a number format and unit
 * symbol given in its trailing comment. The enum names EnumDescriptionTypeConverter as its type
 * converter. Only None has an explicit value, and every later member takes the previous value plus
 * one, so a member's position in the list fixes its number.
 */
using System.ComponentModel;

namespace Valvario.Common;

/// <summary>
/// The Description text can differ from the member name, as with Torque0DP labelled Torque, so
/// anything that shows or matches labels sees the attribute string rather than the identifier.
/// </summary>
[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum UnitsTypes
{
    [Description("None")] None = 0, //No units

    //Non timed units
    [Description("Unitless (1DP)")] Unitless1DP, //0.0
    /// <summary>
    /// A DP suffix gives the number of decimals in the trailing format, so Unitless2DP shows 0.00.
    /// Members without a suffix are not always whole numbers, though: TimeMinutes and Pressure show
    /// one decimal.
    /// </summary>
    [Description("Unitless (2DP)")] Unitless2DP, //0.00
    [Description("Unitless (3DP)")] Unitless3DP, //0.000
    [Description("Unitless (4DP)")] Unitless4DP, //0.0000

    /// <summary>
    /// Counting from None at 0, Unitless1DP through Unitless4DP are 1 to 4, which makes
    /// TimeMicroseconds 5 and TimeMilliseconds 6. Inserting a member anywhere above shifts every
    /// later number.
    /// </summary>
    [Description("Time (MicroSeconds)")] TimeMicroseconds, //0.0 us
    [Description("Time (MilliSeconds)")] TimeMilliseconds, //0 ms
    [Description("Time (MilliSeconds 1DP)")]
    TimeMilliseconds1DP, //0.0 ms
    [Description("Time (MilliSeconds 2DP)")]
    TimeMilliseconds2DP, //0.00 ms
    [Description("Time (MilliSeconds 3DP)")]
    TimeMilliseconds3DP, //0.000 ms
    [Description("Time (Seconds)")] TimeSeconds, //0 s
    [Description("Time (Seconds 1DP)")] TimeSeconds1DP, //0.0 s
    [Description("Time (Seconds 2DP)")] TimeSeconds2DP, //0.00 s
    [Description("Time (Seconds 3DP)")] TimeSeconds3DP, //0.000 s
    [Description("Time (Minutes)")] TimeMinutes, //0.0 min
    [Description("Time (Hours)")] TimeHours, //0.0 hr
    [Description("Time (Days)")] TimeDays, //0.0 days

    //Rotation
    [Description("Revolutions Per Minute")]
    RevMin, //0 rpm
    [Description("Revolutions Per Minute (1DP)")]
    RevMin1DP, //0.0 rpm
    [Description("Revolutions Per Second")]
    RevSec, //0 rev/s
    [Description("Revolutions Per Second (1DP)")]
    RevSec1DP, //0.0 rev/s
    [Description("RPM Delta")]
    RPMDelta, //0 rpm/s
    [Description("RPM Delta (1DP)")]
    RPMDelta1DP, //0.0 rpm/s


    [Description("Velocity")] Velocity, //0   /s

    //Pressure
    [Description("Pressure")] Pressure, //0.0 kPa
    [Description("Pressure (2DP)")]
    Pressure2DP, //0.00 kPa
    /// <summary>
    /// HighPressure shows whole kPa where Pressure keeps one decimal, and its 2DP form has the same
    /// format as Pressure2DP.
    /// </summary>
    [Description("High Pressure")]
    HighPressure, //0 kPa
    [Description("High Pressure (2DP)")]
    HighPressure2DP, //0.00 kPa

    //Pressure Delta
    [Description("Pressure Delta")]
    PressureDelta, //0.0 kPa/s
    /// <summary>
    /// The label says 1DP although the identifier has no suffix; its format matches PressureDelta.
    /// </summary>
    [Description("High Pressure Delta (1DP)")]
    HighPressureDelta, //0.0 kPa/s


    [Description("Temperature")] Temperature, //0 c
    [Description("Temperature (1DP)")]
    Temperature1DP, //0.0 c

    //Position
    [Description("Position")] Position, //0 %
    [Description("Position (1DP)")]
    Position1DP, //0.0 %
    [Description("Position (2DP)")]
    Position2DP, //0.00 %

    //Percent Change
    [Description("Percent")] Percent, //0%
    [Description("Percent (1DP)")]
    Percent1DP, //0.0%
    [Description("Percent (2DP)")]
    Percent2DP, //0.00% 
    [Description("Percent Delta")]
    PercentDelta, //0% /s

    [Description("Force")]
    Force, //0 N

    [Description("Power (Watts)")]
    PowerW, //0 W
    [Description("Power (kW)")] PowerKW, //0 kW

    [Description("Distance (m)")]
    DistanceM, //0 m
    [Description("Distance (KM)")]
    DistanceKM, //0 km

    [Description("Length (mm)")] LengthMM, //0 mm

    [Description("Mass (g)")] MassG,
    [Description("Mass (g) (3DP)")]
    MassG3DP,
    [Description("Mass (g) (4DP)")]
    MassG4DP,
    [Description("Mass (Kg)")] MassKG, //0 kg
    [Description("Mass Flow (g/s)")]
    MassFlowGS, //0.0 g/s
    [Description("Mass Flow (g/s) (2DP)")]
    MassFlowGS2DP, //0.00 g/s

    [Description("Voltage")] Voltage, //0 V
    [Description("Voltage (1DP)")]
    Voltage1DP, //0.0 V
    [Description("Voltage (2DP)")]
    Voltage2DP, //0.00 V
    [Description("Voltage (3DP)")]
    Voltage3DP, //0.000 V

    [Description("Resistance")] Resistance, //0 Ω
    [Description("Resistance (1DP)")]
    Resistance1DP, //0.0 Ω
    [Description("Resistance (2DP)")]
    Resistance2DP, //0.00 Ω

    [Description("Current")] Current, //0 A
    [Description("Current (1DP)")]
    Current1DP, //0.0 A
    [Description("Current (2DP)")]
    Current2DP, //0.00 A
    [Description("Current (3DP)")]
    Current3DP, //0.000 A

    [Description("Frequency")] Frequency, //0 Hz
    [Description("Frequency (1DP)")]
    Frequency1DP, //0.0 Hz
    [Description("Frequency (2DP)")]
    Frequency2DP, //0.00 Hz

    [Description("Lambda")] Lambda, //0.00 lambda
    [Description("Ratio")] Ratio, //0.00 :1

    /// <summary>
    /// The trailing comment lists four speed units for this one member, so the member itself names
    /// no single unit.
    /// </summary>
    [Description("Speed")]
    Speed, //0   mm/s, 0 cm/s, 0 m/s, 0 km/h 

    [Description("Speed Delta")]
    SpeedDelta, //0.0 m/s/s kmh/s

    /// <summary>
    /// Torque0DP carries the plain Torque label, while the member named Torque is the one-decimal
    /// form, so choosing by name gives 0.0 Nm.
    /// </summary>
    [Description("Torque")] Torque0DP, //0 Nm
    [Description("Torque (1DP)")]
    Torque, //0.0 Nm

    [Description("G-Force")] GForce, //0.0 G
    [Description("G-Force Delta")]
    GForceDelta, //0.0 G/s

    [Description("Acceleration")] AccelMss, //0.00 m/s/s
    [Description("Acceleration Delta")]
    AccelDelta, //0.0 km/h/s

    [Description("Angle (Degrees)")]
    AngleDegrees, // 0

    [Description("Angle Rate")] AngleRate, // 0 deg/s

    [Description("Memory (Bytes)")] MemoryBytes,
    [Description("Memory (KibiBytes)")]
    MemoryKibiBytes,

    [Description("Volume Flow")] VolumeFlow, //0
    [Description("Volume Flow (1DP)")]
    VolumeFlow1DP, //0.0

    [Description("Density (g/ml)")]
    DensityGrams,
    [Description("Density (Kg/L)")]
    DensityKilos, //0.000 kg/l

    [Description("Energy Per Mass (MJ/Kg)")]
    EnergyPerMass, // 0 MJ/kg

    [Description("Volume (cc)")] VolumeCC, //0.0 cc
    [Description("Volume (L)")] VolumeL, //0.000 L

    [Description("GPS (6DP)")] Gps6DP, //0.000000 °
    [Description("GPS (7DP)")]
    Gps7DP, //0.0000000 °

    /// <summary>
    /// Inertia2DP ends the list, so members appended after it leave every existing number
    /// unchanged.
    /// </summary>
    [Description("Inertia")] Inertia2DP,
}
