/*
 * Finds the minimum and maximum of an int or double span, a 2-D double array, or one
 * first-dimension slice of a 3-D int or double array. Results start at the opposite extremes, so
 * empty input returns min = MaxValue and max = MinValue for int, or min = +∞ and max = -∞ for
 * double. Comparisons with NaN are always false, so a NaN element never becomes min or max.
 */
namespace Valvario.Common
{
    public static class MathHelper
    {
        /// <summary>
        /// The two checks are separate rather than else-if, so a single element sets both values.
        /// For example, {7} gives min = max = 7.
        /// </summary>
        public static void GetMinMax(Span<int> intSpan, out int min, out int max)
        {
            min = int.MaxValue;
            max = int.MinValue;
            for (int i = 0; i < intSpan.Length; i++)
            {
                if (intSpan[i] < min)
                    min = intSpan[i];

                if (intSpan[i] > max)
                    max = intSpan[i];
            }
        }

        public static void GetMinMax(Span<double> dblSpan, out double min, out double max)
        {
            min = double.PositiveInfinity;
            max = double.NegativeInfinity;
            for (int i = 0; i < dblSpan.Length; i++)
            {
                if (dblSpan[i] < min)
                    min = dblSpan[i];

                if (dblSpan[i] > max)
                    max = dblSpan[i];
            }
        }

        public static void GetMinMax(double[,] arr, out double min, out double max)
        {
            min = double.PositiveInfinity;
            max = double.NegativeInfinity;

            for (int x = 0; x < arr.GetLength(0); x++)
            {
                for (int y = 0; y < arr.GetLength(1); y++)
                {
                    if (arr[x, y] < min)
                        min = arr[x, y];
                    if (arr[x, y] > max)
                        max = arr[x, y];
                }
            }

        }

        /// <summary>
        /// zPos picks the slice on dimension 0, and x and y walk dimensions 1 and 2. An
        /// out-of-range zPos throws IndexOutOfRangeException when the slice is non-empty.
        /// </summary>
        public static void GetMinMax(int[,,] arr, int zPos, out int min, out int max)
        {
            min = int.MaxValue;
            max = int.MinValue;

            for (int x = 0; x < arr.GetLength(1); x++)
            {
                for (int y = 0; y < arr.GetLength(2); y++)
                {
                    if (arr[zPos, x, y] < min)
                        min = arr[zPos, x, y];
                    if (arr[zPos, x, y] > max)
                        max = arr[zPos, x, y];
                }
            }

        }

        public static void GetMinMax(double[,,] arr, int zPos, out double min, out double max)
        {
            min = double.PositiveInfinity;
            max = double.NegativeInfinity;

            for (int x = 0; x < arr.GetLength(1); x++)
            {
                for (int y = 0; y < arr.GetLength(2); y++)
                {
                    if (arr[zPos, x, y] < min)
                        min = arr[zPos, x, y];
                    if (arr[zPos, x, y] > max)
                        max = arr[zPos, x, y];
                }
            }

        }
    }
}
