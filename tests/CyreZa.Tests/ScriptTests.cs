/*
 * Checks the device's script storage with hand-built .mbin files: a good one is added and listed,
 * a corrupted one is refused with a Notify call, and removal through the view model frees its
 * bytes. A second test saves editor text to a .mec file and opens it again unchanged.
 */
using CyreZa.Core;

namespace CyreZa.Tests;

/// <summary>Scripts: a compiled script (.mbin) added to the device's script storage, checksum checked; a script saved and opened in the editor.</summary>
[Collection("App")]
public class ScriptTests
{
    /// <summary>A 32-byte header and two code words; the checksum is the code length XOR each word.</summary>
    private static string WriteScript(string name, bool corrupt)
    {
        var data = new byte[40];
        data[0] = 32;
        BitConverter.TryWriteBytes(data.AsSpan(8), 32u);
        BitConverter.TryWriteBytes(data.AsSpan(24), 40u);
        // The checksum is 8 (two 4-byte words) XOR 0x11223344 XOR 0x55667788. The corrupt file
        // changes only the second word's low bit, so its stored checksum no longer matches.
        BitConverter.TryWriteBytes(data.AsSpan(28), 8u ^ 0x11223344u ^ 0x55667788u);
        BitConverter.TryWriteBytes(data.AsSpan(32), 0x11223344u);
        BitConverter.TryWriteBytes(data.AsSpan(36), corrupt ? 0x55667789u : 0x55667788u);
        // The GUID keeps runs apart, and the listed FileName carries it too, so the test compares
        // with the name without its extension.
        var path = Path.Combine(Path.GetTempPath(), $"{name}_{Guid.NewGuid():N}.mbin");
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public void ScriptLoadsWithItsChecksumCheckedAndABadOneIsRefused()
    {
        var device = TestMvic.Load();
        var dialogs = TestDialogs.Instance;
        Factory.AppController.SetDevice(device);
        var viewModel = new ScriptManagementViewModel();

        // CommandAddScript runs this once its dialog has given the path.
        var good = WriteScript("good", false);
        Assert.True(device.ScriptStorage.AddFromFile(good));
        viewModel.RefreshView();
        var script = Assert.Single(viewModel.DeviceScripts);
        Assert.Equal(Path.GetFileNameWithoutExtension(good), script.FileName);
        // All 40 bytes of the file, header included, count as used.
        Assert.Equal(40, device.ScriptStorage.BytesUsed);

        Assert.False(device.ScriptStorage.AddFromFile(WriteScript("bad", true)));
        Assert.Contains(dialogs.Calls, c => c.Name == nameof(IDialogs.Notify));
        Assert.Single(device.ScriptStorage.Scripts);

        viewModel.SelectedScript = script;
        viewModel.CommandRemoveScript.Execute(null);
        Assert.Empty(viewModel.DeviceScripts);
        Assert.Equal(0, device.ScriptStorage.BytesUsed);
    }

    [Fact]
    public void ScriptSavedAndOpenedBackKeepsItsText()
    {
        TestHost.Start();
        var path = Path.Combine(Directory.CreateTempSubdirectory("script").FullName, "blink.mec");
        // A tab, a newline and a line comment show that the text comes back character for
        // character.
        var editor = new CodeEditorViewModel { ScriptText = "var on = 1;\n\tout(2, on); // blink\n" };

        editor.SaveScriptAs(path);
        var reopened = new CodeEditorViewModel();
        reopened.OpenScript(path);

        Assert.Equal(editor.ScriptText, reopened.ScriptText);
        Assert.Equal("blink.mec", reopened.FileName);
        Assert.Equal(path, Factory.Files.MecScriptFile.FullPath);
    }
}
