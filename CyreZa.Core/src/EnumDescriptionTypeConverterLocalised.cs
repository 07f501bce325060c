/*
 * Shows enum values as localized text. The DescriptionAttribute text is used, or the member name
 * if that is missing or empty. Spaces are removed to form the lookup key, and the original text is
 * passed as well. A null value, or one whose ToString names no field (such as a combined flags
 * value like "A, B"), gives an empty string. Other target types go to the base converter.
 */
using Valvario.Common;
using CyreZa.Core.Languages;
using System.ComponentModel;

namespace CyreZa.Core
{
    public class EnumDescriptionTypeConverterLocalised : EnumConverter
    {
        public EnumDescriptionTypeConverterLocalised(Type type)
            : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value != null)
                {
                    var fi = value.GetType().GetField(value.ToString());
                    if (fi != null)
                    {
                        var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                        var description = ((attributes.Length > 0) && (!string.IsNullOrEmpty(attributes[0].Description)))
                           ? attributes[0].Description
                           : value.ToString();

                        return Language.FindEnumDescriptionString(description.RemoveSpaces(), description);
                    }
                }

                return string.Empty;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
