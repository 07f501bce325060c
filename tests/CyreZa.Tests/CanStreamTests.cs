/*
 * Drives two CAN stream view models against a test MVIC device set as the application's current
 * device, answering the SelectValue dialog with 2 through TestDialogs. The first test adds a frame
 * and a parameter, applies them, exports to a temporary .csf file, clears the parameters and
 * imports the file again. It reaches the private ExportStream and ImportStream methods by
 * reflection. The second test builds a definition with frame-linked variables and checks that
 * clearing frames releases both the frames and their parameters.
 */
using System.Reflection;
using CyreZa.Core;
using Prism.Regions;

namespace CyreZa.Tests;

/// <summary>A CAN output stream parameter added, applied, and exported and imported as .csf.</summary>
[Collection("App")]
public class CanStreamTests
{
    [Fact]
    public void StreamParameterAddedAppliedExportedAndImported()
    {
        var device = TestMvic.Load();
        var dialogs = TestDialogs.Instance;
        Factory.AppController.SetDevice(device);
        var firmware = (IValvarioFirmware)device.Firmware;
        var navItem = firmware.NavigationTree.Single(n => n.Name == "Stream1");

        var viewModel = new CanStreamAdvViewModel();
        viewModel.OnNavigatedTo(new NavigationContext("CanStreamAdvView", new NavigationParameters { { "NavItem", navItem }, { "Index", 1 } }));
        viewModel.CommandAddFrame.Execute(null);
        // The answer is set before CommandAddParameter, so the SelectValue dialog it raises
        // returns 2, which the new parameter's ChannelId shows below.
        dialogs.Answers[nameof(IDialogs.SelectValue)] = 2L;
        viewModel.CommandAddParameter.Execute(null);

        var parameter = Assert.Single(firmware.CANParameters, p => p.ParentStreamId == 1);
        Assert.Equal(2, parameter.ChannelId);
        Assert.True(viewModel.ApplyRequired);
        viewModel.CommandApplyStreamChanges.Execute(null);
        Assert.False(viewModel.ApplyRequired);
        Assert.True(viewModel.CanExport);

        // CommandExportStream/ImportStream run these once their file dialogs have given the path.
        var path = Path.Combine(Path.GetTempPath(), $"stream_{Guid.NewGuid():N}.csf");
        // The methods are found by name and by a single string parameter; if that signature
        // changes, GetMethod yields null and Invoke throws.
        var export = typeof(CanStreamAdvViewModel).GetMethod("ExportStream", BindingFlags.NonPublic | BindingFlags.Instance, [typeof(string)])!;
        var import = typeof(CanStreamAdvViewModel).GetMethod("ImportStream", BindingFlags.NonPublic | BindingFlags.Instance, [typeof(string)])!;
        export.Invoke(viewModel, [path]);
        // A readable CAN_Stream.xml entry, opened with the zip password, shows the export wrote
        // the archive.
        Assert.NotNull(FileHandler.DecryptStreamFromZip(path, "CAN_Stream.xml", FileHandler.GetZipPassword()));

        // With the first frame selected, clearing leaves UsedParameters at 0, so the parameter
        // found after import comes from the file.
        viewModel.SelectedFrame = viewModel.StreamFrames[0];
        viewModel.CommandClearParameters.Execute(null);
        Assert.Equal(0, VariableCanParameterConfig.UsedParameters);

        // Invoke returns ImportStream's boxed bool result, and the single parameter on stream 1
        // comes back with channel 2 and one frame.
        Assert.True((bool)import.Invoke(viewModel, [path])!);
        parameter = Assert.Single(firmware.CANParameters, p => p.ParentStreamId == 1);
        Assert.Equal(2, parameter.ChannelId);
        Assert.Single(viewModel.StreamFrames);

        // A file that is not a stream archive is refused.
        File.WriteAllText(path, "not a stream");
        // The same path now holds plain text, so reading it as an archive fails and ImportStream
        // returns false.
        Assert.False((bool)import.Invoke(viewModel, [path])!);
    }

    [Fact]
    public void ClearingAStreamReleasesItsFramesAndTheirParameters()
    {
        // Builds four UInt8 variables, IDs 500 to 503, named Frame1Pos, Frame1Id, Frame1Order and
        // Frame1Stream, which the CANFrame element below uses as its sequence position, sequence
        // id, byte order and stream variables.
        var frameVariables = string.Concat(new[] { "Pos", "Id", "Order", "Stream" }.Select((name, i) => $"<Variable ID=\"{500 + i}\" DataType=\"UInt8\" Abbreviation=\"Frame1{name}\" Max=\"255\" />"));
        // The CAN stream screen takes the frame-linked CAN data parameters.
        var device = TestMvic.Load(TestMvic.Definition.Replace("\"CanParameter\"", "\"CANData\"")
            .Replace("<Variable ID=\"1000\"", frameVariables + "<Variable ID=\"1000\"")
            .Replace("</Variables>", "</Variables><CANFrames><CANFrame Index=\"1\" SeqPosVar=\"500\" SeqIDVar=\"501\" ByteOrderVar=\"502\" StreamVar=\"503\" /></CANFrames>"));
        Factory.AppController.SetDevice(device);
        var firmware = (IValvarioFirmware)device.Firmware;
        var viewModel = new CANStreamViewModel(TestDialogs.Instance.Proxy, TestHost.Regions);
        var navItem = firmware.NavigationTree.Single(n => n.Name == "Stream0");
        viewModel.OnNavigatedTo(new NavigationContext("CANStreamView", new NavigationParameters { { "NavItem", navItem }, { "Index", 1 } }));
        viewModel.CommandAddFrame.Execute(null);
        TestDialogs.Instance.Answers[nameof(IDialogs.SelectValue)] = 2L;
        viewModel.CommandAddParameter.Execute(null);
        Assert.Single(viewModel.StreamFrames!);
        Assert.Single(firmware.CANParameters, p => p.ParentFrameId == 1);

        // Clearing must detach every parameter, with ParentFrameId back to 0, and return the used
        // frame count to 0.
        viewModel.CommandClearFrames.Execute(null);
        Assert.Empty(viewModel.StreamFrames!);
        Assert.DoesNotContain(firmware.CANParameters, p => p.ParentFrameId != 0);
        Assert.Equal(0, CanFrame.UsedFrames);
    }
}
