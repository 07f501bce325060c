/*
 * Provides the values of an enum type as an Array for XAML bindings such as an ItemsSource. A
 * nullable enum type produces the same values with one extra leading slot.
 */
using System;
using System.Windows.Markup;

namespace Valvario.Wpf
{
    public class EnumBindingSourceExtension : MarkupExtension
    {
        private Type? _enumType;
        public Type? EnumType
        {
            get { return this._enumType; }
            set
            {
                // Validation runs only when the type changes; null is accepted and clears the
                // type, which ProvideValue then rejects.
                if (value != this._enumType)
                {
                    if (null != value)
                    {
                        // Unwrapping Nullable<T> lets a type such as MyEnum? pass the enum check.
                        Type enumType = Nullable.GetUnderlyingType(value) ?? value;
                        if (!enumType.IsEnum)
                            throw new ArgumentException("Type must be for an Enum.");
                    }

                    this._enumType = value;
                }
            }
        }

        public EnumBindingSourceExtension() { }

        public EnumBindingSourceExtension(Type enumType)
        {
            this.EnumType = enumType;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (null == this._enumType)
                throw new InvalidOperationException("The EnumType must be specified.");

            Type actualEnumType = Nullable.GetUnderlyingType(this._enumType) ?? this._enumType;
            Array enumValues = Enum.GetValues(actualEnumType);

            if (actualEnumType == this._enumType)
                return enumValues;

            // For a nullable type the array is one longer and the values are copied starting at
            // index 1, so index 0 keeps the enum's zero value; for an enum {A, B} the result is
            // [zero value, A, B].
            Array tempArray = Array.CreateInstance(actualEnumType, enumValues.Length + 1);
            enumValues.CopyTo(tempArray, 1);
            return tempArray;
        }
    }
}
