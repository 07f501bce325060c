using CyreZa.Core;
using CyreZa.Core.Languages;
using Peak.Can.Basic;
using Peak.Can.Basic.BackwardCompatibility;
using Valvario.CAN;
using Valvario.Common;

namespace CyreZa.Tests;

/// <summary>
/// Choosing, configuring and connecting the CAN adapter from the shell, with the
/// PCAN and Kvaser stand-ins as the adapters.
/// </summary>
[Collection("App")]
public class CanAdapterTests : IDisposable
{
    private readonly ShellViewModel _shell = TestHost.Start();

    public void Dispose() => TestHost.ResetCan();

    [Fact]
    public void ChosenAdapterComesUpAndIsReported()
    {
        _shell.UseKvaser = true;
        Assert.True(TestHost.Connected(_shell));
        Assert.Same(Factory.KvaserCanInterface, Factory.AppController.CanInterface);

        _shell.UsePeakCan = true;
        Assert.True(TestHost.Connected(_shell));
        Assert.Equal(CanInterfaceTypes.PeakCAN, CanConfig.SelectedCanInterface);
        Assert.Same(Factory.PeakCanInterface, Factory.AppController.CanInterface);
        Assert.Equal(CanInterfaceStatus.Disconnected, Factory.KvaserCanInterface.Status);
        Assert.Equal($"{StringsGeneral.CANConnected} (500 Kbps)", _shell.CanStatusText);

        // Chosen again, the Kvaser adapter is found once more though its channel count is the same.
        _shell.UseKvaser = true;
        Assert.True(TestHost.Connected(_shell));
        Assert.True(_shell.UseKvaser && !_shell.UsePeakCan && !_shell.UseValvarioCan);
        // Its search stopped with the connect: left alone, the connected adapter reports no change.
        int changes = 0;
        Factory.KvaserCanInterface.StatusChanged += (_, _) => changes++;
        Thread.Sleep(1500);
        Assert.Equal(0, changes);
    }

    [Fact]
    public void AppliedBusConfigurationIsStoredAndReachesTheConnectedAdapter()
    {
        // Chosen after PEAK had found its adapter, the Valvario board is found once plugged in.
        _shell.UsePeakCan = true;
        Assert.True(TestHost.Connected(_shell));
        _shell.UseValvarioCan = true;
        TestHost.MakeValvarioBoard();
        Assert.True(TestHost.Connected(_shell));

        var dialog = new TorriTiaConfigViewModel();
        Assert.True(dialog.HasTerminationResistor);
        dialog.SelectedBitRateNominal = CanBitRatesNominal.CAN_250K;
        dialog.SilentOnBus = true;
        dialog.TerminationResistor = true;
        dialog.CommandApply.Execute(null);

        var stored = CanConfig.Read();
        Assert.Equal((CanBitRatesNominal.CAN_250K, true, true), (stored.BitRateNominal, stored.SilentOnBus, stored.TerminationResistor));
        // The adapter was reopened with the new rate, and drives its silent and termination pins.
        Assert.True(_shell.CanIsConnected);
        Assert.Equal(TPCANBaudrate.PCAN_BAUD_250K, BusSimulation.Baudrate);
        PCANBasic.GetValue(BusSimulation.ChannelHandle, TPCANParameter.PCAN_IO_DIGITAL_VALUE, out uint pins, 4);
        Assert.Equal(0x14u, pins & 0x14u);
        Assert.Equal($"{StringsGeneral.CANConnected} (250 Kbps, TR, {StringsGeneral.Silent})", _shell.CanStatusText);

        // The adapter chosen next runs at the applied rate too.
        _shell.UseKvaser = true;
        Assert.True(TestHost.Connected(_shell));
        Assert.Equal(Kvaser.CanLib.Canlib.canBITRATE_250K, Kvaser.CanLib.BusSimulation.Bitrate);
        // It has no termination resistor, so none is shown for it.
        Assert.Equal($"{StringsGeneral.CANConnected} (250 Kbps, {StringsGeneral.Silent})", _shell.CanStatusText);
    }

    [Fact]
    public void ToggleConnectClosesTheAdapterAndOpensItAgain()
    {
        _shell.UseKvaser = true;
        Assert.True(TestHost.Connected(_shell));

        _shell.CommandToggleCanConnect.Execute(null);
        Assert.Equal(CanInterfaceStatus.Disconnected, Factory.KvaserCanInterface.Status);
        Assert.Equal(StringsGeneral.CANDisconnected, _shell.CanStatusText);
        Assert.Equal(StringsGeneral.MenuConnect, _shell.MenuCanConnectText);

        _shell.CommandToggleCanConnect.Execute(null);
        Assert.True(_shell.CanIsConnected);
        Assert.Equal(StringsGeneral.MenuDisconnect, _shell.MenuCanConnectText);
    }

    [Fact]
    public void MissingAdapterIsReportedAndConnectedOncePluggedIn()
    {
        Kvaser.CanLib.BusSimulation.AdapterPresent = false;
        _shell.UseKvaser = true;
        Thread.Sleep(1500);
        Assert.Equal(StringsGeneral.CANNoInterface, _shell.CanStatusText);
        Assert.False(_shell.CanIsAvailable);

        _shell.CommandToggleCanConnect.Execute(null);
        Assert.False(_shell.CanIsConnected);

        // The search goes on after the failed connect, and auto-connect takes the adapter once found.
        Kvaser.CanLib.BusSimulation.AdapterPresent = true;
        Assert.True(TestHost.Connected(_shell));
    }

    [Fact]
    public void AdapterUnpluggedWhileConnectedIsReportedAndReconnectedWhenBack()
    {
        _shell.UsePeakCan = true;
        Assert.True(TestHost.Connected(_shell));

        BusSimulation.AdapterPresent = false;
        Assert.True(TestHost.Until(() => Factory.PeakCanInterface.Status == CanInterfaceStatus.Searching));
        Assert.Equal(StringsGeneral.CANNoInterface, _shell.CanStatusText);

        BusSimulation.AdapterPresent = true;
        Assert.True(TestHost.Connected(_shell));
    }
}
