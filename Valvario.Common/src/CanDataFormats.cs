/*
 * Value formats with display text. Values run 0, 1, 2 in declaration order, so reordering the
 * members changes their stored numbers.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CanDataFormats
{
    [Description("Unsigned")]
    UnsignedInt,
    [Description("Signed")]
    SignedInt,
    [Description("Float 32")]
    Float,
}
