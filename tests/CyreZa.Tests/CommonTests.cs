/*
 * Tests for the shared logging and compression helpers. ListLogger keeps each message and level in
 * a queue, so the first test can check which entries a BaseAppLoggerFactory set to Critical passes
 * on and which one it raises through NewLog. The second test feeds a hand-built run-length block
 * to StreamCompression.Decompress and checks the good, corrupted and too-short cases.
 */
using System.Collections.Concurrent;
using Valvario.Common;
using Valvario.Common.Comms;

namespace CyreZa.Tests;

/// <summary>
/// Logger that keeps what it is given, for tests that check what the project logs.
/// </summary>
internal sealed class ListLogger : IAppLogger
{
    /// <summary>
    /// A concurrent queue, so entries logged from any thread can still be read afterwards.
    /// </summary>
    public ConcurrentQueue<(string Message, LogLevel Level)> Entries { get; } = new();
    public AppLoggerTypes LoggerType => AppLoggerTypes.Debug;
    public LogOutputLevel LoggingLevel { get; set; }
    public bool IncludeTrace { get; set; }
    /// <summary>
    /// Exception and trace text are dropped; only message and level are kept.
    /// </summary>
    public void Log(string message, string exception, string trace, LogLevel level) => Entries.Enqueue((message, level));
}

public class CommonTests
{
    [Fact]
    public void LoggerFactoryDeliversMessagesAtOrAboveOutputLevel()
    {
        var logger = new ListLogger();
        var factory = new BaseAppLoggerFactory(new IAppLogger[] { logger }) { LogOutputLevel = LogOutputLevel.Critical };
        string? raised = null;
        factory.NewLog += entry => raised = entry.message;

        factory.Log("dropped", LogLevel.Informative);
        factory.Log("kept", LogLevel.Warning);

        Assert.Contains(("kept", LogLevel.Warning), logger.Entries);
        Assert.DoesNotContain(logger.Entries, e => e.Message == "dropped");
        Assert.Equal("kept", raised);
    }

    [Fact]
    public void DecompressesRunLengthBlockAndChecksIt()
    {
        // Header: 8 bytes out, checksum 8 ^ 0xAAAAAAAA ^ 0x030201AA; then 5 x 0xAA and 3 literal bytes.
        byte[] block = { 8, 0, 0, 0, 0x08, 0xAB, 0xA8, 0xA9, 0x85, 0xAA, 0x03, 0x01, 0x02, 0x03 };
        var output = new byte[16];

        Assert.Equal(StreamCompression.CompressionResult.Ok, StreamCompression.Decompress(block, output, out int size, true));
        Assert.Equal(new byte[] { 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 1, 2, 3 }, output[..size]);

        // Toggling one bit of the header byte at index 4 makes the check fail with DataError.
        block[4] ^= 1;
        Assert.Equal(StreamCompression.CompressionResult.DataError, StreamCompression.Decompress(block, output, out _, true));
        // A block cut to five bytes reports NotCompressed, and size comes back as the input
        // length, 5.
        Assert.Equal(StreamCompression.CompressionResult.NotCompressed, StreamCompression.Decompress(block[..5], output, out size, true));
        Assert.Equal(5, size);
    }
}
