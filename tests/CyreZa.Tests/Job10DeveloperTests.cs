using CyreZa.Core;
using Prism.Services.Dialogs;

namespace CyreZa.Tests;

/// <summary>Job 31: developer object editing through the "VariablePropertiesView" and "ObjectListView" dialogs.</summary>
[Collection("App")]
public class Job10DeveloperTests
{
    [Fact]
    public void NewVariableIsCreatedAndListed()
    {
        var device = Job10Device.Load();
        TestDialogs.Install();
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

        // CommandDevVariables shows the object list of the firmware's variables.
        var list = new ObjectListViewModel(Factory.Dialogs);
        list.OnDialogOpened(new DialogParameters { { "Title", "Variables" }, { "ObjectType", ObjectTypes.Variables }, { "ObjectID", -1 } });
        list.FilterText = "500";
        Assert.Equal(500, Assert.Single(list.FilteredListItems!).ID);
    }
}
