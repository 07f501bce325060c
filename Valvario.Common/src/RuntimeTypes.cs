/*
 * Runtime value types. Base is 0 and is followed by the integer, float, bit and bit-field kinds.
 */
namespace Valvario.Common;

public enum RuntimeTypes
{
    Base,
    Int8,
    UInt8,
    Int16,
    UInt16,
    Int32,
    UInt32,
    Float32,
    Bit,
    BitField
}
