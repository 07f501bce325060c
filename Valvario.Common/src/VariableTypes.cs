/*
 * Numbers variable kinds in bands: None -1, primitives 0 to 8, Label to String 9 to 11, Script 13,
 * Struct kinds from 20, Table 100, Special 200, NotFound 255.
 */
using System;

namespace Valvario.Common;

public enum VariableTypes
{
    None = -1,

    UInt8 = 0,
    Int16,
    UInt16,
    Int32,
    UInt32,
    Float32,
    Double64,
    Int64,
    UInt64,

    Label,

    CANData,
    String,

    Script = 13,

    Struct = 20,
    InputConfig,
    GpLogicConfig,
    CanParameter,
    LoggingConfig,

    Table = 100,

    Special = 200,
    StoragePool,

    NotFound = 0xFF
}
