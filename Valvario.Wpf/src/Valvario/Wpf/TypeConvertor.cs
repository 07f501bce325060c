/*
 * Holds two WPF value converters. One turns a hex color string into a Color, with White for
 * unusable input, and converts back to text. The other turns a comma-separated string into a
 * Thickness and works in one direction only.
 */
using Valvario.Common;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Valvario.Wpf
{
    public class StringToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType != typeof(Color))
                throw new InvalidOperationException("The target must be a Color");
            // The cast throws for a non-string value; a null string reaches StringToColor.
            string str = (string)value;
            return StringToColor(str);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType != typeof(string))
                throw new InvalidOperationException("The target must be a String");
            // For an ordinary Color this yields a #AARRGGBB string, which StringToColor accepts
            // unchanged.
            return ((Color)value).ToString();
        }
        public static Color StringToColor(string colour)
        {
            Color returnColour = Colors.White;

            if (!colour.HasData()) return returnColour;
            // Missing "#" is added, so "a1b2c3" and "#a1b2c3" read the same.
            if (!colour.Substring(0, 1).Contains("#"))
                colour = colour.Insert(0, "#");

            // Short forms get a "0" before each digit. "#abc" becomes "#0a0b0c" and then
            // "#FF0a0b0c", so each digit becomes the low nibble of its channel.
            if (colour.Length < 5)
            {
                colour = colour.Insert(1, "0");     //  #a00
                colour = colour.Insert(3, "0");     //  #a00a0
                colour = colour.Insert(5, "0");     //  #a00a00
            }
            if (colour.Length < 8)
                colour = colour.Insert(1, "FF");    //  #FFa00a00

            try
            {
                returnColour = (Color)ColorConverter.ConvertFromString(colour);
            }
            catch
            {
                // Any string ColorConverter rejects gives White. For example, "Red" is padded to
                // "#FF0R0e0d", which fails to parse.
                returnColour = Colors.White;
            }

            return returnColour;
        }
    }

    public class StringToThicknessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType != typeof(Thickness))
                throw new InvalidOperationException("The target must be a Thickness");
            string str = (string)value;
            Thickness thickness;
            // Strings longer than one character are split on commas and each part is parsed with
            // double.Parse in the current culture.
            if (str.Length > 1)
            {
                double[] values = Array.ConvertAll<string, double>(str.Split(',', StringSplitOptions.None), (str) =>
                {
                    return double.Parse(str);
                });
                // Exactly four values map to left, top, right and bottom. Any other count uses
                // only the first value on all sides, so "2,4" gives 2 everywhere and "10" gives
                // 10.
                if (values.Length == 4)
                    thickness = new Thickness(values[0], values[1], values[2], values[3]);
                else
                    thickness = new Thickness(values[0]);
            }
            else
            {
                // A single character is parsed directly; an empty string makes double.Parse throw.
                double val = double.Parse(str);
                thickness = new Thickness(val);
            }

            return thickness;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the string-to-Thickness direction is supported, so bindings using this
            // converter must be one-way.
            throw new NotSupportedException();
        }
    }

}
