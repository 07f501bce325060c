/*
 * An EnumConverter that turns enum values into strings. It uses the [Description] text when that
 * is present and non-empty, and otherwise the member name. Conversions to other types are passed
 * to the base converter, and a null result from the base becomes an empty string.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Valvario.Common
{
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type) : base(type)
        {
        }

        [ExcludeFromCodeCoverage]
        public override object ConvertTo(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value != null)
                {
                    // GetField finds a field only when ToString yields a single member name. An
                    // undefined numeric value or a combination of flags matches no field and gives
                    // an empty string, and so does a null value.
                    FieldInfo? fi = value.GetType().GetField(value.ToString() ?? "");
                    if (fi != null)
                    {
                        var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                        string? returnValue = attributes.Length > 0 && !string.IsNullOrEmpty(attributes[0].Description) ? attributes[0].Description : value.ToString();

                        return returnValue ?? string.Empty;
                    }
                }
                return string.Empty;
            }
            return base.ConvertTo(context, culture, value, destinationType) ?? string.Empty;
        }
    }
}
