using System.Reflection;
using CyreZa.Core;
using Peak.Can.Basic;
using Peak.Can.Basic.BackwardCompatibility;
using Prism.Regions;
using Prism.Services.Dialogs;
using Valvario.CAN;
using DeviceTypes = CyreZa.Core.DeviceTypes;
using Valvario.Common;

namespace CyreZa.Tests;

/// <summary>
/// Host UI that is not there: every call on the interface does nothing and returns the default.
/// Stands in for the program's dialogs, dialog service and regions, which are WPF.
/// </summary>
public class NoHost : DispatchProxy
{
    public static T Of<T>() where T : class => Create<T, NoHost>();

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        var type = targetMethod!.ReturnType;
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}

/// <summary>
/// What the CAN job tests share: the three adapters initialised as
/// ApplicationController.LoadDependencies does it, and one shell view model over a host that shows
/// nothing. The adapters and buses are singletons, so these tests run in the "App" collection.
/// </summary>
internal static class Job8Host
{
    private static readonly Lazy<ShellViewModel> _shell = new(() =>
    {
        TestUiFactory.Install();
        Factory.SetDialogs(NoHost.Of<IDialogs>());
        // The CAN device signatures LoadDependencies creates (its Ethernet device needs WPF): the
        // controller offers them every frame no open device takes.
        if (Devices.GetDeviceSignature(DeviceTypes.uPDM4, 1) == null)
        {
            Devices.DeviceConstantsList.AddRange(Factory.CreateDeviceConstants());
            Devices.DeviceSignatureList.Add(Factory.CreateDeviceSignature(DeviceTypes.uPDM4, 2));
            Devices.DeviceSignatureList.Add(Factory.CreateDeviceSignature(DeviceTypes.uPDM4, 1));
        }
        foreach (var adapter in Adapters)
        {
            adapter.SetAppLogger(Factory.Logger);
            // The Kvaser adapter takes a configuration only once its driver is loaded.
            adapter.Init();
            adapter.SetConfig(CanConfig.Read());
        }
        return new ShellViewModel(NoHost.Of<IDialogService>(), NoHost.Of<IDialogs>(), NoHost.Of<IRegionManager>());
    });

    private static CanInterfaceBase[] Adapters => new CanInterfaceBase[]
    {
        Factory.ValvarioCanInterface, Factory.KvaserCanInterface, Factory.PeakCanInterface
    };

    public static ShellViewModel Shell => _shell.Value;

    /// <summary>
    /// Waits for what the adapters' scan timers (1 s) and read threads bring about.
    /// </summary>
    public static bool Until(Func<bool> condition) => SpinWait.SpinUntil(() =>
    {
        // The bus thread adds to the network while the test looks (the program adds on the UI thread).
        try { return condition(); } catch (Exception e) when (e is NullReferenceException or InvalidOperationException) { return false; }
    }, 5000);

    /// <summary>
    /// Waits until the shell reports the adapter connected, and a little longer: auto-connect runs
    /// on the scan's thread here (the program posts it to the UI thread), and the connect has to
    /// return before the test closes the adapter again.
    /// </summary>
    public static bool Connected(ShellViewModel shell)
    {
        bool connected = Until(() => shell.CanIsConnected);
        Thread.Sleep(100);
        return connected;
    }

    /// <summary>
    /// Makes the PCAN-USB device one of the maker's boards: the part number, about 5 V on the
    /// analog input and pin 0 high. The PEAK adapter looks once, as its scan would, so that it
    /// no longer holds the device.
    /// </summary>
    public static void MakeValvarioBoard()
    {
        BusSimulation.PartNumber = PeakCanBase.PCAN_Chip_USB_PartNumber;
        uint analog = 776, pins = 0x01;
        PCANBasic.SetValue(BusSimulation.ChannelHandle, TPCANParameter.PCAN_IO_ANALOG_VALUE, ref analog, 4);
        PCANBasic.SetValue(BusSimulation.ChannelHandle, TPCANParameter.PCAN_IO_DIGITAL_VALUE, ref pins, 4);
        Factory.PeakCanInterface.CheckInterfaceIsAvailable();
    }

    /// <summary>
    /// No adapter selected or connected, the default bus settings, and plain adapters plugged in
    /// on working buses.
    /// </summary>
    public static void Reset()
    {
        Factory.AppController.CanInterface = null;
        CanConfig.Write(new CanInterfaceConfig { BitRateNominal = CanBitRatesNominal.CAN_500K, BitRateFast = CanBitRatesFast.CAN_1M });
        foreach (var adapter in Adapters)
        {
            adapter.Shutdown();
            adapter.SetConfig(CanConfig.Read());
        }
        BusSimulation.AdapterPresent = true;
        BusSimulation.BusStatus = TPCANStatus.PCAN_ERROR_OK;
        BusSimulation.PartNumber = "";
        Kvaser.CanLib.BusSimulation.AdapterPresent = true;
        // The two PEAK-based adapters share whether one of them holds the device.
        Factory.ValvarioCanInterface.CheckInterfaceIsAvailable();
    }
}
