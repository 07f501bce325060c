using Valvario.Common;

namespace CyreZa.Core;

/// <summary>
/// Span-based counterpart of <see cref="InputExtensions.ToFormattedRoundedString"/> for display
/// strings refreshed many times a second.
/// </summary>
public static class DoubleFormatExtensions
{
    /// <summary>
    /// Rounds to the given decimals and writes the value with exactly that many decimals and at
    /// least leadingZeroes integer digits. Returns false when the destination is too short.
    /// </summary>
    public static bool TryFormatString(this double value, Span<char> destination, out int charsWritten, int decimals = 0, int leadingZeroes = 1)
    {
        string format = new string('0', leadingZeroes) + "." + new string('0', decimals);

        return Math.Round(value, decimals).TryFormat(destination, out charsWritten, format);
    }
}
