using Prism.Mvvm;

namespace CyreZa.Core
{
    /// <summary>
    /// Raw value bounds with a display precision; Min and Max are in raw units, not scaled ones.
    /// </summary>
    public class RangeInfo
    {
        /// <summary>
        /// The minimum (raw) value this item can be
        /// </summary>
        public double Min { get; set; }

        /// <summary>
        /// The maximum (raw) value this item can be
        /// </summary>
        public double Max { get; set; }

        /// <summary>
        /// The number of decimal places this item can be displayed with
        /// </summary>
        public int Digits { get; set; }
    }
}
