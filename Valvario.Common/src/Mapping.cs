using System.Diagnostics.CodeAnalysis;

namespace Valvario.Common
{
    /// <summary>
    /// Linear interpolation helpers, and table lookups over breakpoints in ascending order.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class Mapping
    {
        /// <summary>
        /// Integer division truncates toward zero, and an intermediate product can overflow.
        /// Example: x 5 between (0,0) and (10,3) gives 15 / 10 = 1.
        /// </summary>
        public static int Interpolate1D(int x, int x0, int x1, int y0, int y1)
        {
            if (x1 == x0) return y0; // Handle the case where x0 == x1 to avoid division by zero

            // Calculate the interpolated y value
            int y = (x - x0) * (y1 - y0) / (x1 - x0) + y0;

            return y;
        }
        /// <summary>
        /// Extrapolates linearly when x lies outside x0..x1; there is no clamping.
        /// </summary>
        public static float Interpolate1D(float x, float x0, float x1, float y0, float y1)
        {
            if (x1 == x0) return y0; // Handle the case where x0 == x1 to avoid division by zero

            // Calculate the interpolated y value
            float y = (x - x0) * (y1 - y0) / (x1 - x0) + y0;

            return y;
        }

        public static double Interpolate1D(double x, double x0, double x1, double y0, double y1)
        {
            if (x1 == x0) return y0; // Handle the case where x0 == x1 to avoid division by zero

            // Calculate the interpolated y value
            double y = (x - x0) * (y1 - y0) / (x1 - x0) + y0;

            return y;
        }

        /// <summary>
        /// input must be sorted ascending, and output pairs index-wise with it. Values outside the
        /// table clamp to the end outputs. An empty span, or a size of 0 or less, throws on the
        /// index.
        /// </summary>
        public static double Interpolate2D(double val, Span<double> input, Span<double> output, int size)
        {
            int i;

            // Prepare size bounds
            if (size > input.Length)
            {
                size = input.Length;
            }

            if (size > output.Length)
            {
                size = output.Length;
            }

            // Handle cases where val is outside the range of the arrays
            if (val <= input[0])
            {
                return output[0];
            }

            if (val >= input[size - 1])
            {
                return output[size - 1];
            }

            // Find the interval [input[i-1], input[i]] that val belongs to
            for (i = 1; i < size - 1; i++)
            {
                if (val <= input[i])
                {
                    break;
                }
            }

            // An exact hit returns the table value without interpolating.
            if (val == input[i])
            {
                return output[i];
            }

            // Call the Interpolate1D function to interpolate between input[i-1] and input[i]
            return Interpolate1D(val, input[i-1], input[i], output[i - 1], output[i]);
        }

        /// <summary>
        /// Same rules as Interpolate2D for float tables.
        /// </summary>
        public static float InterpolateFloat2D(float val, Span<float> input, Span<float> output, int size)
        {
            int i;

            // Prepare size bounds
            if (size > input.Length)
            {
                size = input.Length;
            }

            if (size > output.Length)
            {
                size = output.Length;
            }

            // Handle cases where val is outside the range of the arrays
            if (val <= input[0])
            {
                return output[0];
            }

            if (val >= input[size - 1])
            {
                return output[size - 1];
            }

            // Find the interval [input[i-1], input[i]] that val belongs to
            for (i = 1; i < size - 1; i++)
            {
                if (val <= input[i])
                {
                    break;
                }
            }

            if (val == input[i])
            {
                return output[i];
            }

            // Call the Interpolate1D function to interpolate between input[i-1] and input[i]
            return Interpolate1D(val, input[i - 1], input[i], output[i - 1], output[i]);
        }

        /// <summary>
        /// Same algorithm as Interpolate2D.
        /// </summary>
        public static double InterpolateDouble2D(double val, Span<double> input, Span<double> output, int size)
        {
            int i;

            // Prepare size bounds
            if (size > input.Length)
            {
                size = input.Length;
            }

            if (size > output.Length)
            {
                size = output.Length;
            }

            // Handle cases where val is outside the range of the arrays
            if (val <= input[0])
            {
                return output[0];
            }

            if (val >= input[size - 1])
            {
                return output[size - 1];
            }

            // Find the interval [input[i-1], input[i]] that val belongs to
            for (i = 1; i < size - 1; i++)
            {
                if (val <= input[i])
                {
                    break;
                }
            }

            if (val == input[i])
            {
                return output[i];
            }

            // Call the Interpolate1D function to interpolate between input[i-1] and input[i]
            return Interpolate1D(val, input[i - 1], input[i], output[i - 1], output[i]);
        }

    }
}
