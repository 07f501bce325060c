namespace CyreZa.Core;

/// <summary>
///     A class used to define different markers to be placed while logging or viewing logged data.
/// </summary>
public class LogMarker
{
    /// <summary>
    ///     Initializes a new instance of the <see cref="LogMarker" /> class.
    /// </summary>
    public LogMarker()
    {
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="LogMarker" /> class.
    /// </summary>
    /// <param name="time">The time to place a marker.</param>
    /// <param name="marker">The marker type to place.</param>
    public LogMarker(float time, LogMarkers marker)
    {
        // Time is in ms, to match the logged series times.
        Time = time;
        Marker = marker;
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="LogMarker" /> class.
    /// </summary>
    /// <param name="time">The time to place a marker.</param>
    /// <param name="markerType">The marker type to place.</param>
    public LogMarker(float time, int markerType)
    {
        Time = time;
        // Any int is accepted; a value that matches no LogMarkers member is kept as is without
        // checking.
        Marker = (LogMarkers)markerType;
    }

    /// <summary>
    ///     The time that the marker was placed in ms.
    /// </summary>
    public float Time { get; set; }

    /// <summary>
    ///     The type of marker that was placed.
    /// </summary>
    public LogMarkers Marker { get; set; }
}
