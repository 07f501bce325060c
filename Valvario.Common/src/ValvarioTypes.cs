/*
 * Maps each DataTypes member that has a case to a short type-name string, such as Int16 to "s16"
 * and Float32 to "float". Any value without a case gives "dtError" instead of throwing.
 */
using System.Diagnostics.CodeAnalysis;

namespace Valvario.Common
{
    [ExcludeFromCodeCoverage]
    public static class ValvarioTypes
    {
        public static string DataTypeToTypeDef(DataTypes dataType)
        {
            switch (dataType)
            {
                case DataTypes.UInt8: return "u8";
                case DataTypes.Int16: return "s16";
                case DataTypes.UInt16: return "u16";
                case DataTypes.Int32: return "s32";
                case DataTypes.UInt32: return "u32";
                case DataTypes.Int64: return "s64";
                case DataTypes.UInt64: return "u64";
                case DataTypes.Float32: return "float";
                case DataTypes.Double64: return "double";
                default: return "dtError";
            }
        }
    }
}
