/*
 * Builds one process-wide catalogue of measurement units and the categories that group them, then
 * answers lookups against it. The private constructor fills a list of categories, each tied to a
 * UnitsTypes value and a standard, and a dictionary of units keyed by integer id. It then attaches
 * each unit to the first category that shares its type. Callers reach the single instance through
 * GetUnits and query it by id, by name, by type and standard, or by type alone; the last hands the
 * choice of standard to the category. A units-changed event tells listeners that display options
 * moved, and the unit dictionary can be written out as one XML element.
 */
using Valvario.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CyreZa.Core;

public class UnitsCollection : IUnitsCollection, IXmlReadWritable
{
    /// <summary>
    /// Private, so the static field below is the only place an instance is created.
    /// </summary>
    private UnitsCollection() 
    {
        // Both collections must exist before LoadUnits runs, because it adds to them straight
        // away; swapping these lines after the call would throw a NullReferenceException during
        // type initialization.
        UnitsList = [];
        UnitsTypeCatagories = [];
        // This runs inside the static initializer of _instance. Any exception here, such as a
        // duplicate id passed to Dictionary.Add, surfaces as a TypeInitializationException on the
        // first access to the class, and the type stays unusable for the rest of the process.
        LoadUnits();
    }

    /// <summary>
    /// Returns the same object on every call; nothing is created lazily here, because the instance
    /// already exists once the type has been initialized.
    /// </summary>
    public static UnitsCollection GetUnits() => _instance;

    #region Load Units
    /// <summary>
    /// Initialized once by the type initializer. The const fields below are compile-time values, so
    /// it does not matter that they are declared after this field.
    /// </summary>
    private readonly static UnitsCollection _instance = new();

    /// <summary>
    /// Multiplier from km/h to mph: 100 km/h × 0.621371 = 62.1371 mph. It is also reused for the
    /// per-second speed delta entries.
    /// </summary>
    private const double Kph_Mph = 0.621371;
    /// <summary>
    /// Together with the offset below it gives Fahrenheit from Celsius: 25 °C × 1.8 + 32 = 77 °F.
    /// </summary>
    private const double DegC_DegF = 1.8;
    private const double DegC_DegF_OffsetB = 32;
    /// <summary>
    /// Added to Celsius to give Kelvin, with a factor of 1: 25 °C + 273.15 = 298.15.
    /// </summary>
    private const double DegC_DegK_OffsetB = 273.15;
    /// <summary>
    /// 100 kPa × 0.145038 = 14.5038 PSI. The bar constant below is exactly 100 times this, because
    /// one bar is 100 kPa.
    /// </summary>
    private const double kPa_Psi = 0.145038;
    private const double Bar_Psi = 14.5038;
    /// <summary>
    /// 1000 cc × 0.0610237 = 61.0237 cubic inches.
    /// </summary>
    private const double CC_CI = 0.0610237;
    /// <summary>
    /// 10 kg × 2.20462 = 22.0462 lb.
    /// </summary>
    private const double KG_LB = 2.20462;
    /// <summary>
    /// 100 g × 0.035274 = 3.5274 oz.
    /// </summary>
    private const double Gram_Ounce = 0.035274;
    /// <summary>
    /// Equals 1/1024, so 2048 bytes × 0.0009765625 = 2 KiB.
    /// </summary>
    private const double Byte_KibiByte = 0.0009765625;
    /// <summary>
    /// 10 m × 3.28084 = 32.8084 ft. The same value serves velocity and acceleration, since only the
    /// length part of those units changes.
    /// </summary>
    private const double Meter_Feet = 3.28084;
    /// <summary>
    /// Follows from 3600 seconds per hour and 2.20462 lb per kg: 1 g/s = 3.6 kg/h ≈ 7.9366 lb/h.
    /// </summary>
    private const double GramSec_PoundHour = 7.93664;
    /// <summary>
    /// 100 kW × 1.34102 ≈ 134.1 HP.
    /// </summary>
    private const double kW_HP = 1.34102;
    /// <summary>
    /// 100 Nm × 0.7375621493 ≈ 73.76 ft-lbs.
    /// </summary>
    private const double Nm_FtLb = 0.7375621493;

    /// <summary>
    /// Public symbols for callers building display text; the table in LoadUnits writes its symbols
    /// as string literals instead of using these constants.
    /// </summary>
    public const string Symbol_Lambda = "λ";
    public const string Symbol_Degrees = "°";
    public const string Symbol_Ohms = "Ω";
    public const string Symbol_Micro = "μ";



    /// <summary>
    /// The steps must run in this order: categories first, then units, then the linking loop. The
    /// loop needs both collections filled before it can attach units to categories.
    /// </summary>
    private void LoadUnits()
    {
        // Setup Each unit type
        #region Units Type Categories

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("None", UnitsTypes.None,UnitsStandards.Universal));
        // Each category carries its own UnitsStandards value. Categories whose quantity has metric
        // and imperial variants are tagged Metric, while single-form quantities are tagged
        // Universal.
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Unitless (1DP)", UnitsTypes.Unitless1DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Unitless (2DP)", UnitsTypes.Unitless2DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Unitless (3DP)", UnitsTypes.Unitless3DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Unitless (4DP)", UnitsTypes.Unitless4DP, UnitsStandards.Universal));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Time (Microseconds)", UnitsTypes.TimeMicroseconds,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Time (Milliseconds)", UnitsTypes.TimeMilliseconds,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Time (Milliseconds 1DP)", UnitsTypes.TimeMilliseconds1DP,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Time (Milliseconds 2DP)", UnitsTypes.TimeMilliseconds2DP,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Time (Milliseconds 3DP)", UnitsTypes.TimeMilliseconds3DP,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Time (Seconds)", UnitsTypes.TimeSeconds,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Time (Seconds 1DP)", UnitsTypes.TimeSeconds1DP,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Time (Seconds 2DP)", UnitsTypes.TimeSeconds2DP,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Time (Seconds 3DP)", UnitsTypes.TimeSeconds3DP,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Time (Minutes)", UnitsTypes.TimeMinutes,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Time (Hours)", UnitsTypes.TimeHours,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Time (Days)", UnitsTypes.TimeDays,UnitsStandards.Universal));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Revolutions Per Minute", UnitsTypes.RevMin,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Revolutions Per Minute (1DP)", UnitsTypes.RevMin1DP,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Revolutions Per Second", UnitsTypes.RevSec,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Revolutions Per Second (1DP)", UnitsTypes.RevSec1DP,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("RPM Delta", UnitsTypes.RPMDelta,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("RPM Delta (1DP)", UnitsTypes.RPMDelta1DP,UnitsStandards.Universal));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Velocity", UnitsTypes.Velocity,UnitsStandards.Metric));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Pressure", UnitsTypes.Pressure,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Pressure (2DP)", UnitsTypes.Pressure2DP,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("High Pressure", UnitsTypes.HighPressure,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("High Pressure (2DP)", UnitsTypes.HighPressure2DP,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Pressure Delta", UnitsTypes.PressureDelta,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("High Pressure Delta", UnitsTypes.HighPressureDelta,UnitsStandards.Metric));

        // The category is tagged Metric, yet the Kelvin entries that join it are tagged Universal,
        // so this category holds units of three different standards.
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Temperature", UnitsTypes.Temperature,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Temperature (1DP)", UnitsTypes.Temperature1DP,UnitsStandards.Metric));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Position", UnitsTypes.Position,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Position (1DP)", UnitsTypes.Position1DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Position (2DP)", UnitsTypes.Position2DP, UnitsStandards.Universal));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Percent", UnitsTypes.Percent, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Percent (1DP)", UnitsTypes.Percent1DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Percent (2DP)", UnitsTypes.Percent2DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Percent Delta", UnitsTypes.PercentDelta,UnitsStandards.Universal));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Force", UnitsTypes.Force,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Power (Watts)", UnitsTypes.PowerW, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Power (KW/HP)", UnitsTypes.PowerKW,UnitsStandards.Metric));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Distance (m/ft)", UnitsTypes.DistanceM,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Distance (KM/Mi)", UnitsTypes.DistanceKM,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Length", UnitsTypes.LengthMM,UnitsStandards.Metric));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Mass (g)", UnitsTypes.MassG,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Mass (g) (3DP)", UnitsTypes.MassG3DP,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Mass (g) (4DP)", UnitsTypes.MassG4DP,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Mass (Kg)", UnitsTypes.MassKG,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Mass Flow (g/s)", UnitsTypes.MassFlowGS,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Mass Flow (g/s) (2DP)", UnitsTypes.MassFlowGS2DP,UnitsStandards.Metric));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Voltage", UnitsTypes.Voltage, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Voltage (1DP)", UnitsTypes.Voltage1DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Voltage (2DP)", UnitsTypes.Voltage2DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Voltage (3DP)", UnitsTypes.Voltage3DP, UnitsStandards.Universal));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Resistance", UnitsTypes.Resistance, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Resistance (1DP)", UnitsTypes.Resistance1DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Resistance (2DP)", UnitsTypes.Resistance2DP, UnitsStandards.Universal));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Current", UnitsTypes.Current, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Current (1DP)", UnitsTypes.Current1DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Current (2DP)", UnitsTypes.Current2DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Current (3DP)", UnitsTypes.Current3DP, UnitsStandards.Universal));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Frequency", UnitsTypes.Frequency, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Frequency (1DP)", UnitsTypes.Frequency1DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Frequency (2DP)", UnitsTypes.Frequency2DP, UnitsStandards.Universal));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Lambda", UnitsTypes.Lambda,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Ratio", UnitsTypes.Ratio,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Speed", UnitsTypes.Speed,UnitsStandards.Metric));

        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Speed Delta", UnitsTypes.SpeedDelta,UnitsStandards.Metric));
        // The enum member Torque0DP backs the category labelled "Torque", and the member Torque
        // backs "Torque (1DP)". The unit entries further down follow the enum members, not these
        // labels.
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Torque", UnitsTypes.Torque0DP,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Torque (1DP)", UnitsTypes.Torque,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Memory (Bytes)", UnitsTypes.MemoryBytes,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Memory (KiloBytes)", UnitsTypes.MemoryKibiBytes,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Angle (Degrees)", UnitsTypes.AngleDegrees,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Acceleration", UnitsTypes.AccelMss,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Acceleration Delta", UnitsTypes.AccelDelta,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("G-Force", UnitsTypes.GForce,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("G-Force Delta", UnitsTypes.GForceDelta,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Volume Flow", UnitsTypes.VolumeFlow,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Volume Flow (1DP)", UnitsTypes.VolumeFlow1DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Density (g/ml)", UnitsTypes.DensityGrams,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Density (Kg/L)", UnitsTypes.DensityKilos,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Energy Per Mass Unit", UnitsTypes.EnergyPerMass,UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Volume (cc)", UnitsTypes.VolumeCC,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Volume (L)", UnitsTypes.VolumeL,UnitsStandards.Metric));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("GPS (6DP)", UnitsTypes.Gps6DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("GPS (7DP)", UnitsTypes.Gps7DP, UnitsStandards.Universal));
        UnitsTypeCatagories.Add(Factory.CreateUnitsType("Inertia (2DP)", UnitsTypes.Inertia2DP, UnitsStandards.Universal));

        #endregion

        #region Unit Types
        // The key and the id passed to CreateUnit are written separately and must match, because
        // GetUnit(int) looks up by key. Ids are grouped in blocks of ten by quantity, and unused
        // numbers inside a block are simply absent. Reusing a key makes Dictionary.Add throw.
        UnitsList.Add(000, Factory.CreateUnit(000, "None", "", UnitsTypes.None, UnitsStandards.Universal, 0, 1, 0, 1, 0));

        // Time
        UnitsList.Add(001, Factory.CreateUnit(001, "Microseconds", "us", UnitsTypes.TimeMicroseconds, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        // Four entries share the name "Milliseconds" and differ only by type and the sixth
        // argument. A lookup by name can therefore reach only one of them; use the id or the type
        // to tell them apart.
        UnitsList.Add(002, Factory.CreateUnit(002, "Milliseconds", "ms", UnitsTypes.TimeMilliseconds, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        UnitsList.Add(003, Factory.CreateUnit(003, "Milliseconds", "ms", UnitsTypes.TimeMilliseconds1DP, UnitsStandards.Universal, 1, 1, 0, 1, 0));
        UnitsList.Add(004, Factory.CreateUnit(004, "Milliseconds", "ms", UnitsTypes.TimeMilliseconds2DP, UnitsStandards.Universal, 2, 1, 0, 1, 0));
        UnitsList.Add(005, Factory.CreateUnit(005, "Milliseconds", "ms", UnitsTypes.TimeMilliseconds3DP, UnitsStandards.Universal, 3, 1, 0, 1, 0));
        UnitsList.Add(006, Factory.CreateUnit(006, "Seconds", "Sec", UnitsTypes.TimeSeconds, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        UnitsList.Add(007, Factory.CreateUnit(007, "Seconds", "Sec", UnitsTypes.TimeSeconds1DP, UnitsStandards.Universal, 1, 1, 0, 1, 0));
        UnitsList.Add(008, Factory.CreateUnit(008, "Seconds", "Sec", UnitsTypes.TimeSeconds2DP, UnitsStandards.Universal, 2, 1, 0, 1, 0));
        UnitsList.Add(009, Factory.CreateUnit(009, "Seconds", "Sec", UnitsTypes.TimeSeconds3DP, UnitsStandards.Universal, 3, 1, 0, 1, 0));
        UnitsList.Add(010, Factory.CreateUnit(010, "Minutes", "Min", UnitsTypes.TimeMinutes, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        UnitsList.Add(011, Factory.CreateUnit(011, "Hours", "Hrs", UnitsTypes.TimeHours, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        UnitsList.Add(012, Factory.CreateUnit(012, "Days", "Days", UnitsTypes.TimeDays, UnitsStandards.Universal, 0, 1, 0, 1, 0));

        // Revolutions
        UnitsList.Add(020, Factory.CreateUnit(020, "Rev/Min", "RPM", UnitsTypes.RevMin, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        UnitsList.Add(021, Factory.CreateUnit(021, "Rev/Min", "RPM", UnitsTypes.RevMin1DP, UnitsStandards.Universal, 1, 1, 0, 1, 0));
        UnitsList.Add(022, Factory.CreateUnit(022, "Rev/Sec", "RPS", UnitsTypes.RevSec, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        UnitsList.Add(023, Factory.CreateUnit(023, "Rev/Sec", "RPS", UnitsTypes.RevSec1DP, UnitsStandards.Universal, 1, 1, 0, 1, 0));
        UnitsList.Add(024, Factory.CreateUnit(024, "RPM Delta", "RPM/Sec", UnitsTypes.RPMDelta, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        UnitsList.Add(025, Factory.CreateUnit(025, "RPM Delta", "RPM/Sec", UnitsTypes.RPMDelta1DP, UnitsStandards.Universal, 1, 1, 0, 1, 0));

        // Positions and Percentages
        UnitsList.Add(030, Factory.CreateUnit(030, "Position", "%", UnitsTypes.Position, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        UnitsList.Add(031, Factory.CreateUnit(031, "Position", "%", UnitsTypes.Position1DP, UnitsStandards.Universal, 1, 1, 0, 1, 0));
        UnitsList.Add(032, Factory.CreateUnit(032, "Position", "%", UnitsTypes.Position2DP, UnitsStandards.Universal, 2, 1, 0, 1, 0));
        UnitsList.Add(035, Factory.CreateUnit(035, "Percent", "%", UnitsTypes.Percent, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        UnitsList.Add(036, Factory.CreateUnit(036, "Percent", "%", UnitsTypes.Percent1DP, UnitsStandards.Universal, 1, 1, 0, 1, 0));
        UnitsList.Add(037, Factory.CreateUnit(037, "Percent", "%", UnitsTypes.Percent2DP, UnitsStandards.Universal, 2, 1, 0, 1, 0));
        UnitsList.Add(038, Factory.CreateUnit(038, "Percent Delta", "%/Sec", UnitsTypes.PercentDelta, UnitsStandards.Universal, 1, 1, 0, 1, 0));

        // Pressure - Low
        UnitsList.Add(040, Factory.CreateUnit(040, "Pressure kPa", "kPa", UnitsTypes.Pressure, UnitsStandards.Metric, 1, 1, 0, 1, 0));
        // The sixth argument follows the DP suffix of the type for most entries, for example
        // Unitless4DP passes 4 and Gps7DP passes 7. Imperial entries can differ from their metric
        // twin, though: this PSI entry passes 2 while the kPa entry above passes 1. Metric and
        // imperial variants share a type and differ only in standard, so GetUnit(Pressure,
        // Imperial) returns this entry.
        UnitsList.Add(041, Factory.CreateUnit(041, "Pressure PSI", "PSI", UnitsTypes.Pressure, UnitsStandards.Imperial, 2, kPa_Psi, 0, 1, 0));
        UnitsList.Add(042, Factory.CreateUnit(042, "Pressure kPa", "kPa", UnitsTypes.Pressure2DP, UnitsStandards.Metric, 2, 1, 0, 1, 0));
        UnitsList.Add(043, Factory.CreateUnit(043, "Pressure PSI", "PSI", UnitsTypes.Pressure2DP, UnitsStandards.Imperial, 3, kPa_Psi, 0, 1, 0));

        // Pressure - High
        UnitsList.Add(044, Factory.CreateUnit(044, "High Pressure Bar", "Bar", UnitsTypes.HighPressure, UnitsStandards.Metric, 1, 1, 0, 1, 0));
        // The bar-to-PSI factor passed here pairs with a sixth argument of 0, one less than the
        // bar entry above it.
        UnitsList.Add(045, Factory.CreateUnit(045, "High Pressure PSI", "PSI", UnitsTypes.HighPressure, UnitsStandards.Imperial, 0, Bar_Psi, 0, 1, 0));
        UnitsList.Add(046, Factory.CreateUnit(046, "High Pressure Bar", "Bar", UnitsTypes.HighPressure2DP, UnitsStandards.Metric, 2, 1, 0, 1, 0));
        UnitsList.Add(047, Factory.CreateUnit(047, "High Pressure PSI", "PSI", UnitsTypes.HighPressure2DP, UnitsStandards.Imperial, 1, Bar_Psi, 0, 1, 0));

        // Pressure - Delta
        UnitsList.Add(048, Factory.CreateUnit(048, "Pressure Delta kPa", "kPa/Sec", UnitsTypes.PressureDelta, UnitsStandards.Metric, 1, kPa_Psi, 0, 1, 0));
        UnitsList.Add(049, Factory.CreateUnit(049, "Pressure Delta PSI", "PSI/Sec", UnitsTypes.PressureDelta, UnitsStandards.Imperial, 2, kPa_Psi, 0, 1, 0));

        // Temperature
        UnitsList.Add(050, Factory.CreateUnit(050, "Degrees Celcius", "°C", UnitsTypes.Temperature, UnitsStandards.Metric, 0, 1, 0, 1, 0));
        UnitsList.Add(051, Factory.CreateUnit(051, "Degrees Celcius", "°C", UnitsTypes.Temperature1DP, UnitsStandards.Metric, 1, 1, 0, 1, 0));
        // The only entries with a non-zero last argument are the Fahrenheit and Kelvin ones. Here
        // the factor 1.8 is passed together with the 32 offset.
        UnitsList.Add(052, Factory.CreateUnit(052, "Degrees Farenheight", "°F", UnitsTypes.Temperature, UnitsStandards.Imperial, 0, DegC_DegF, 0, 1, DegC_DegF_OffsetB));
        UnitsList.Add(053, Factory.CreateUnit(053, "Degrees Farenheight", "°F", UnitsTypes.Temperature1DP, UnitsStandards.Imperial, 1, DegC_DegF, 0, 1, DegC_DegF_OffsetB));
        // Kelvin is tagged Universal and uses a factor of 1 with only the 273.15 offset. As a
        // result, GetUnit(Temperature, Universal) finds this entry, while no Universal pressure
        // unit exists and GetUnit(Pressure, Universal) returns null.
        UnitsList.Add(054, Factory.CreateUnit(054, "Degrees Kelvin", "°K", UnitsTypes.Temperature, UnitsStandards.Universal, 0, 1, 0, 1, DegC_DegK_OffsetB));
        UnitsList.Add(055, Factory.CreateUnit(055, "Degrees Kelvin", "°K", UnitsTypes.Temperature1DP, UnitsStandards.Universal, 1, 1, 0, 1, DegC_DegK_OffsetB));

        // Electronics
        UnitsList.Add(060, Factory.CreateUnit(060, "Voltage", "V", UnitsTypes.Voltage, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        UnitsList.Add(061, Factory.CreateUnit(061, "Voltage", "V", UnitsTypes.Voltage1DP, UnitsStandards.Universal, 1, 1, 0, 1, 0));
        UnitsList.Add(062, Factory.CreateUnit(062, "Voltage", "V", UnitsTypes.Voltage2DP, UnitsStandards.Universal, 2, 1, 0, 1, 0));
        UnitsList.Add(063, Factory.CreateUnit(063, "Voltage", "V", UnitsTypes.Voltage3DP, UnitsStandards.Universal, 3, 1, 0, 1, 0));
        UnitsList.Add(064, Factory.CreateUnit(064, "Resistance", "Ω", UnitsTypes.Resistance, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        UnitsList.Add(065, Factory.CreateUnit(065, "Resistance", "Ω", UnitsTypes.Resistance1DP, UnitsStandards.Universal, 1, 1, 0, 1, 0));
        UnitsList.Add(066, Factory.CreateUnit(066, "Resistance", "Ω", UnitsTypes.Resistance2DP, UnitsStandards.Universal, 2, 1, 0, 1, 0));
        UnitsList.Add(070, Factory.CreateUnit(070, "Current", "A", UnitsTypes.Current, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        UnitsList.Add(071, Factory.CreateUnit(071, "Current", "A", UnitsTypes.Current1DP, UnitsStandards.Universal, 1, 1, 0, 1, 0));
        UnitsList.Add(072, Factory.CreateUnit(072, "Current", "A", UnitsTypes.Current2DP, UnitsStandards.Universal, 2, 1, 0, 1, 0));
        UnitsList.Add(073, Factory.CreateUnit(073, "Current", "A", UnitsTypes.Current3DP, UnitsStandards.Universal, 3, 1, 0, 1, 0));
        UnitsList.Add(080, Factory.CreateUnit(080, "Frequency", "Hz", UnitsTypes.Frequency, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        UnitsList.Add(081, Factory.CreateUnit(081, "Frequency", "Hz", UnitsTypes.Frequency1DP, UnitsStandards.Universal, 1, 1, 0, 1, 0));
        UnitsList.Add(082, Factory.CreateUnit(082, "Frequency", "Hz", UnitsTypes.Frequency2DP, UnitsStandards.Universal, 2, 1, 0, 1, 0));

        // Velocity
        UnitsList.Add(090, Factory.CreateUnit(090, "Speed (KM/H)", "km/h", UnitsTypes.Speed, UnitsStandards.Metric, 1, 1, 0, 1, 0));
        // Speed and speed delta both use the km/h-to-mph factor; the delta entries only add the
        // per-second suffix to the symbol.
        UnitsList.Add(091, Factory.CreateUnit(091, "Speed (Mi/H)", "mph", UnitsTypes.Speed, UnitsStandards.Imperial, 1, Kph_Mph, 0, 1, 0));
        UnitsList.Add(092, Factory.CreateUnit(092, "Speed Delta (KM/H)", "km/h/s", UnitsTypes.SpeedDelta, UnitsStandards.Metric, 1, 1, 0, 1, 0));
        UnitsList.Add(093, Factory.CreateUnit(093, "Speed Delta (Mi/H)", "mph/s", UnitsTypes.SpeedDelta, UnitsStandards.Imperial, 1, Kph_Mph, 0, 1, 0));
        UnitsList.Add(094, Factory.CreateUnit(094, "Velocity (m/s)", "m/s", UnitsTypes.Velocity, UnitsStandards.Metric, 1, 1, 0, 1, 0));
        UnitsList.Add(095, Factory.CreateUnit(095, "Velocity (ft/s)", "ft/s", UnitsTypes.Velocity, UnitsStandards.Imperial, 1, Meter_Feet, 0, 1, 0));

        //Mass
        UnitsList.Add(100, Factory.CreateUnit(100, "Mass (kg)", "kg", UnitsTypes.MassKG, UnitsStandards.Metric, 0, 1, 0, 1, 0));
        // The kg entries use KG_LB and the gram entries use Gram_Ounce, so each imperial mass unit
        // converts from the metric unit of its own type.
        UnitsList.Add(101, Factory.CreateUnit(101, "Mass (lb)", "lb", UnitsTypes.MassKG, UnitsStandards.Imperial, 0, KG_LB, 0, 1, 0));
        UnitsList.Add(102, Factory.CreateUnit(102, "Mass (g)", "g", UnitsTypes.MassG, UnitsStandards.Metric, 0, 1, 0, 1, 0));
        UnitsList.Add(103, Factory.CreateUnit(103, "Mass (oz)", "oz", UnitsTypes.MassG, UnitsStandards.Imperial, 0, Gram_Ounce, 0, 1, 0));
        UnitsList.Add(104, Factory.CreateUnit(104, "Air Mass (g)", "g", UnitsTypes.MassG3DP, UnitsStandards.Metric, 3, 1, 0, 1, 0));
        UnitsList.Add(105, Factory.CreateUnit(105, "Air Mass (oz)", "oz", UnitsTypes.MassG3DP, UnitsStandards.Imperial, 3, Gram_Ounce, 0, 1, 0));
        UnitsList.Add(106, Factory.CreateUnit(106, "Fuel Mass (g)", "g", UnitsTypes.MassG4DP, UnitsStandards.Metric, 4, 1, 0, 1, 0));
        UnitsList.Add(107, Factory.CreateUnit(107, "Fuel Mass (oz)", "oz", UnitsTypes.MassG4DP, UnitsStandards.Imperial, 4, Gram_Ounce, 0, 1, 0));
        UnitsList.Add(110, Factory.CreateUnit(110, "Mass Flow (g/s)", "g/s", UnitsTypes.MassFlowGS, UnitsStandards.Metric, 1, 1, 0, 1, 0));
        // The factor turns g/s into lb/hr. The 2 DP fuel flow pair below reuses the same factor
        // with a different sixth argument.
        UnitsList.Add(111, Factory.CreateUnit(111, "Mass Flow (lb/hr)", "lb/hr", UnitsTypes.MassFlowGS, UnitsStandards.Imperial, 1, GramSec_PoundHour, 0, 1, 0));
        UnitsList.Add(112, Factory.CreateUnit(112, "Fuel Mass Flow (g/s)", "g/s", UnitsTypes.MassFlowGS2DP, UnitsStandards.Metric, 2, 1, 0, 1, 0));
        UnitsList.Add(113, Factory.CreateUnit(113, "Fuel Mass Flow (lb/hr)", "lb/hr", UnitsTypes.MassFlowGS2DP, UnitsStandards.Imperial, 2, GramSec_PoundHour, 0, 1, 0));

        // Memory
        UnitsList.Add(120, Factory.CreateUnit(120, "Memory (Bytes)", "b", UnitsTypes.MemoryBytes, UnitsStandards.Universal, 0, 1, 0, 1, 0));
        // Bytes and KibiBytes are separate types, so this factor is carried by a Universal unit
        // rather than by a metric/imperial pair.
        UnitsList.Add(121, Factory.CreateUnit(121, "Memory (KibiBytes)", "kB", UnitsTypes.MemoryKibiBytes, UnitsStandards.Universal, 3, Byte_KibiByte, 0, 1, 0));

        // Angle
        UnitsList.Add(130, Factory.CreateUnit(130, "Angle (Degrees)", "°", UnitsTypes.AngleDegrees, UnitsStandards.Universal, 1, 1, 0, 1, 0));

        // Acceleration
        UnitsList.Add(140, Factory.CreateUnit(140, "Acceleration (m/s²)", "m/s²", UnitsTypes.AccelMss, UnitsStandards.Metric, 3, 1, 0, 1, 0));
        // The length factor alone converts m/s² to ft/s², because the time part of the unit stays
        // the same.
        UnitsList.Add(141, Factory.CreateUnit(141, "Acceleration (ft/s²)", "ft/s²", UnitsTypes.AccelMss, UnitsStandards.Imperial, 3, Meter_Feet, 0, 1, 0));
        UnitsList.Add(142, Factory.CreateUnit(142, "Acceleration Delta (m/s²/Sec)", "m/s²/Sec", UnitsTypes.AccelDelta, UnitsStandards.Metric, 3, 1, 0, 1, 0));
        UnitsList.Add(143, Factory.CreateUnit(143, "Acceleration Delta (ft/s²/Sec)", "ft/s²/Sec", UnitsTypes.AccelDelta, UnitsStandards.Imperial, 3, Meter_Feet, 0, 1, 0));

        // G-Force
        UnitsList.Add(150, Factory.CreateUnit(150, "G-Force", "g", UnitsTypes.GForce, UnitsStandards.Universal, 3, 1, 0, 1, 0));
        UnitsList.Add(151, Factory.CreateUnit(151, "G-Force Delta", "g/Sec", UnitsTypes.GForceDelta, UnitsStandards.Universal, 3, 1, 0, 1, 0));

        // Power
        UnitsList.Add(160, Factory.CreateUnit(160, "Power (W)", "W", UnitsTypes.PowerW, UnitsStandards.Universal, 1, 1, 0, 1, 0));
        UnitsList.Add(161, Factory.CreateUnit(161, "Power (kW)", "kW", UnitsTypes.PowerKW, UnitsStandards.Metric, 1, 1, 0, 1, 0));
        // The kW and HP entries share the PowerKW type. The "Power (W)" entry has its own
        // Universal type, so it has no imperial counterpart.
        UnitsList.Add(162, Factory.CreateUnit(162, "Power (HP)", "HP", UnitsTypes.PowerKW, UnitsStandards.Imperial, 1, kW_HP, 0, 1, 0));

        // Torque
        UnitsList.Add(170, Factory.CreateUnit(170, "Torque (Nm)", "Nm", UnitsTypes.Torque0DP, UnitsStandards.Metric, 0, 1, 0, 1, 0));
        // Both torque types get an Nm and an ft-lbs entry, so either category can supply a unit
        // for each standard.
        UnitsList.Add(171, Factory.CreateUnit(171, "Torque (ft-lbs)", "ft-lbs", UnitsTypes.Torque0DP, UnitsStandards.Imperial, 0, Nm_FtLb, 0, 1, 0));
        UnitsList.Add(172, Factory.CreateUnit(172, "Torque (Nm)", "Nm", UnitsTypes.Torque, UnitsStandards.Metric, 1, 1, 0, 1, 0));
        UnitsList.Add(173, Factory.CreateUnit(173, "Torque (ft-lbs)", "ft-lbs", UnitsTypes.Torque, UnitsStandards.Imperial, 1, Nm_FtLb, 0, 1, 0));

        // Density
        UnitsList.Add(180, Factory.CreateUnit(180, "Volume Flow (cc/min)", "cc/min", UnitsTypes.VolumeFlow, UnitsStandards.Universal, 0, 1, 0, 1, 0));

        // Ids 190 and 192 belong to different types, so each density category ends up with exactly
        // one unit.
        UnitsList.Add(190, Factory.CreateUnit(190, "Density (g/ml)", "g/ml", UnitsTypes.DensityGrams, UnitsStandards.Metric, 3, 1, 0, 1, 0));
        UnitsList.Add(192, Factory.CreateUnit(192, "Density (Kg/L)", "Kg/L", UnitsTypes.DensityKilos, UnitsStandards.Metric, 1, 1, 0, 1, 0));

        // Energy Density
        UnitsList.Add(200, Factory.CreateUnit(200, "Energy Per Mass Unit (MJ/Kg)", "MJ/Kg", UnitsTypes.EnergyPerMass, UnitsStandards.Universal, 1, 1, 0, 1, 0));

        // Volume
        UnitsList.Add(210, Factory.CreateUnit(210, "Volume (cc)", "cc", UnitsTypes.VolumeCC, UnitsStandards.Metric, 0, 1, 0, 1, 0));
        UnitsList.Add(220, Factory.CreateUnit(220, "Volume (L)", "L", UnitsTypes.VolumeL, UnitsStandards.Metric, 0, 1, 0, 1, 0));

        // Unitless
        UnitsList.Add(230, Factory.CreateUnit(230, "Unitless (1DP)", "", UnitsTypes.Unitless1DP, UnitsStandards.Universal, 1, 1, 0, 1, 0));
        UnitsList.Add(231, Factory.CreateUnit(231, "Unitless (2DP)", "", UnitsTypes.Unitless2DP, UnitsStandards.Universal, 2, 1, 0, 1, 0));
        UnitsList.Add(232, Factory.CreateUnit(232, "Unitless (3DP)", "", UnitsTypes.Unitless3DP, UnitsStandards.Universal, 3, 1, 0, 1, 0));
        UnitsList.Add(233, Factory.CreateUnit(233, "Unitless (4DP)", "", UnitsTypes.Unitless4DP, UnitsStandards.Universal, 4, 1, 0, 1, 0));

        // GPS
        UnitsList.Add(240, Factory.CreateUnit(240, "GPS (6DP)", "", UnitsTypes.Gps6DP, UnitsStandards.Universal, 6, 1, 0, 1, 0));
        UnitsList.Add(241, Factory.CreateUnit(241, "GPS (7DP)", "", UnitsTypes.Gps7DP, UnitsStandards.Universal, 7, 1, 0, 1, 0));

        // Pressure - High
        UnitsList.Add(250, Factory.CreateUnit(250, "High Pressure Delta (Bar)", "Bar/Sec", UnitsTypes.HighPressureDelta, UnitsStandards.Metric, 1, 1, 0, 1, 0));

        // Length
        UnitsList.Add(260, Factory.CreateUnit(260, "Length (mm)", "mm", UnitsTypes.LengthMM, UnitsStandards.Metric, 2, 1, 0, 1, 0));

        // Inertia
        UnitsList.Add(270, Factory.CreateUnit(270, "Inertia", "kg.m²", UnitsTypes.Inertia2DP, UnitsStandards.Metric, 2, 1, 0, 1, 0));



        // This loop connects the two collections. A unit is added to at most one category, and
        // this happens only here, so units added to UnitsList after construction never appear in
        // any category.
        foreach (var unit in UnitsList.Values)
        {
            // List.Find returns the first category with the same type, or null. The categories are
            // meant to have distinct types, since a second category with a repeated type would
            // never receive units.
            var category = UnitsTypeCatagories.Find(c => c.UnitsTypeCatagory == unit.UnitType);
            // The null-conditional call skips units whose type has no category instead of
            // throwing.
            category?.UnitsOfThisType.Add(unit);
        }
        #endregion

    }

    #endregion
    
    #region Get Units

    /// <summary>
    /// Scans every unit in a fresh list copy and returns the first whose Name satisfies the
    /// Valvario.Common extension under a current-culture, case-ignoring comparison, or null if none
    /// does. Because several units share a name (four are called "Milliseconds"), which one comes
    /// back depends on enumeration order.
    /// </summary>
    public IUnit? GetUnit(string name)
    {
        var unit = UnitsList.Values.ToList().Find(u => u.Name.CaseInsensitiveContains(name, StringComparison.CurrentCultureIgnoreCase));
        return unit;
    }

    /// <summary>
    /// Returns the unit stored under the id. An unknown id, such as 33, does not return null; it
    /// falls back to the first value the dictionary enumerates.
    /// </summary>
    public IUnit? GetUnit(int id)
    {
        // The fallback argument is evaluated on every call, even when the id exists. It would
        // throw if UnitsList were empty, because ElementAt(0) needs at least one element.
        var unit = UnitsList.GetValueOrDefault(id, UnitsList.Values.ElementAt(0));
        return unit;
    }

    /// <summary>
    /// Returns the first unit whose type and standard both match, or null. For example,
    /// (Temperature, Imperial) yields the Fahrenheit entry with id 052, and (Speed, Universal)
    /// yields null because speed only has Metric and Imperial entries.
    /// </summary>
    public IUnit? GetUnit(UnitsTypes type, UnitsStandards standard)
    {
        var unit = UnitsList.Values.ToList().Find(u => u.UnitType == type && u.UnitStandard == standard);
        
        return unit;
    }
    

    /// <summary>
    /// Resolves the standard through the category instead of taking it as an argument, so the
    /// result depends on whatever state that category uses in GetUnitofCurrentStandard.
    /// </summary>
    public IUnit? GetUnit(UnitsTypes type)
    {
        var category = UnitsTypeCatagories.Find(c => c.UnitsTypeCatagory == type);
        // A type with no category returns null here, before the category is asked for a unit.
        if (category == null)
            return null;

        // Whatever GetUnitofCurrentStandard returns is passed through unchanged; this method adds
        // no further fallback.
        IUnit unit = category.GetUnitofCurrentStandard();
        return unit;
    }

    #endregion

    #region Provide Subcription

    /// <summary>
    /// Raised only through RaiseUnitsChanged below; this class never raises it by itself.
    /// </summary>
    public event EventHandler<UnitsTypeEventArgs>? UnitsChanged;

    /// <summary>
    /// Logs first, then notifies. When e is omitted, subscribers receive a null argument, so
    /// handlers must check e before reading Source or NewUnitStandard.
    /// </summary>
    public void RaiseUnitsChanged(object? sender, UnitsTypeEventArgs? e = null)
    {
        // The detailed message reads e.Source.Name, so a non-null e must carry a non-null Source
        // or this line throws before any subscriber is called.
        if(e != null) 
            Factory.Logger.Log($"Units options changed: {e.Source.Name}: {e.NewUnitStandard}.", LogLevel.Verbose);
        else
            Factory.Logger.Log("Units options changed", LogLevel.Verbose);

        // The null-conditional invoke makes the call a no-op when nothing is subscribed.
        UnitsChanged?.Invoke(sender, e);
    }

    #endregion


    /// <summary>
    /// The public setter lets callers replace the whole dictionary. Lookups then read the new one,
    /// but the category membership built in LoadUnits still points at the original units.
    /// </summary>
    public Dictionary<int, IUnit> UnitsList { get; set; }
    /// <summary>
    /// Read by GetUnit(UnitsTypes) and by the linking loop. As with UnitsList, replacing it does
    /// not re-run that loop.
    /// </summary>
    public List<IUnitsType> UnitsTypeCatagories { get; set; }

    /// <summary>
    /// Writes one "Units" element holding each unit's own XML, in dictionary enumeration order. The
    /// categories are not written. The caller must supply a writer positioned where an element may
    /// start.
    /// </summary>
    public void WriteSelfToXML(ref XmlWriter xmlWriter)
    {
        xmlWriter.WriteStartElement("Units");

        // The same writer reference is passed on to each unit, so their output lands inside the
        // element opened above.
        foreach (var unit in UnitsList.Values)
        {
            unit.WriteSelfToXML(ref xmlWriter);
        }

        // Closes the "Units" element. An exception thrown by any unit's write leaves that element
        // open on the writer.
        xmlWriter.WriteEndElement();
    }
}
