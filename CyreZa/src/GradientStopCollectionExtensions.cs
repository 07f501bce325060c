using System;
using System.Linq;
using System.Windows.Media;

namespace CyreZa;

/// <summary>
/// Static extensions for gradient stop collections.
/// </summary>
public static class GradientStopCollectionExtensions
{
    /// <summary>
    /// Gets the colour at an offset of the gradient, blended linearly between the two stops around
    /// it; offsets before the first stop or after the last take that stop's colour.
    /// </summary>
    /// <param name="stops">Stops of the gradient, in any order.</param>
    /// <param name="offset">Position on the gradient, normally 0 to 1.</param>
    public static Color GetRelativeColor(this GradientStopCollection stops, double offset)
    {
        if (stops == null || stops.Count == 0)
        {
            return Colors.Transparent;
        }

        var sorted = stops.OrderBy(s => s.Offset).ToList();
        if (offset <= sorted[0].Offset)
        {
            return sorted[0].Color;
        }

        for (int i = 1; i < sorted.Count; i++)
        {
            var upper = sorted[i];
            if (offset <= upper.Offset)
            {
                var lower = sorted[i - 1];
                double span = upper.Offset - lower.Offset;
                double t = span > 0 ? (offset - lower.Offset) / span : 1;
                return Color.FromArgb(
                    Blend(lower.Color.A, upper.Color.A, t),
                    Blend(lower.Color.R, upper.Color.R, t),
                    Blend(lower.Color.G, upper.Color.G, t),
                    Blend(lower.Color.B, upper.Color.B, t));
            }
        }

        return sorted[sorted.Count - 1].Color;
    }

    private static byte Blend(byte from, byte to, double t)
    {
        return (byte)Math.Round(from + (to - from) * t);
    }
}
