using CyreZa.Core;
using Valvario.Common;

namespace CyreZa.Tests;

/// <summary>Cal files: a cal file saved, opened back (also over an open one) and closed, and the ways an open is refused.</summary>
[Collection("App")]
public class CalFileTests
{
    private static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), $"cal_{Guid.NewGuid():N}.{extension}");

    /// <summary>Opens the file as CommandOpenCal does after its dialog, waiting for the background load.</summary>
    private static bool Open(string path, bool overOpenFile = false)
    {
        // From AllClosed: a file already open is closed first; from CalFileOpen it is opened over.
        if (!overOpenFile)
        {
            Factory.Files.CloseCalFile(ClosingOptions.SkipSave);
        }
        var opened = new TaskCompletionSource<bool>();
        EventHandler<FileEventArgs> onOpened = (_, _) => opened.TrySetResult(true);
        EventHandler<FileEventArgs> onClosed = (_, _) => opened.TrySetResult(false);
        FileHandler.FileOpenedEvent += onOpened;
        FileHandler.FileClosedEvent += onClosed;
        try
        {
            Factory.Files.OpenCalFile(path);
            return opened.Task.Wait(10000) && opened.Task.Result;
        }
        finally
        {
            FileHandler.FileOpenedEvent -= onOpened;
            FileHandler.FileClosedEvent -= onClosed;
        }
    }

    [Fact]
    public void SavedCalFileOpensBackZippedAndRawOverItAndCloses()
    {
        var device = TestMvic.Load();
        ((IValvarioFirmware)device.Firmware).FindVariableByID(1)!.UpdateRawValue(6500);
        var zipped = TempFile("mcf");

        // SaveCalFile runs this writer once its dialog has given the path.
        Assert.True(new XMLHandler().WriteCalSettingsToXML(device, zipped));
        Assert.True(Open(zipped));
        var opened = Factory.AppController.CurrentDevice;
        Assert.NotSame(device, opened);
        Assert.Equal(6500, ((IValvarioFirmware)opened.Firmware).FindVariableByID(1)!.RawValue);
        Assert.Equal(zipped, AppConfig.WorkingFilePath);
        Assert.False(Variable.SaveToFileRequired);

        // The same cal XML as a raw file, the older form the reader still takes, opened over the
        // open one: its device and path replace the first's.
        var raw = TempFile("mcf");
        using (var entry = FileHandler.ExtractStreamFromZip(zipped, FileHandler.ValvarioCalKey))
        using (var file = File.Create(raw))
        {
            entry.CopyTo(file);
        }
        Assert.True(Open(raw, overOpenFile: true));
        Assert.NotSame(opened, Factory.AppController.CurrentDevice);
        Assert.Equal(6500, ((IValvarioFirmware)Factory.AppController.CurrentDevice.Firmware).FindVariableByID(1)!.RawValue);
        Assert.Equal(raw, AppConfig.WorkingFilePath);

        Assert.True(Factory.Files.CloseCalFile(ClosingOptions.SkipSave));
        Assert.Null(Factory.AppController.CurrentDevice);
        Assert.Equal("", AppConfig.WorkingFilePath);
    }

    [Fact]
    public void CalFileOpenRefusesMismatchCorruptAndWrongPasswordAndClampsValues()
    {
        var device = TestMvic.Load();
        var dialogs = TestDialogs.Instance;
        var path = TempFile("mcf");
        Assert.True(new XMLHandler().WriteCalSettingsToXML(device, path));

        // A definition whose firmware version does not match the file's is refused.
        TestMvic.WriteDefinition(TestMvic.Definition.Replace("1.2.0.0", "1.3.0.0"));
        Assert.False(new XMLHandler().ReadCalSettingsFromXML(path, "mcf", TestHostProxy.Progress()));
        TestMvic.WriteDefinition();

        // A corrupt file is neither XML nor a zip.
        var corrupt = TempFile("mcf");
        File.WriteAllBytes(corrupt, new byte[] { 0x50, 0x4B, 0x03, 0x04, 1, 2, 3, 4, 5, 6, 7, 8 });
        Assert.False(new XMLHandler().ReadCalSettingsFromXML(corrupt, "mcf", TestHostProxy.Progress()));

        // With a password the cal entry is encrypted: a wrong one is refused, the right one opens.
        device.MetaData.Password = "secret";
        var locked = TempFile("mcf");
        Assert.True(new XMLHandler().WriteCalSettingsToXML(device, locked));
        dialogs.Answers[nameof(IDialogs.GetPassword)] = "wrong";
        Assert.False(new XMLHandler().ReadCalSettingsFromXML(locked, "mcf", TestHostProxy.Progress()));
        dialogs.Answers[nameof(IDialogs.GetPassword)] = "secret";
        Assert.True(new XMLHandler().ReadCalSettingsFromXML(locked, "mcf", TestHostProxy.Progress()));

        // A value beyond the definition's limits loads clamped to them.
        var outOfRange = TempFile("mcf");
        File.WriteAllText(outOfRange, """
            <?xml version="1.0" encoding="utf-8"?>
            <ValvarioCalibrationFile><Device ID="160" Serial="7"><Firmware Version="1.2.0.0">
            <Variable ID="1" DataType="UInt16" Value="65000" /></Firmware></Device></ValvarioCalibrationFile>
            """);
        Assert.True(new XMLHandler().ReadCalSettingsFromXML(outOfRange, "mcf", TestHostProxy.Progress()));
        Assert.Equal(9000, ((IValvarioFirmware)Factory.AppController.CurrentDevice.Firmware).FindVariableByID(1)!.RawValue);
        Assert.Equal(7u, Factory.AppController.CurrentDevice.SerialNumber);
    }
}
