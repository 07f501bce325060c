/*
 * Blends an old and a new value by percentage. filter, limited by LimitToRange(0, 99.9999), is the
 * weight kept from the old value. For example, old 10, new 20 and filter 75 give 12.5, and an
 * infinite result gives 0.
 */
using System.Diagnostics.CodeAnalysis;

namespace Valvario.Common
{
    [ExcludeFromCodeCoverage]
    public static class Filtering
    {
        public static double LowPass(double oldVal, double newVal, double filter)
        {
            double f = filter.LimitToRange(0, 99.9999);

            double res = ((oldVal * f) + (newVal * (100 - f)));

            if (res == 0 || double.IsInfinity(res))
                return 0;

            return res / 100;
        }
    }


}
