/*
 * Round-trips one standard CAN frame through the Kvaser adapter singleton. The constructor
 * subscribes to its receive event. The handler decodes each incoming message into _frame and sets
 * the wait handle. The test sends a frame, waits for it, then checks the decoded fields and the
 * transmit count. Dispose unsubscribes, shuts the adapter down and disposes the last decoded
 * frame.
 */
using Kvaser.CanLib;
using Valvario.CAN;
using Valvario.Common;

namespace CyreZa.Tests;

[Collection("App")]
public class CanKvaserTests : IDisposable
{
    private readonly KvaserCan _kvaser = KvaserCan.GetInstance();
    private ICanMessage? _frame;
    private readonly ManualResetEventSlim _received = new();

    public CanKvaserTests() => _kvaser.NewCanMessageReceived += OnReceived;

    public void Dispose()
    {
        _kvaser.NewCanMessageReceived -= OnReceived;
        _kvaser.Shutdown();
        _frame?.Dispose();
    }

    private void OnReceived(object? sender, ICanData data)
    {
        _frame = CANFrameBase.CreateFrom(data);
        _received.Set();
    }

    [Fact]
    public void WrittenFrameComesBackDecoded()
    {
        // A handle opened on the channel before the adapter's, and closed again, leaves the
        // adapter's own handle numbered other than 0.
        int other = Canlib.canOpenChannel(0, 0);
        Assert.True(_kvaser.Init());
        Assert.True(_kvaser.Connect());
        Canlib.canClose(other);

        Assert.True(CanDataStd.SendFrame(_kvaser, 0x123, 2, new byte[] { 0xAB, 0xCD }));

        // Wait returns false if no frame arrives within 2000 ms, so the test fails here before
        // _frame is dereferenced.
        Assert.True(_received.Wait(2000));
        Assert.Equal(0x123, _frame!.ID);
        Assert.Equal(CanIdentifierTypes.Standard, _frame.IdType);
        Assert.Equal(2, _frame.DLC);
        Assert.Equal(new byte[] { 0xAB, 0xCD }, _frame.Bytes[..2]);
        Assert.Equal(1, _kvaser.TxCount);
    }
}
