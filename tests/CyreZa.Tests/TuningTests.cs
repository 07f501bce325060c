using System.Globalization;
using CyreZa.Core;
using Prism.Regions;
using Valvario.Common;

namespace CyreZa.Tests;

/// <summary>Tuning: cal modules, undo/redo, settings, tables, inputs and GP logic.</summary>
[Collection("App")]
public class TuningTests
{
    private static (IValvarioDevice Device, IValvarioFirmware Firmware, TestDialogs Dialogs) Open()
    {
        // Offline, as after a cal file open: the file gives every variable its data.
        var dialogs = TestDialogs.Install();
        var path = Path.Combine(Path.GetTempPath(), $"tuning_{Guid.NewGuid():N}.mcf");
        new XMLHandler().WriteCalSettingsToXML(TestMvic.Load(), path);
        // The new device is announced on a background task; the pages built after must not see it.
        TestHost.AfterDeviceAnnounced(() => Assert.True(new XMLHandler().ReadCalSettingsFromXML(path, "mcf", TestHostProxy.Progress())));
        TestHostProxy.Of(TestHost.Regions).Calls.Clear();
        var device = Factory.AppController.CurrentDevice;
        return (device, (IValvarioFirmware)device.Firmware, dialogs);
    }

    private static NavigationContext To(string view, ITuningNavigationItem navItem) =>
        new(view, new NavigationParameters { { "NavItem", navItem } });

    [Fact]
    public void CalModuleExportedFromANodeAndImportedBackAppliesItsValues()
    {
        var (_, firmware, _) = Open();
        var shift = (TuningNavTreeItem)firmware.NavigationTree.Single(n => n.Name == "Shift");
        firmware.FindVariableByID(1)!.UpdateRawValue(5000);
        firmware.FindVariableByID(2)!.UpdateRawValue(1);
        var path = Path.Combine(Path.GetTempPath(), $"tuning_{Guid.NewGuid():N}.mcm");

        // CommandExportCalModule runs this once its dialog has given the path.
        Factory.Files.SaveCalModuleFile(path, shift.GetAllVariableIds(true));
        firmware.FindVariableByID(1)!.UpdateRawValue(3000);
        firmware.FindVariableByID(2)!.UpdateRawValue(0);

        // CommandImportCalModule's background import, with I/O assignments skipped.
        Assert.True(new XMLHandler().ReadCalModuleSettingsFromXML(path, TestHostProxy.Progress(), true));
        Assert.Equal(5000, firmware.FindVariableByID(1)!.RawValue);
        Assert.Equal(1, firmware.FindVariableByID(2)!.RawValue);

        File.WriteAllText(path, "corrupt");
        Assert.False(new XMLHandler().ReadCalModuleSettingsFromXML(path, TestHostProxy.Progress(), true));
    }

    [Fact]
    public void SettingsChangeMarksTheFileToSaveAndUndoRedoRestoreIt()
    {
        var (device, firmware, dialogs) = Open();
        var shift = firmware.NavigationTree.Single(n => n.Name == "Shift");
        var viewModel = new TuningSettingsViewModel(Factory.Dialogs, TestHost.Regions);
        viewModel.OnNavigatedTo(To("TuningSettingsView", shift));
        Assert.Equal(2, viewModel.VisibleVariables.Count);
        var shiftRpm = firmware.FindVariableByID(1)!;
        shiftRpm.UpdateRawValue(4000);
        Variable.SaveToFileRequired = false;

        // Offline (no link to the device) the change is only marked for saving.
        viewModel.IncrimentValue("+++");
        Assert.Equal(4100, shiftRpm.RawValue);
        Assert.True(Variable.SaveToFileRequired);
        Assert.False(device.IsConnected);
        viewModel.ChangeValue("5");
        Assert.Contains(dialogs.Calls, c => c.Name == nameof(IDialogs.RequestChangeValue));

        // The page set the undo context to its label, so the shell's undo and redo reach the change.
        firmware.UndoManager.Undo();
        Assert.Equal(4000, shiftRpm.RawValue);
        firmware.UndoManager.Redo();
        Assert.Equal(4100, shiftRpm.RawValue);
        Assert.False(firmware.UndoManager.CanRedo());
    }

    [Fact]
    public void TableInterpolatesAndRoundTripsThroughMtfText()
    {
        var (_, firmware, _) = Open();
        var table = (Table4D)firmware.FindVariableByID(1000)!;
        table.AxisModeX = 1;
        table.AxisModeY = 2;
        table.SizeX = 3;
        table.SizeY = 2;
        new[] { 1000d, 2000, 3000 }.Select((v, i) => (v, i)).ToList().ForEach(a => table.SetAxisValueX(a.i, a.v));
        table.SetAxisValueY(0, 0);
        table.SetAxisValueY(1, 10);
        double[] cells = [10, 20, 30, 110, 120, 130];
        for (int i = 0; i < cells.Length; i++)
        {
            table.SetValueXYZ(0, i / 3, i % 3, cells[i]);
        }

        Assert.Equal(65, table.LookupRawValue2D(0, 5, 1500), 6);
        Assert.Equal(30, table.LookupRawValue2D(0, -1, 9999), 6);
        Assert.Equal(65, table.LookupRawValue4D(0, 5, 1500), 6);

        // ExportTable writes this text to the .mtf; ImportTable reads it back for the paste.
        var path = Path.Combine(Path.GetTempPath(), $"tuning_{Guid.NewGuid():N}.mtf");
        File.WriteAllText(path, table.CopyToClipboardString());
        table.SetValueXYZ(0, 1, 1, 0);
        table.SizeX = 2;
        table.PasteFromClipboardString(File.ReadAllText(path));
        Assert.Equal(3, table.SizeX);
        Assert.Equal(120, table.GetValueXYZ(0, 1, 1));
        Assert.Equal(2, table.AxisModeY);

        // A file without the table header changes nothing.
        table.PasteFromClipboardString("not a table");
        Assert.Equal(120, table.GetValueXYZ(0, 1, 1));

        // Copied and pasted where the decimal separator is a comma, a fractional axis value keeps its place.
        table.SetAxisValueY(1, 10.5);
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            table.PasteFromClipboardString(table.CopyToClipboardString());
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        Assert.Equal(10.5, table.AxisDataY[1]);
        Assert.Equal(120, table.GetValueXYZ(0, 1, 1));

        // The axis editor's change of a breakpoint to a value already on the axis is refused whole.
        var axis = new TableAxis(32);
        axis.Add(1000);
        axis.Add(2000);
        Assert.False(axis.ChangeAt(0, 2000));
        Assert.Equal((2, 1000d), (axis.Count, axis.ValueAt(0)));
    }

    [Fact]
    public void InputNodeLoadsItsSettingsAndGpLogicNodeReachesItsView()
    {
        var (_, firmware, _) = Open();

        // The mapped input loader builds the Enable and Config groups; Config shows for sources >= 10.
        var input = firmware.NavigationTree.Single(n => n.Name == "Ain1");
        Assert.Equal(new[] { "Ain1Enable", "Ain1Config" }, input.VariablesGroups.Select(g => g.Name));
        var config = input.VariablesGroups[1];
        firmware.FindVariableByID(400)!.UpdateRawValue(3);
        Assert.False(config.IsVisible);
        firmware.FindVariableByID(400)!.UpdateRawValue(12);
        Assert.True(config.IsVisible);

        var gpLogic = firmware.NavigationTree.Single(n => n.Name == "GpLogic1");
        new InputOutputConfigViewModel(TestHost.Regions).OnNavigatedTo(To("InputOutputConfigView", gpLogic));
        Assert.Contains(TestHost.Navigations, n => n.Region == "RegionInputOutputConfig" && n.View == "GpLogicView");

        // Set A compares channel 1 with a static 50; the edit is one undo step.
        var viewModel = new GpLogicViewModel(TestHost.Regions);
        viewModel.OnNavigatedTo(To("GpLogicView", gpLogic));
        Assert.Equal(4, viewModel.LogicSets.Count);
        var setA = viewModel.LogicSets[0];
        setA.InputChannelId = 1;
        setA.Operator = GpLogicOperator.GreaterThan;
        setA.StaticValue = 50;
        var logic = (VariableGpLogicConfig)firmware.FindVariableByID(300)!;
        Assert.Equal(GpLogicOperator.GreaterThan, logic.LogicSet(GpLogicSetIndex.A).Operator);
        Assert.Equal(50, logic.LogicSet(GpLogicSetIndex.A).CompareValue);
        Assert.Equal(firmware.Runtimes.GetRuntime(1).Label, setA.InputChannelLabel);
        firmware.UndoManager.Undo();
        Assert.Equal(0, setA.StaticValue);

        // Switching the comparison mode is one undo step too: the second undo takes back the operator.
        setA.ComparisonMode = GpLogicComparisonMode.Channel;
        firmware.UndoManager.Undo();
        firmware.UndoManager.Undo();
        Assert.Equal(GpLogicComparisonMode.Value, setA.ComparisonMode);
        Assert.NotEqual(GpLogicOperator.GreaterThan, setA.Operator);

        // A switch input of firmware 0.27.1 or newer has one Pulldown row, off the switch type's bit 0.
        var device = TestMvic.Load(TestMvic.Definition
            .Replace("<Variable ID=\"1000\"", "<Variable ID=\"410\" DataType=\"UInt16\" Abbreviation=\"Sw1Source\" Max=\"1000\" /><Variable ID=\"411\" DataType=\"UInt8\" Abbreviation=\"Sw1Config\" Max=\"255\" /><Variable ID=\"1000\"")
            .Replace("</Navigation>", "<NavTreeItem Name=\"Sw1\" Label=\"Switch 1\" Type=\"SwitchInputConfig\"><VariablesGroup Name=\"Sw1Group\"><VarRef Type=\"Setting\" VarID=\"410\" Key=\"Source\" /><VarRef Type=\"Setting\" VarID=\"411\" Key=\"Config\" /></VariablesGroup></NavTreeItem></Navigation>"));
        var rows = ((IValvarioFirmware)device.Firmware).NavigationTree.Single(n => n.Name == "Sw1").VariablesGroups[1].VariablesForDisplay;
        Assert.Equal(32u, Assert.Single(rows, r => r.Key == "Pulldown").BitMask);
        Assert.Equal("SwitchType", Assert.Single(rows, r => r.BitMask == 1).Key);
    }

    [Fact]
    public void EachNodeTypeReachesItsTuningView()
    {
        var (_, firmware, _) = Open();
        var tree = new TuningTreeViewModel(TestHost.Regions, Factory.Dialogs);
        var expected = new Dictionary<string, string>
        {
            ["Shift"] = "TuningSettingsView",
            ["ShiftMap"] = "Table4DView",
            ["Stream0"] = "CANStreamView",
            ["Stream1"] = "CanStreamAdvView",
            ["GpLogic1"] = "GpLogicView",
            ["Scripts"] = "ScriptManagementView",
            ["Ain1"] = "TuningSettingsView",
        };
        foreach (var (name, view) in expected)
        {
            TestHostProxy.Of(TestHost.Regions).Calls.Clear();
            tree.SelectedNode = firmware.NavigationTree.Single(n => n.Name == name);
            var navigation = Assert.Single(TestHost.Navigations, n => n.Region == "RegionTuning");
            Assert.Equal(view, navigation.View);
            Assert.Same(tree.SelectedNode, navigation.Parameters!["NavItem"]);
        }
    }
}
