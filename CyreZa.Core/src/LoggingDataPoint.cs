namespace CyreZa.Core;

/// <summary>
///     A data point with a time and a value attached to it.
/// </summary>
public class LoggingDataPoint
{
    /// <summary>
    ///     Initializes a new instance of the <see cref="LoggingDataPoint" /> class.
    /// </summary>
    /// <param name="time">The time value in ms.</param>
    /// <param name="value">The Y value.</param>
    public LoggingDataPoint(float time, float value)
    {
        // Time is in ms, as LogMarker uses.
        TimeX = time;
        ValueY = value;
    }

    /// <summary>
    ///     Gets the time or x value associated with the y value.
    /// </summary>
    public float TimeX { get; private set; }

    /// <summary>
    ///     Gets the Y value of this point.
    /// </summary>
    public float ValueY { get; private set; }
}
