using CyreZa.Core;
using Valvario.Common;

namespace CyreZa.Tests;

/// <summary>
/// Device jobs 7-15 through the program's own classes, with a µPDM4 played on the simulated CAN
/// bus (an MTC cannot be built here, see <see cref="Job9App"/>).
/// </summary>
[Collection("App")]
public class Job9DeviceTests : IDisposable
{
    private const string Definition = """
        <?xml version="1.0" encoding="utf-8"?>
        <ValvarioFirmwareDefinition>
          <Device ID="150" Name="uPDM4" Type="uPDM4" Comms="CAN" Revision="2">
            <Firmware Version="2.1.0.0">
              <EnumLists />
              <Variables>
                <Variable ID="10" Abbreviation="CurrentLimit" DataType="UInt16" />
                <Variable ID="12" Abbreviation="SoftStart" DataType="UInt8" />
              </Variables>
              <Runtimes>
                <Runtime ID="1" Abbreviation="DtcReg0" Type="CAN" MessageID="8" StartBit="0" Length="32" DataType="UInt32" />
              </Runtimes>
              <Navigation />
              <ErrorCodes>
                <ErrorCode Code="3" Name="errOverCurrent" />
                <ErrorCode Code="5" Name="errOverVoltage" />
              </ErrorCodes>
            </Firmware>
          </Device>
        </ValvarioFirmwareDefinition>
        """;

    private readonly ReleaseAsserts _asserts = new();
    private readonly Updm4OnBus _device = new();

    public Job9DeviceTests()
    {
        File.WriteAllText(Job9App.ProgramPath(@"\Device\updm4\fw_updm4_2.1.mdef"), Definition);
        _device.Values[10] = [0x2C, 0x01];
        _device.Values[12] = [7];
        Job9HostUi.Calls.Clear();
    }

    public void Dispose()
    {
        _device.Dispose();
        _asserts.Dispose();
    }

    private static IValvarioDevice? Available() =>
        Factory.AppController.CommsManager.AvailableDevices.FirstOrDefault(d => d.BaseAddress == Updm4OnBus.Base);

    private static ValvarioDeviceBase OpenWithShell()
    {
        Assert.True(Job9App.Until(() => Available() != null));
        Job9App.Shell.CommandDeviceConnect.Execute(null);
        Assert.True(Job9App.Until(() => (Factory.AppController.CurrentDevice as ValvarioDeviceBase)?.EditingMode == DeviceEditModes.EditingOnline));
        Assert.Equal(ApplicationStates.DeviceOpen, Factory.AppController.CurrentAppState);
        return (ValvarioDeviceBase)Factory.AppController.CurrentDevice;
    }

    [Fact]
    public void Updm4OnTheBusIsListedAndDroppedWhenItStopsAnswering()
    {
        Assert.True(Job9App.Until(() => Available() != null));
        Assert.Equal(CyreZa.Core.DeviceTypes.uPDM4, Available()!.DeviceType);
        Assert.Equal("2.1.0.4660", Available()!.FirmwareString);

        _device.Answering = false;
        Assert.True(Job9App.Until(() => Available() == null, 6000));
    }

    [Fact]
    public void ConnectOpensTheDeviceAndDownloadsItsCalibrationIntoTheDefinitionsVariables()
    {
        var device = OpenWithShell();

        Assert.Equal(300, device.ValvarioFirmware.FindVariableByName("CurrentLimit").RawValue);
        Assert.Equal(7, device.ValvarioFirmware.FindVariableByName("SoftStart").RawValue);
    }

    [Fact]
    public void DisconnectClosesTheDevice()
    {
        var device = OpenWithShell();

        Job9App.Shell.CommandDeviceDisconnect.Execute(null);

        Assert.True(Job9App.Until(() => Factory.AppController.CurrentAppState == ApplicationStates.AllClosed));
        Assert.Null(Factory.AppController.CurrentDevice);
        Assert.Null(device.Firmware);
        Assert.Equal(DeviceEditModes.Closed, device.EditingMode);
    }

    [Fact]
    public void StoreSendsTheStoreCommandAndTheDeviceNoLongerNeedsStoring()
    {
        var device = OpenWithShell();
        device.ValvarioFirmware.FindVariableByName("SoftStart").UpdateRawValue(9);
        Assert.True(Job9App.Until(() => !_device.Writes.IsEmpty && ValvarioDeviceBase.StoreRequired));
        Assert.Equal(new byte[] { (byte)VariableTypes.UInt8, 12, 0, 9 }, _device.Writes.Last()[..4]);

        Job9App.Shell.CommandDeviceStore.Execute(null);

        Assert.True(Job9App.Until(() => !ValvarioDeviceBase.StoreRequired));
        Assert.Contains(_device.Commands, c => c[0] == 40);
    }
}
