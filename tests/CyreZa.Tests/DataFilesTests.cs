using CyreZa.Core;
using CyreZa.Core.Languages;
using DeviceTypes = CyreZa.Core.DeviceTypes;

namespace CyreZa.Tests;

[Collection("App")]
public class DataFilesTests
{
    // The MTC's device class opens its TCP link through WPF's Application, so only the CAN and
    // serial devices are built here; their definitions are read by the same code as the MTC's.
    [Theory]
    [InlineData(DeviceTypes.uPDM4, "updm4")]
    [InlineData(DeviceTypes.MVIC, "mvic")]
    public void ShippedDeviceDefinitionLoads(DeviceTypes type, string root)
    {
        TestUiFactory.Install();
        var file = Path.Combine(AppContext.BaseDirectory, "Device", root, $"fw_{root}_1.2.mdef");

        var device = new XMLHandler().ReadValvarioDeviceFirmwareFromXml(type, TestHostProxy.Progress(), file, 1, 2);

        Assert.Equal(type, device.DeviceType);
        Assert.NotEmpty(((IValvarioFirmware)device.Firmware).Variables);
        Assert.True(device.Firmware.Runtimes.Count > 0);
    }

    [Fact]
    public void StringResourcesAreEmbeddedUnderTheDesignerNames()
    {
        Assert.Equal("Saving log to file failed, {0}", Errors.AutoSaveLogFileFailed);
        Assert.Equal("Bitrate", Language.FindHelpString("CANBitRatePtc"));
    }
}
