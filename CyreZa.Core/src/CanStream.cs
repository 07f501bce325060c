/*
 * Holds a stream's index and its CAN frames, starting empty; STREAM_ID_NONE is 0.
 */
using System.Collections.Generic;

namespace CyreZa.Core;

public class CanStream
{
    public const byte STREAM_ID_NONE = 0;

    public int Index { get; private set; }
    private List<CanFrame> _frames;
    public List<CanFrame> Frames => _frames;

    public CanStream(int index)
    {
        Index = index;
        _frames = [];
    }
}
