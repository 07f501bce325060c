namespace CyreZa.Core;

/// <summary>
/// Decodes the header of a comms packet.
/// </summary>
public interface ICommsHeaderDecoder
{
    /// <summary>
    /// Number of bytes the header methods expect to receive.
    /// </summary>
    int HeaderLength { get; }

    /// <summary>
    /// Check this first, before reading the data length.
    /// </summary>
    bool HeaderIsValid(Span<byte> headerBytes);

    /// <summary>
    /// Gives the length of the payload that follows the header.
    /// </summary>
    int GetDataLength(Span<byte> headerBytes);
}
