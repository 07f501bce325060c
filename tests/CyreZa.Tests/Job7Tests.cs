using System.Reflection;
using CyreZa.Core;
using Prism.Regions;
using Prism.Services.Dialogs;
using Valvario.CAN;

namespace CyreZa.Tests;

/// <summary>
/// Tests that touch the process-wide Factory and ApplicationController state. They run alone, after
/// the parallel tests, because shutting the CAN adapters down releases every PCAN channel.
/// </summary>
[CollectionDefinition("App", DisableParallelization = true)]
public class AppCollection
{
}

/// <summary>
/// Stands in for the WPF host's dialogs and region manager: calls are recorded, questions are
/// answered yes, other members return their default (an interface gets another stand-in).
/// </summary>
public class HostStandIn : DispatchProxy
{
    public List<(string Name, object?[] Args)> Calls { get; } = new();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        lock (Calls)
        {
            Calls.Add((method!.Name, args ?? []));
        }
        var type = method.ReturnType;
        if (type == typeof(bool))
        {
            return method.Name == nameof(IDialogs.AskQuestion);
        }
        if (type.IsInterface)
        {
            return Create(type, typeof(HostStandIn));
        }
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}

/// <summary>
/// Starts Core as App.StartupTasks and ShellView do (settings, dialogs, file types, device
/// signatures, the shell view model), without a CAN adapter and without starting the comms manager.
/// </summary>
internal static class AppHost
{
    private static ShellViewModel? _shell;

    public static HostStandIn Regions { get; } = (HostStandIn)(object)DispatchProxy.Create<IRegionManager, HostStandIn>();

    public static ShellViewModel Start()
    {
        TestUiFactory.Install();
        Factory.SetDialogs(DispatchProxy.Create<IDialogs, HostStandIn>());
        if (Factory.Files.CalFile == null)
        {
            Factory.Files.InitFileTypes();
        }
        if (Devices.DeviceConstantsList.Count == 0)
        {
            // The first half of Devices.CreateDeviceSignatures: its second half builds an MTC, whose
            // TCP client hooks the WPF application's Exit event.
            typeof(Devices).GetProperty(nameof(Devices.DeviceConstantsList))!.SetValue(null, Factory.CreateDeviceConstants());
        }
        Factory.AppController.SetAppState(ApplicationStates.AllClosed);
        return _shell ??= new ShellViewModel(DispatchProxy.Create<IDialogService, HostStandIn>(), Factory.Dialogs,
            (IRegionManager)(object)Regions);
    }

    /// <summary>Region and view of the last navigation the program requested.</summary>
    public static (object? Region, object? View) LastNavigation
    {
        get
        {
            lock (Regions.Calls)
            {
                var call = Regions.Calls.Last(c => c.Name == nameof(IRegionManager.RequestNavigate));
                return (call.Args[0], call.Args[1]);
            }
        }
    }

    /// <summary>Sends the ID frame a µPDM4 (rev 2) in the given slot broadcasts, as the CAN adapter hands it on.</summary>
    public static void ReceiveUpdm4IdFrame(int slot)
    {
        var frame = CanDataStd.RentAndFill(0x4000 + slot * 0x10, 8, [0xDE, 0x96, (byte)slot, 0, 0, 0, 0, 0], true)!;
        frame.Direction = Valvario.Common.MessageDirections.Receive;
        Factory.AppController.CommsManager.OnNewCommsMessageReceived(frame, false);
        CanDataStd.Return(frame);
    }
}

[Collection("App")]
public class Job7Tests
{
    [Fact]
    public void MenusMoveBetweenStatesAndTheMachineRefusesTheRest()
    {
        var shell = AppHost.Start();
        var machine = Factory.AppController.AppStateMachine;
        try
        {
            // Scripting is enabled in developer mode only.
            shell.CommandOpenScripting.Execute(null);
            Assert.Equal(ApplicationStates.AllClosed, machine.CurrentState);

            AppConfig.DeveloperMode = true;
            shell.CommandOpenScripting.Execute(null);
            Assert.Equal(ApplicationStates.ScriptingOpen, machine.CurrentState);
            Assert.Equal(("RegionMain", "MainWindowView"), AppHost.LastNavigation);

            // Scripting is left only through its close: no cal file, CAN Studio or log-file state.
            Assert.False(machine.CanOpenCalFile || machine.CanOpenCanStudio);
            shell.CommandOpenCanStudio.Execute(null);
            Assert.False(machine.SetState(ApplicationStates.LogFileOpen));
            Assert.Equal(ApplicationStates.ScriptingOpen, machine.CurrentState);

            shell.CommandCloseScripting.Execute(null);
            Assert.Equal(ApplicationStates.AllClosed, machine.CurrentState);
            Assert.Equal(("RegionMain", "WelcomeView"), AppHost.LastNavigation);

            // The welcome screen opens log files, and only from there is LogFileOpen entered.
            Assert.True(machine.CanOpenLogFile);
            Assert.True(machine.SetState(ApplicationStates.LogFileOpen));
            Assert.Equal(("RegionMain", "MainWindowView"), AppHost.LastNavigation);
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
        AppHost.Start();
        var dir = Directory.CreateTempSubdirectory("job7").FullName;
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
        AppHost.Start();
        var comms = Factory.AppController.CommsManager;
        using var listChanged = new ManualResetEventSlim();
        EventHandler onChanged = (_, _) => listChanged.Set();
        comms.AvailableDevicesListChanged += onChanged;
        comms.Start();
        try
        {
            Factory.AppController.SetAppState(ApplicationStates.ScriptingOpen);
            // The first frame makes the device discoverable, the second is its answer.
            AppHost.ReceiveUpdm4IdFrame(2);
            AppHost.ReceiveUpdm4IdFrame(2);
            Assert.False(listChanged.Wait(2 * CommunicationsManager.DetectionInterval));

            Factory.AppController.SetAppState(ApplicationStates.AllClosed);
            Assert.True(listChanged.Wait(4 * CommunicationsManager.DetectionInterval));
            Assert.Contains(comms.AvailableDevices, d => d.DeviceType == DeviceTypes.uPDM4 && d.BaseAddress == 0x4020);
        }
        finally
        {
            comms.Stop();
            comms.AvailableDevicesListChanged -= onChanged;
            Factory.AppController.SetAppState(ApplicationStates.AllClosed);
        }
    }
}
