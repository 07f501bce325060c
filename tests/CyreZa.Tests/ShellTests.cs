using System.Reflection;
using CyreZa.Core;

namespace CyreZa.Tests;

/// <summary>The shell: its states and menus, the startup argument, the device list, and the shutdown.</summary>
[Collection("App")]
public class ShellTests
{
    /// <summary>Region and view of the last navigation the program requested.</summary>
    private static (string, string) LastNavigation => TestHost.Navigations.Select(n => (n.Region, n.View)).Last();

    [Fact]
    public void MenusMoveBetweenStatesAndTheMachineRefusesTheRest()
    {
        var shell = TestHost.Start();
        var machine = Factory.AppController.AppStateMachine;
        try
        {
            // Scripting is enabled in developer mode only.
            shell.CommandOpenScripting.Execute(null);
            Assert.Equal(ApplicationStates.AllClosed, machine.CurrentState);

            AppConfig.DeveloperMode = true;
            shell.CommandOpenScripting.Execute(null);
            Assert.Equal(ApplicationStates.ScriptingOpen, machine.CurrentState);
            Assert.Equal(("RegionMain", "MainWindowView"), LastNavigation);

            // Scripting is left only through its close: no cal file, CAN Studio or log-file state.
            Assert.False(machine.CanOpenCalFile || machine.CanOpenCanStudio);
            shell.CommandOpenCanStudio.Execute(null);
            Assert.False(machine.SetState(ApplicationStates.LogFileOpen));
            Assert.Equal(ApplicationStates.ScriptingOpen, machine.CurrentState);

            shell.CommandCloseScripting.Execute(null);
            Assert.Equal(ApplicationStates.AllClosed, machine.CurrentState);
            Assert.Equal(("RegionMain", "WelcomeView"), LastNavigation);

            // The welcome screen opens log files, and only from there is LogFileOpen entered.
            Assert.True(machine.CanOpenLogFile);
            Assert.True(machine.SetState(ApplicationStates.LogFileOpen));
            Assert.Equal(("RegionMain", "MainWindowView"), LastNavigation);
            Assert.False(machine.SetState(ApplicationStates.LogFileOpen));
        }
        finally
        {
            AppConfig.DeveloperMode = false;
            machine.SetState(ApplicationStates.AllClosed);
        }
    }

    [Fact]
    public void StartupArgumentGoesToTheLogOrCalFileHandler()
    {
        TestHost.Start();
        var dir = Directory.CreateTempSubdirectory("startup").FullName;
        var opening = new List<IFileType>();
        using var logOpening = new ManualResetEventSlim();
        EventHandler<FileEventArgs> onOpening = (_, e) =>
        {
            lock (opening) opening.Add(e.FileType);
            if (e.FileType == Factory.Files.LogFile) logOpening.Set();
        };
        FileHandler.FileOpeningEvent += onOpening;
        var startupComplete = typeof(FileHandler).GetField("_startupComplete", BindingFlags.NonPublic | BindingFlags.Instance)!;
        try
        {
            // Each run stands for a new start of the program with one argument.
            foreach (var name in new[] { "calibration.mcf", "session.mlf", "missing.mlf" })
            {
                if (name != "missing.mlf") File.WriteAllText(Path.Combine(dir, name), "not a real file");
                ApplicationController.StartupArgs = [Path.Combine(dir, name)];
                startupComplete.SetValue(Factory.Files, false);
                Factory.Files.RunStartupArgs();
            }
            Assert.True(logOpening.Wait(5000));

            // Only the first argument of a start is used, once.
            ApplicationController.StartupArgs = [Path.Combine(dir, "calibration.mcf")];
            Factory.Files.RunStartupArgs();
        }
        finally
        {
            FileHandler.FileOpeningEvent -= onOpening;
            ApplicationController.StartupArgs = null!;
        }

        lock (opening)
        {
            Assert.Equal([Factory.Files.CalFile, Factory.Files.LogFile], opening);
        }
        Assert.Equal(Path.Combine(dir, "session.mlf"), Factory.Files.LogFile.FullPath);
    }

    [Fact]
    public void DetectionIntervalFillsTheDeviceListOnlyOnTheWelcomeScreen()
    {
        TestHost.Start();
        var comms = Factory.AppController.CommsManager;
        using var listChanged = new ManualResetEventSlim();
        EventHandler onChanged = (_, _) => listChanged.Set();
        comms.AvailableDevicesListChanged += onChanged;
        try
        {
            Factory.AppController.SetAppState(ApplicationStates.ScriptingOpen);
            // The first frame makes the device discoverable, the second is its answer.
            TestHost.ReceiveUpdm4IdFrame(2);
            TestHost.ReceiveUpdm4IdFrame(2);
            Assert.False(listChanged.Wait(2 * CommunicationsManager.DetectionInterval));

            Factory.AppController.SetAppState(ApplicationStates.AllClosed);
            Assert.True(listChanged.Wait(4 * CommunicationsManager.DetectionInterval));
            Assert.Contains(comms.AvailableDevices, d => d.DeviceType == DeviceTypes.uPDM4 && d.BaseAddress == 0x4020);
        }
        finally
        {
            comms.AvailableDevicesListChanged -= onChanged;
            Factory.AppController.SetAppState(ApplicationStates.AllClosed);
        }
    }

    [Fact]
    public void ShutdownStopsLoggingAndCommsAndSavesGaugeLayoutAndUserDevices()
    {
        TestHost.Start();
        var app = Factory.AppController;
        var dir = Directory.CreateTempSubdirectory("shutdown").FullName;
        var layoutPath = Path.Combine(dir, "gauges.glf");
        File.WriteAllText(layoutPath, "<ValvarioGaugeLayout Title=\"Bench\"><Tabs /></ValvarioGaugeLayout>");
        AppConfig.Write("Paths", "GaugeLayoutPath_updm4", layoutPath);
        AppConfig.Write("Paths", "UserDeviceFileInitDir", dir);

        TestHost.AfterDeviceAnnounced(() => app.SetDevice(Factory.CreateDevice(CyreZa.Core.DeviceTypes.uPDM4, 2)));

        new GaugesViewModel().LoadGaugesLayout();
        GaugesViewModel.Layout.MarkAsUnsaved();
        var userDevice = new UserDevice("BenchDevice");
        app.UserDevices.AddUserDevice(userDevice);
        Factory.DataLogger.Start();
        using var listChanged = new ManualResetEventSlim();
        EventHandler onChanged = (_, _) => listChanged.Set();
        try
        {
            app.Shutdown();

            Assert.Equal(DataLoggingStatus.Stopped, Factory.DataLogger.Status);
            Assert.False(GaugesViewModel.Layout.SaveRequired);
            Assert.Contains("CreationDate", File.ReadAllText(layoutPath));
            // The user device file is named as UserDevice.SaveDeviceToFile composes it.
            Assert.True(File.Exists($"{dir}\\BenchDevice.mdv"));

            // Comms stopped: a device found now never reaches the device list.
            app.CommsManager.AvailableDevicesListChanged += onChanged;
            TestHost.ReceiveUpdm4IdFrame(1);
            TestHost.ReceiveUpdm4IdFrame(1);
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
}
