/*
 * Checks that an MVIC played by MvicOnPty on a pseudo-terminal is listed by the comms manager and,
 * after the shell's connect command, opens online with the values the fake device answered. xUnit
 * builds the class anew for each test, and Dispose closes the device before ReleaseAsserts
 * restores the host's assert listener.
 */
using CyreZa.Core;

namespace CyreZa.Tests;

/// <summary>Finding and opening a device over the MVIC's serial link, with an MVIC played at the far end of a pseudo-terminal.</summary>
[Collection("App")]
public class MvicSerialTests : IDisposable
{
    private readonly ReleaseAsserts _asserts = new();
    private readonly MvicOnPty _device = new();

    public void Dispose()
    {
        _device.Dispose();
        _asserts.Dispose();
    }

    [Fact]
    public void MvicOnTheSerialPortIsListedAndOpensWithTheValuesItAnswers()
    {
        Assert.True(TestHost.Until(() => MvicOnPty.Available() != null));
        var listed = (ValvarioDeviceBase)MvicOnPty.Available()!;
        Assert.Equal("1.2.7.0", listed.FirmwareString);
        Assert.Equal(MvicOnPty.Serial, listed.SerialNumber);

        TestHost.Shell.CommandDeviceConnect.Execute(null);

        // The download ends online.
        Assert.True(TestHost.Until(() => listed.EditingMode == DeviceEditModes.EditingOnline));
        Assert.Equal(ApplicationStates.DeviceOpen, Factory.AppController.CurrentAppState);
        var device = (ValvarioDeviceBase)Factory.AppController.CurrentDevice;
        Assert.Same(listed, device);
        // The 6500 and the 1 reach the device through MvicOnPty's bulk-read answer, which holds
        // the bytes of ShiftRpm followed by Launch.
        Assert.Equal(MvicOnPty.ShiftRpm, device.ValvarioFirmware.FindVariableByName("ShiftRpm").RawValue);
        Assert.Equal(MvicOnPty.Launch, device.ValvarioFirmware.FindVariableByName("LaunchEnable").RawValue);
    }
}
