/*
 * Value types. None is -1, so UInt8 starts at 0 and the rest count up from there.
 */
namespace Valvario.Common;

public enum DataTypes
{
    None = -1,
    UInt8,
    Int16,
    UInt16,
    Int32,
    UInt32,
    Float32,
    Double64,
    Int64,
    UInt64
}
