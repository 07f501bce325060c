using System.Collections.Concurrent;
using CyreZa.Core;
using Peak.Can.Basic;
using Peak.Can.Basic.BackwardCompatibility;
using Valvario.CAN;
using Valvario.Common;

namespace CyreZa.Tests;

/// <summary>
/// The CAN tools: the CAN analyser, CAN Studio networks and the TPMS module, on a connected
/// PCAN adapter with the test playing the devices on the bus.
/// </summary>
[Collection("App")]
public class CanToolTests : IDisposable
{
    private const TPCANMessageType Standard = 0;
    private readonly ShellViewModel _shell = TestHost.Start();

    public CanToolTests()
    {
        _shell.UsePeakCan = true;
        Assert.True(TestHost.Connected(_shell));
    }

    public void Dispose() => TestHost.ResetCan();

    [Fact]
    public void AnalyserListsEachIdOnceWithItsLatestData()
    {
        var analyser = new CanSnifferViewModel();
        analyser.OnLoaded();
        try
        {
            BusSimulation.Push(0x123, Standard, 1, 2, 3);
            BusSimulation.Push(0x456, Standard, 9);
            BusSimulation.Push(0x123, Standard, 4, 5, 6, 7);

            Assert.True(TestHost.Until(() => analyser.Messages.Count == 2));
            var row = analyser.Messages.Single(m => m.ID == 0x123);
            Assert.True(TestHost.Until(() => row.DLC == 4 && row.Bytes[3] == 7));
            Assert.Equal(new byte[] { 4, 5, 6, 7 }, row.Bytes[..4]);
            // With hex off, each byte shows as its decimal value, three digits wide.
            analyser.ShowValuesInHex = false;
            Assert.StartsWith("004  005  006  007  ", ((CANFrameBase)row).DataString);
        }
        finally
        {
            analyser.OnViewClosed();
        }
    }

    [Fact]
    public void NetworkSavedAsMcnLoadsBackTheSameAndDecodesLiveFrames()
    {
        var studio = Factory.CanStudio;
        string path = Path.GetTempFileName();
        _shell.CommandOpenCanStudio.Execute(null);
        Assert.True(studio.IsOpen);
        // As the controller does when CAN Studio reports it opened (it subscribes in LoadDependencies).
        Factory.AppController.SetAppState(ApplicationStates.CanStudioOpen);
        try
        {
            // A frame nobody described yet lands in a default network, node and message with a signal per byte.
            BusSimulation.Push(0x100, Standard, 0x2A, 0x01);
            Assert.True(TestHost.Until(() => (studio.SelectedCanNetwork?.FindItem("Message_256_Byte0") as CanNetworkSignal)?.RawValue == 0x2A));
            var recorded = studio.SelectedCanNetwork!;
            Assert.True(TestHost.Until(() => (recorded.FindItem("Message_256_Byte1") as CanNetworkSignal)?.RawValue == 0x01));

            ((CanNetworkSignal)recorded.FindItem("Message_256_Byte1")!).Multiplier = 1.5;
            recorded.FilePath = path;
            Assert.True(Factory.Files.SaveCanNetwork(recorded));
            // What FileHandler.LoadCanNetwork reads once its file dialog returns the path.
            var loaded = new XMLHandler().ReadCanNetworkFromXML(path);
            Assert.Equal(Describe(recorded), Describe(loaded));

            // In a later session, selected as CanStudio.LoadNetworkFromFile does, the loaded network
            // decodes each live frame. (A network counts as loaded already when one of its label is.)
            studio.RemoveNetwork(recorded);
            studio.SelectedCanNetwork = null;
            studio.AddNetwork(loaded);
            studio.SelectedCanNetwork = loaded;
            var byte1 = (CanNetworkSignal)loaded.FindItem("Message_256_Byte1")!;
            BusSimulation.Push(0x100, Standard, 0x07, 0x08);
            Assert.True(TestHost.Until(() => byte1.RawValue == 0x08));
            BusSimulation.Push(0x100, Standard, 0x07, 0x0A);
            Assert.True(TestHost.Until(() => byte1.RawValue == 0x0A));
            Assert.Equal(15, byte1.BaseValue);
        }
        finally
        {
            _shell.CommandCloseCanStudio.Execute(null);
            Factory.AppController.SetAppState(ApplicationStates.AllClosed);
            foreach (var network in studio.LoadedCanNetworks.ToList())
            {
                studio.RemoveNetwork(network);
            }
            studio.SelectedCanNetwork = null;
            File.Delete(path);
        }
    }

    [Fact]
    public void WideAndOverhangingUnsignedSignalsDecode()
    {
        var signal = new RuntimeCAN(null, 1, "Wide", "W", Valvario.Common.RuntimeTypes.UInt32) { StartBit = 0, Length = 24 };
        var frame = new CanDataStd { Id = 0x100, Dlc = 8 };
        new byte[] { 0x40, 0xE2, 0x01, 0, 0, 0, 0, 0xA0 }.CopyTo(frame.Bytes, 0);
        Factory.AppController.SetAppState(ApplicationStates.CanStudioOpen);
        try
        {
            Assert.True(signal.OnCanMessageReceived(frame));
            // Least significant byte first: 0x01E240.
            Assert.Equal(123456, signal.RawValue);
            // A signal reaching past the frame's end takes the bits the frame has.
            signal.StartBit = 60;
            signal.Length = 16;
            Assert.True(signal.OnCanMessageReceived(frame));
            Assert.Equal(0x0A, signal.RawValue);
        }
        finally
        {
            Factory.AppController.SetAppState(ApplicationStates.AllClosed);
        }
    }

    [Fact]
    public void SignedSignalOfOddLengthKeepsItsSign()
    {
        // Bits 4 to 15 of 0x30, 0xFF are 0xFF3, which is -13 as a signed 12-bit field.
        var signal = new RuntimeCAN(null, 1, "Signed", "S", Valvario.Common.RuntimeTypes.Int16) { StartBit = 4, Length = 12, IsSigned = true };
        var frame = new CanDataStd { Id = 0x100, Dlc = 2 };
        new byte[] { 0x30, 0xFF }.CopyTo(frame.Bytes, 0);
        Factory.AppController.SetAppState(ApplicationStates.CanStudioOpen);
        try
        {
            Assert.True(signal.OnCanMessageReceived(frame));
            Assert.Equal(-13, signal.RawValue);
        }
        finally
        {
            Factory.AppController.SetAppState(ApplicationStates.AllClosed);
        }
    }

    /// <summary>
    /// The tree as text: each item's type and label, a message's CAN id and a signal's placing.
    /// </summary>
    private static IEnumerable<string> Describe(ICanNetworkItem item) =>
        (item.SubItems ?? Array.Empty<ICanNetworkItem>()).SelectMany(child => Describe(child).Prepend(child switch
        {
            CanNetworkMessage message => $"{message.Label} [{message.MessageId}]",
            CanNetworkSignal signal => $"{signal.Abbreviation} {signal.SignalName} id {signal.CanId} bits {signal.StartBit}+{signal.Length} x{signal.Multiplier}",
            _ => $"{child.ItemType} {child.Label}"
        }));

    [Fact]
    public void TpmsBitRateGoesOutInFrame0x77C()
    {
        var sent = new ConcurrentQueue<(int Id, byte[] Data)>();
        EventHandler<ICanData> onSent = (_, frame) => sent.Enqueue((frame.Id, frame.Bytes[..8]));
        Factory.PeakCanInterface.NewCanMessageTransmitted += onSent;
        var tpms = new CanTpmsConfigViewModel();
        tpms.OnLoaded();
        try
        {
            // The module reports tyre 1 (pressure 300, 25 °C, 3.0 V) and the sensor id of tyre 1.
            BusSimulation.Push(0x77E, Standard, 1, 0x01, 0x2C, 25, 30, 0, 0, 0);
            Assert.True(TestHost.Until(() => tpms.TpmsAvailable));
            BusSimulation.Push(0x77D, Standard, 1, 0, 0, 0, 0x12, 0x34, 0x56, 0x78);
            var tyre = tpms.TpmsData.GetTyreAtPosition(1);
            Assert.True(TestHost.Until(() => tyre.SensorId == 0x12345678));
            Assert.Equal((300, 25, 3.0f), (tyre.Pressure, tyre.Temperature, tyre.Voltage));

            tpms.SelectedBitRate = CanBitRatesTpms.CanTpms_250K;
            tpms.CommandSetBitRate.Execute(null);
            byte[] program = { 251, 136, 136, 0x55, 0x55, 0x55, (byte)CanBitRatesTpms.CanTpms_250K, 0 };
            Assert.Contains(sent, frame => frame.Id == 0x77C && frame.Data.SequenceEqual(program));
            Assert.StartsWith("Bit Rate Set", tpms.DeviceStatus);

            // The module echoes the programming frame on its data id.
            BusSimulation.Push(0x77E, Standard, program);
            Assert.True(TestHost.Until(() => tpms.DeviceStatus == "Bit rate set OK"));

            // A bus in an error state takes no frame, and the dialog does not claim the rate was set.
            BusSimulation.BusStatus = TPCANStatus.PCAN_ERROR_UNKNOWN;
            sent.Clear();
            tpms.SelectedBitRate = CanBitRatesTpms.CanTpms_500K;
            tpms.CommandSetBitRate.Execute(null);
            Assert.Empty(sent);
            Assert.Equal("Bit rate set OK", tpms.DeviceStatus);
        }
        finally
        {
            tpms.OnUnloaded();
            Factory.PeakCanInterface.NewCanMessageTransmitted -= onSent;
        }
    }
}
