/*
 * A base for bindable objects that implements INotifyPropertyChanged. SetProperty assigns a field
 * and raises PropertyChanged only when the value actually changes, and CallerMemberName fills in
 * the property name automatically. The blankable helpers treat one default value as blank.
 * GetBlankableString shows it as an empty string, and SetDefaultableValue turns empty input back
 * into that default.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Valvario.Common.MVVM
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged = null;

        /// <summary>
        /// Virtual, so subclasses can add work to every notification. With no subscribers the
        /// null-conditional invoke does nothing.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        }

        /// <summary>
        /// Returns true only when the value changed and the event was raised. Comparison uses the
        /// default equality comparer, so for double two NaN values count as equal and raise
        /// nothing.
        /// </summary>
        protected bool SetProperty<T>(ref T? field, T? value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;

            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Raises the event without assigning anything. This is useful for computed properties, or
        /// for another property when its name is passed explicitly.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        {
            OnPropertyChanged(propertyName);
        }

        [ExcludeFromCodeCoverage]
        protected static string GetBlankableString(int value, int defaultValue, string? stringFormat = null)
        {
            if (value == defaultValue)
                return "";

            if (stringFormat != null)
                return value.ToString(stringFormat);

            return value.ToString();
        }

        [ExcludeFromCodeCoverage]
        protected static string GetBlankableString(long value, long defaultValue, string? stringFormat = null)
        {
            if (value == defaultValue)
                return "";

            if (stringFormat != null)
                return value.ToString(stringFormat);

            return value.ToString();
        }

        [ExcludeFromCodeCoverage]
        protected static string GetBlankableString(double value, double defaultValue, string? stringFormat = null)
        {
            // Uses ==, so a NaN default never blanks anything, because NaN == NaN is false.
            if (value == defaultValue)
                return "";

            if (stringFormat != null)
                return value.ToString(stringFormat);

            return value.ToString();
        }

        [ExcludeFromCodeCoverage]
        protected void SetDefaultableValue(string valueString, ref int backingField, int defaultValue, [CallerMemberName] string? propertyName = null)
        {
            if (string.IsNullOrEmpty(valueString))
            {
                SetProperty(ref backingField, defaultValue, propertyName);
                return;
            }

            if (int.TryParse(valueString, out int setValue))
            {
                SetProperty(ref backingField, setValue, propertyName);
            }
        }

        [ExcludeFromCodeCoverage]
        protected void SetDefaultableValue(string valueString, ref long backingField, long defaultValue, [CallerMemberName] string? propertyName = null)
        {
            if (string.IsNullOrEmpty(valueString))
            {
                SetProperty(ref backingField, defaultValue, propertyName);
                return;
            }

            if (long.TryParse(valueString, out long setValue))
            {
                SetProperty(ref backingField, setValue, propertyName);
            }
        }

        [ExcludeFromCodeCoverage]
        protected void SetDefaultableValue(string valueString, ref double backingField, double defaultValue, [CallerMemberName] string? propertyName = null)
        {
            if (string.IsNullOrEmpty(valueString))
            {
                SetProperty(ref backingField, defaultValue, propertyName);
                return;
            }

            // double.TryParse uses the current culture, so the accepted decimal separator depends
            // on that culture.
            if (double.TryParse(valueString, out double setValue))
            {
                SetProperty(ref backingField, setValue, propertyName);
            }
        }
    }
}
