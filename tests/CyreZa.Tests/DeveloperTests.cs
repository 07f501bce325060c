using System.Text;
using System.Xml;
using CyreZa.Core;
using Valvario.Common;
using Prism.Services.Dialogs;

namespace CyreZa.Tests;

/// <summary>Developer jobs: object editing through the "VariablePropertiesView" and "ObjectListView" dialogs, and the key generators.</summary>
[Collection("App")]
public class DeveloperTests
{
    [Fact]
    public void NewVariableIsCreatedAndListed()
    {
        var device = TestMvic.Load();
        Factory.AppController.SetDevice(device);
        var firmware = (IValvarioFirmware)device.Firmware;

        // TuningSettingsViewModel.CreateNewVariable asks Dialogs.ShowVariableProperties(null), which opens this.
        var properties = new VariablePropertiesViewModel(Factory.Dialogs);
        string? result = null;
        properties.RequestClose += r => result = r.Parameters.GetValue<string>("Result");
        properties.OnDialogOpened(new DialogParameters { { "Title", "Create New Variable" }, { "CreateNew", true }, { "Variable", null } });
        properties.ID = 500;
        properties.Abreviation = "Idle";
        properties.ButtonOK();
        Assert.Equal("true", result);
        Assert.Equal("Idle", firmware.FindVariableByID(500)!.Abbreviation);

        // Reopened on the variable and confirmed untouched, the dialog keeps its help key.
        firmware.FindVariableByID(500)!.HelpKey = "IdleHelp";
        properties.OnDialogOpened(new DialogParameters { { "Title", "Variable Properties" }, { "Variable", firmware.FindVariableByID(500) } });
        properties.ButtonOK();
        Assert.Equal("IdleHelp", firmware.FindVariableByID(500)!.HelpKey);

        // CommandDevVariables shows the object list of the firmware's variables.
        var list = new ObjectListViewModel(Factory.Dialogs);
        list.OnDialogOpened(new DialogParameters { { "Title", "Variables" }, { "ObjectType", ObjectTypes.Variables }, { "ObjectID", -1 } });
        list.FilterText = "500";
        Assert.Equal(500, Assert.Single(list.FilteredListItems!).ID);
    }

    [Fact]
    public void StatusListEditIsUndoneByCancelAndAWrittenListReadsBack()
    {
        var device = TestMvic.Load();
        Factory.AppController.SetDevice(device);
        var onOff = ((IValvarioFirmware)device.Firmware).EnumLists.FindEnumListById(10);
        var label = onOff.Label;

        // CommandDevStatusLists shows the status lists; the edit gives the list ID 11 and a new label.
        var dialogs = TestHostProxy.Create<IDialogs>((m, a) =>
        {
            if (m.Name != nameof(IDialogs.DirectEntryNumericText)) return null;
            (a[1], a[2]) = (11d, "Switch");
            return true;
        });
        var list = new ObjectListViewModel(dialogs);
        list.OnDialogOpened(new DialogParameters { { "Title", "Status Lists" }, { "ObjectType", ObjectTypes.StatusLists }, { "ObjectID", -1 } });
        list.SelectedItem = onOff;
        list.CommandEditItem.Execute(null);
        Assert.Equal(11, onOff.ID);
        list.CommandCancel.Execute(null);
        Assert.Equal((10, label), (onOff.ID, onOff.Label));

        // XMLHandler writes each list of a saved definition so; the reader takes its items back.
        var xml = new StringBuilder();
        var writer = XmlWriter.Create(xml);
        onOff.WriteSelfToXML(ref writer);
        writer.Flush();
        var document = new XmlDocument();
        document.LoadXml(xml.ToString());
        Assert.Equal(new long[] { 0, 1 }, new EnumList(document.DocumentElement!).GetListValues());
    }

    [Fact]
    public void DeveloperKeysRepeatForTheSameInputAndDifferBetweenMethods()
    {
        // The arguments ShellViewModel.GenerateScriptKey and GenerateVehicleIntegrationKey pass;
        // the preset ID 0 equals the script key's level, so only the method differs.
        uint ScriptKey(uint serial) => KeyGen.GenerateKey((uint)KeyGenTypes.MecScript, serial, (uint)ValvarioPassword.ValvarioUnlockLevel.Options);
        uint IntegrationKey(uint serial, uint preset) => KeyGen.GenerateKey((uint)KeyGenTypes.VehicleIntegration, serial, preset);

        Assert.Equal(ScriptKey(1234), ScriptKey(1234));
        Assert.Equal(IntegrationKey(1234, 0), IntegrationKey(1234, 0));
        Assert.NotEqual(ScriptKey(1234), IntegrationKey(1234, 0));
        Assert.NotEqual(ScriptKey(1234), ScriptKey(1235));
    }
}
