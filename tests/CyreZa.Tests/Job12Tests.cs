using CyreZa.Core;
using CyreZa.Core.Languages;
using Valvario.Common;

namespace CyreZa.Tests;

[Collection("App")]
public class Job12Tests
{
    [Fact]
    public void ShutdownStopsLoggingAndCommsAndSavesGaugeLayoutAndUserDevices()
    {
        AppHost.Start();
        var app = Factory.AppController;
        var dir = Directory.CreateTempSubdirectory("job12").FullName;
        var layoutPath = Path.Combine(dir, "gauges.glf");
        File.WriteAllText(layoutPath, "<ValvarioGaugeLayout Title=\"Job12\"><Tabs /></ValvarioGaugeLayout>");
        AppConfig.Write("Paths", "GaugeLayoutPath_updm4", layoutPath);
        AppConfig.Write("Paths", "UserDeviceFileInitDir", dir);

        using var deviceLoaded = new ManualResetEventSlim();
        EventHandler<DeviceEventArgs> onLoaded = (_, _) => deviceLoaded.Set();
        app.NewDeviceLoaded += onLoaded;
        app.SetDevice(Factory.CreateDevice(CyreZa.Core.DeviceTypes.uPDM4, 2));
        Assert.True(deviceLoaded.Wait(2000));
        app.NewDeviceLoaded -= onLoaded;

        new GaugesViewModel().LoadGaugesLayout();
        GaugesViewModel.Layout.MarkAsUnsaved();
        var userDevice = new UserDevice("Job12Device");
        app.UserDevices.AddUserDevice(userDevice);
        Factory.DataLogger.Start();
        app.CommsManager.Start();
        using var listChanged = new ManualResetEventSlim();
        EventHandler onChanged = (_, _) => listChanged.Set();
        try
        {
            app.Shutdown();

            Assert.Equal(DataLoggingStatus.Stopped, Factory.DataLogger.Status);
            Assert.False(GaugesViewModel.Layout.SaveRequired);
            Assert.Contains("CreationDate", File.ReadAllText(layoutPath));
            // The user device file is named as UserDevice.SaveDeviceToFile composes it.
            Assert.True(File.Exists($"{dir}\\Job12Device.mdv"));

            // Comms stopped: a device found now never reaches the device list.
            app.CommsManager.AvailableDevicesListChanged += onChanged;
            AppHost.ReceiveUpdm4IdFrame(1);
            AppHost.ReceiveUpdm4IdFrame(1);
            Assert.False(listChanged.Wait(3 * CommunicationsManager.DetectionInterval));
        }
        finally
        {
            app.CommsManager.AvailableDevicesListChanged -= onChanged;
            app.UserDevices.DeleteUserDevice(userDevice);
            // SetDevice(null) would close the device through the test's inline dispatcher, which
            // re-enters the close; the test only drops its device.
            typeof(ApplicationController).GetProperty(nameof(ApplicationController.CurrentDevice))!.SetValue(app, null);
        }
    }

    [Fact]
    public void SettingsWrittenThroughAppConfigAreReadBackWithinTheirLimits()
    {
        AppHost.Start();

        AppConfig.GaugeRefreshRate = 12.5f;
        Assert.Equal(12.5f, Factory.AppConfigStorage.Read("Options", "LiveRefreshRate", 0f));
        Assert.Equal(12.5f, AppConfig.GaugeRefreshRate);
        AppConfig.GaugeRefreshRate = 100;
        Assert.Equal(60f, AppConfig.GaugeRefreshRate);
        AppConfig.GridSnapSize = 0;
        Assert.Equal(1, AppConfig.GridSnapSize);
        Assert.True(AppConfig.ShowCANHelp);
    }

    [Fact]
    public void HelpKeyGivesItsTextsAndMissingKeysFallBack()
    {
        var help = new HelpViewModel { HelpKey = "CanBrpPtc" };
        Assert.Equal(Language.FindHelpString("CanBrpPtc2"), help.HelpTextSecondary);
        Assert.True(help.HasSecondaryText);

        help.HelpKey = "ActiveLevel";
        Assert.Equal("Active Level", help.HelpTextMain);
        Assert.Equal("", help.HelpTextSecondary);
        Assert.False(help.HasSecondaryText);
        Assert.Equal("", help.HelpTextHint);

        Assert.Null(Language.FindHelpString("NoSuchHelpKey"));
        Assert.Equal("Fallback", Language.FindHelpString("NoSuchHelpKey", "Fallback"));
        Assert.Equal("Store complete", StringsGeneral.StoreComplete);
    }

    [Fact]
    public void EventLogReceivesLoggedMessagesAtItsLevel()
    {
        var shown = new List<string>();
        EventHandler<FrontEndLoggerEventArgs> onLog = (_, e) =>
        {
            if (e.Message.StartsWith("Job12:")) lock (shown) shown.Add(e.Message);
        };
        FrontEndLogger.NewFrontEndLog += onLog;
        try
        {
            Factory.Logger.Log("Job12: device opened", LogLevel.Informative);
            Factory.Logger.Log("Job12: frame detail", LogLevel.Debug);
        }
        finally
        {
            FrontEndLogger.NewFrontEndLog -= onLog;
        }

        Assert.Equal(["Job12: device opened"], shown);
    }

    [Fact]
    public void ScriptSavedAndOpenedBackKeepsItsText()
    {
        AppHost.Start();
        var path = Path.Combine(Directory.CreateTempSubdirectory("job12").FullName, "blink.mec");
        var editor = new CodeEditorViewModel { ScriptText = "var on = 1;\n\tout(2, on); // blink\n" };

        editor.SaveScriptAs(path);
        var reopened = new CodeEditorViewModel();
        reopened.OpenScript(path);

        Assert.Equal(editor.ScriptText, reopened.ScriptText);
        Assert.Equal("blink.mec", reopened.FileName);
        Assert.Equal(path, Factory.Files.MecScriptFile.FullPath);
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
