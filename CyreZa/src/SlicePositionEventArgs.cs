namespace CyreZa;

/// <summary>
/// Slice position event args.
/// </summary>
public class SlicePositionEventArgs : EventArgs
{
  /// <summary>
  /// Gets or sets whether handled.
  /// </summary>
  public bool Handled { get; set; }

  /// <summary>
  /// New slice position.
  /// </summary>
  public double NewPosition { get; private set; }

  /// <summary>
  /// Initializes a new instance of the <see cref="SlicePositionEventArgs"/> class.
  /// </summary>
  /// <param name="newPosition"></param>
  public SlicePositionEventArgs (double newPosition)
  {
    // Handled always starts false; handlers set it to show the change has been dealt with.
    NewPosition = newPosition;
    Handled = false;
  }
}
