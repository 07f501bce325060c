// Stands in for SciChart.Data (SciChart.Data.Model, SciChart.Data.Numerics): value ranges used by
// axes and chart view models, and the resampling mode. Written from the callers.
namespace SciChart.Data.Model
{
    /// <summary>
    /// A range whose limits can be set as doubles.
    /// </summary>
    public interface IRange
    {
        /// <summary>Sets both limits.</summary>
        void SetMinMax(double min, double max);
    }

    /// <summary>
    /// A range between two values of one type. Two ranges are equal when both limits are.
    /// </summary>
    public abstract class Range<T> : IRange
    {
        /// <summary>Creates a range with default limits.</summary>
        protected Range()
        {
        }

        /// <summary>Creates a range with the given limits.</summary>
        protected Range(T min, T max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>The lower limit.</summary>
        public T Min { get; set; }

        /// <summary>The upper limit.</summary>
        public T Max { get; set; }

        /// <summary>Sets both limits.</summary>
        public abstract void SetMinMax(double min, double max);

        /// <inheritdoc/>
        public override bool Equals(object? obj)
        {
            return obj is Range<T> other && GetType() == other.GetType()
                && EqualityComparer<T>.Default.Equals(Min, other.Min)
                && EqualityComparer<T>.Default.Equals(Max, other.Max);
        }

        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(Min, Max);
    }

    /// <summary>
    /// A range of doubles.
    /// </summary>
    public class DoubleRange : Range<double>
    {
        /// <summary>Creates the range 0..0.</summary>
        public DoubleRange()
        {
        }

        /// <summary>Creates the range min..max.</summary>
        public DoubleRange(double min, double max) : base(min, max)
        {
        }

        /// <summary>Max minus Min.</summary>
        public double Diff => Max - Min;

        /// <summary>A copy of this range, so changing it leaves this one as it is.</summary>
        public DoubleRange AsDoubleRange() => new DoubleRange(Min, Max);

        /// <inheritdoc/>
        public override void SetMinMax(double min, double max)
        {
            Min = min;
            Max = max;
        }
    }
}

namespace SciChart.Data.Numerics
{
    /// <summary>
    /// How a series is thinned before it is drawn. Nothing is drawn here, so it is kept as a setting.
    /// </summary>
    public enum ResamplingMode
    {
        /// <summary>Keeps the minimum and maximum of each pixel column.</summary>
        MinMax,
    }
}
