using CyreZa.Core;
using CyreZa.Core.Components.Files;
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
    public void GenericCanTraceReadsEachFieldUnderItsHeaderWord()
    {
        // "Message Number" names one field in two words; "Bus" and "Channel" are two fields of no
        // known kind.
        var path = Path.Combine(Path.GetTempPath(), $"trace_{Guid.NewGuid():N}.trc");
        File.WriteAllText(path, "Message Number Bus Channel Time Id DLC Data\n7 0 3 0.250 1A3 2 01 02\n");

        var frame = Assert.Single(new GenericCanTraceFileHandler().Import(path)!.LoggedFrames.Values);
        Assert.Equal(7, frame.MessageNumber);
        Assert.Equal(0.25, frame.TimeStamp.TotalSeconds);
        Assert.Equal(0x1A3, frame.Id);
        Assert.Equal(2, frame.DLC);
        Assert.Equal(new byte[] { 1, 2 }, frame.Data[..2]);
    }

    [Fact]
    public void StringResourcesAreEmbeddedUnderTheDesignerNames()
    {
        Assert.Equal("Saving log to file failed, {0}", Errors.AutoSaveLogFileFailed);
        Assert.Equal("Bitrate", Language.FindHelpString("CANBitRatePtc"));
    }
}
