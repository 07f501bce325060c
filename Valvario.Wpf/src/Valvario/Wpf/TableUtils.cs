/*
 * Provides color helpers for tables. One blends two colors linearly between two positions, one
 * maps a value onto evenly spaced color stops, and one picks dark or light text for a background
 * by its luminance.
 */
using Valvario.Common;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Valvario.Wpf
{
    public static class TableUtils
    {
        static public Color InterpolateColor(double x, double x0, double x1, Color c0, Color c1)
        {
            // Equal positions return the start color, which avoids a zero-width interpolation.
            if (x1 == x0)
                return c0;
            double R, G, B;

            R = Mapping.Interpolate1D(x, x0, x1, c0.R, c1.R);
            G = Mapping.Interpolate1D(x, x0, x1, c0.G, c1.G);
            B = Mapping.Interpolate1D(x, x0, x1, c0.B, c1.B);
            // The byte casts truncate each channel's fraction, and FromRgb yields an opaque color,
            // so any alpha in c0 or c1 is dropped.
            return Color.FromRgb((byte)R, (byte)G, (byte)B);
        }
        /// <summary>
        /// rangeHigh comes before rangeLow in the parameter list. Values at or below rangeLow give
        /// the first color, and values above rangeHigh fall through to black.
        /// </summary>
        static public Color ScaleColor(double value, double rangeHigh, double rangeLow, List<Color> colors)
        {
            if (colors.Count == 0)
                return Colors.Black;
            if (colors.Count == 1 || value <= rangeLow)
                return colors.First();
            int numStages = colors.Count;
            double diff = (rangeHigh - rangeLow);
            // The stops are evenly spaced. With 3 colors over 0 to 100 the step is 50; for 75, s=1
            // gives v1=50 and the loop continues, then s=2 gives v1=100, so the value is blended
            // halfway between colors[1] and colors[2].
            double step = diff / (numStages - 1);

            for (int s = 1; s < numStages; s++)
            {
                double v1 = rangeLow + (step * s);
                if (!(value > v1))
                {
                    double v0 = rangeLow + (step * (s - 1));
                    return InterpolateColor(value, v0, v1, colors[s - 1], colors[s]);
                }
            }

            return Colors.Black;
        }
        
        static public Color TextColorForBackgroundColor(Color backgroundColor)
        {
            return TextColorForBackgroundColor(backgroundColor, Colors.Black, Colors.White);
        }

        static public Color TextColorForBackgroundColor(Color backgroundColor, Color darkColor, Color lightColor)
        {
            // Compute luminance
            double red = backgroundColor.R;
            double green = backgroundColor.G;
            double blue = backgroundColor.B;

            red /= 255.0; green /= 255.0; blue /= 255.0;
            // Weights the channels by 0.2126, 0.7152 and 0.0722 on the 0 to 1 channel values. Pure
            // green (0,255,0) scores 0.7152 and gets darkColor, while pure red scores 0.2126 and
            // gets lightColor.
            var luminance = 0.2126 * red + 0.7152 * green + 0.0722 * blue;

            if (luminance >= 0.5) // Bright background use black text
                return darkColor;

            return lightColor; // Dark background use white text
        }

    }
}
