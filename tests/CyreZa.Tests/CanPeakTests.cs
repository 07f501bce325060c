using Peak.Can.Basic;
using Peak.Can.Basic.BackwardCompatibility;
using Valvario.CAN;
using Valvario.Common;

namespace CyreZa.Tests;

[Collection("App")]
public class CanPeakTests : IDisposable
{
    private readonly PeakCan _peak = new();

    public void Dispose() => _peak.Shutdown();

    [Fact]
    public void WrittenFrameComesBackDecoded()
    {
        ICanMessage? frame = null;
        using var received = new ManualResetEventSlim();
        _peak.NewCanMessageReceived += (_, data) => { frame = CANFrameBase.CreateFrom(data); received.Set(); };
        // The hardware scan finds the adapter, and the connect after it finds it again.
        Assert.True(_peak.CheckInterfaceIsAvailable() > 0);
        Assert.True(_peak.Init());
        Assert.True(_peak.Connect());

        var message = CanDataStd.RentAndFill(0x18FF1234, 3, new byte[] { 0x11, 0x22, 0x33 })!;
        Assert.True(_peak.SendCanMessage(message));
        CanDataStd.Return(message);

        Assert.True(received.Wait(2000));
        using (frame)
        {
            Assert.Equal(0x18FF1234, frame!.ID);
            Assert.Equal(CanIdentifierTypes.Extended, frame.IdType);
            Assert.Equal(3, frame.DLC);
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33 }, frame.Bytes[..3]);
        }
    }

    [Fact]
    public void BusErrorFrameIsReportedToCaller()
    {
        string? error = null;
        _peak.ErrorDetected += (_, e) => error = e.Message;
        Assert.True(_peak.Init());
        Assert.True(_peak.Connect());

        // Bit error while receiving, in the data field, receive error count 5.
        Assert.True(BusSimulation.Push(1, TPCANMessageType.PCAN_MESSAGE_ERRFRAME, 1, 10, 5, 0));

        Assert.True(TestHost.Until(() => error != null));
        Assert.Equal("CAN ErrorDuringReceive[5]: BitError: DataField", error);
        Assert.Equal(5, _peak.RxError);
    }

    [Fact]
    public void ChannelHeldByAnotherApplicationIsWatchedUntilItIsFree()
    {
        Assert.True(_peak.Init());
        BusSimulation.ChannelOccupied = true;
        try
        {
            // The first look logs the busy channel; the connect after it finds it again, held.
            _peak.CheckInterfaceIsAvailable();
            Assert.False(_peak.Connect());
            Assert.Equal(CanInterfaceStatus.HardwareInUse, _peak.Status);

            BusSimulation.ChannelOccupied = false;
            Assert.True(TestHost.Until(() => _peak.Status == CanInterfaceStatus.DeviceFound));
        }
        finally
        {
            BusSimulation.ChannelOccupied = false;
        }
    }

    [Fact]
    public void ReceiveTimePastTheFirst71MinutesKeepsCounting()
    {
        // 5,000,000 ms (83 minutes) in microseconds no longer fits in 32 bits.
        var peak = new TimedPeak();
        TimeSpan? time = null;
        peak.NewCanMessageReceived += (_, data) => time = data.TimeStamp;
        peak.Receive(new TPCANMsg { ID = 1, DATA = new byte[8] }, new TPCANTimestamp { millis = 5_000_000, micros = 250 });
        Assert.Equal(TimeSpan.FromMicroseconds(5_000_000_250), time);
    }

    /// <summary>Hands the adapter a frame with the timestamp the driver gives it.</summary>
    private sealed class TimedPeak : PeakCan
    {
        public void Receive(TPCANMsg msg, TPCANTimestamp time) => ProcessMessageCan(msg, time);
    }
}
