using System.ComponentModel;
using System.Runtime.InteropServices;
using Valvario.Common;

namespace CyreZa.Core;

/// <summary>
/// Config data to upload to GP Logic
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct GpLogicConfigData
{
    /// <summary>
    /// Logic mode
    /// </summary>
    public GpLogicMode LogicMode;
    /// <summary>
    /// Config flags
    /// </summary>
    public GpLogicConfigFlags Config;
    /// <summary>
    /// Output channel
    /// </summary>
    public ushort OutputChannelId;
    /// <summary>
    /// Delay in ms before output turns on when logic result is true
    /// </summary>
    public ushort OnDelay;
    /// <summary>
    /// Delay in ms before output turns off when logic result is false
    /// </summary>
    public ushort OffDelay;
    /// <summary>
    /// Logic Set Definitions (4)
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public GpLogicSet[] LogicSets;
}

/// <summary>
/// GP Logic config flags
/// </summary>
public enum GpLogicConfigFlags : byte
{
    /// <summary>
    /// Flag 0: 1: Invert output
    /// </summary>
    gplInvert = 1,
    /// <summary>
    /// Flag 1: 1: Active High, 0: Active Low
    /// </summary>
    gplActiveHigh = 1 << 1
}

/// <summary>
/// GP Logic modes
/// </summary>
[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum GpLogicMode : byte
{
    /// <summary>
    /// A Only
    /// </summary>
    [Description("A Only")]
    Aonly,
    /// <summary>
    /// A and B
    /// </summary>
    [Description("A and B")]
    AandB,
    /// <summary>
    /// A or B
    /// </summary>
    [Description("A or B")]
    AorB,
    /// <summary>
    /// A and B and C
    /// </summary>
    [Description("A and B and C")]
    AandBandC,
    /// <summary>
    /// (A and B) or C
    /// </summary>
    [Description("(A and B) or C")]
    _AandB_orC,
    /// <summary>
    /// A and (B or C)
    /// </summary>
    [Description("A and (B or C)")]
    Aand_BorC_,
    /// <summary>
    /// A or B or C
    /// </summary>
    [Description("A or B or C")]
    AorBorC,
    /// <summary>
    /// (A or B) or C
    /// </summary>
    [Description("(A or B) or C")]
    _AorB_orC,
    /// <summary>
    /// A and B and C and D
    /// </summary>
    [Description("A and B and C and D")]
    AandBandCandD,
    /// <summary>
    /// (A and B and C) or D
    /// </summary>
    [Description("(A and B and C) or D")]
    _AandBandC_orD,
    /// <summary>
    /// (A and B) or (C and D)
    /// </summary>
    [Description("(A and B) or (C and D)")]
    _AandB_or_CandD_,
    /// <summary>
    /// A and B and (C or D)
    /// </summary>
    [Description("A and B and (C or D)")]
    AandBand_CorD_,
    /// <summary>
    /// (A and B) and (C or D)
    /// </summary>
    [Description("(A and B) and (C or D)")]
    _AandB_and_CorD_,
    /// <summary>
    /// (A or B) and (C or D)
    /// </summary>
    [Description("(A or B) and (C or D)")]
    _AorB_and_CorD_,
    /// <summary>
    /// A and (B or C or D)
    /// </summary>
    [Description("A and (B or C or D)")]
    Aand_BorCorD_,
    /// <summary>
    /// A or B or C or D
    /// </summary>
    [Description("A or B or C or D")]
    AorBorCorD
}

/// <summary>
/// Logic operator
/// </summary>
[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum GpLogicOperator : byte
{
    /// <summary>
    /// <
    /// </summary>
    [Description("<")]
    LessThan = 0,
    /// <summary>
    /// <=
    /// </summary>
    [Description("<=")]
    LessThanOrEqualTo = 1,
    /// <summary>
    /// ==
    /// </summary>
    [Description("==")]
    EqualTo = 2,
    /// <summary>
    /// !=
    /// </summary>
    [Description("!=")]
    NotEqualTo = 3,
    /// <summary>
    /// >=
    /// </summary>
    [Description(">=")]
    GreaterThanOrEqualTo = 4,
    /// <summary>
    /// >
    /// </summary>
    [Description(">")]
    GreaterThan = 5,    
}

/// <summary>
/// Options for matching the gate conditions
/// </summary>
public enum GpLogicOperatorOptions : byte
{
    /// <summary>
    /// Compare channel to static value
    /// </summary>
    CompareStatic = 0,
    /// <summary>
    /// Compare channel to channel
    /// </summary>
    CompareChannel = 1,
}

/// <summary>
/// Individual logic set
/// </summary>
public struct GpLogicSet
{
    /// <summary>
    /// Channel
    /// </summary>
    public ushort ChannelId;
    /// <summary>
    /// Operator
    /// </summary>
    public GpLogicOperator Operator;
    /// <summary>
    /// Operator Options
    /// </summary>
    public GpLogicOperatorOptions Options;
    /// <summary>
    /// Static compare value (ignored if channel mode set)
    /// </summary>
    public float CompareValue;
}

/// <summary>
/// Index for the logic sets
/// </summary>
public enum GpLogicSetIndex
{
    /// <summary>
    /// A
    /// </summary>
    A = 0,
    /// <summary>
    /// B
    /// </summary>
    B = 1,
    /// <summary>
    /// C
    /// </summary>
    C = 2,
    /// <summary>
    /// D
    /// </summary>
    D = 3
}
