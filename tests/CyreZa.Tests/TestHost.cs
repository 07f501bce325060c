using System.Collections.Concurrent;
using System.Reflection;
using System.Xml;
using CyreZa.Core;
using Peak.Can.Basic;
using Peak.Can.Basic.BackwardCompatibility;
using Prism.Regions;
using Prism.Services.Dialogs;
using Valvario.CAN;
using Valvario.Common;

namespace CyreZa.Tests;

/// <summary>
/// Tests that touch the process-wide Factory and ApplicationController state, the CAN adapters and
/// the simulated buses. They run one at a time, after the parallel tests.
/// </summary>
[CollectionDefinition("App", DisableParallelization = true)]
public class AppCollection
{
}

/// <summary>
/// Stands in for the WPF host of CyreZa.Core in tests: dispatcher actions run at once on the
/// calling thread and settings live in memory. It builds no views.
/// </summary>
internal sealed class TestUiFactory : IUiFactory, IAppConfigStorage
{
    private static readonly TestUiFactory _instance = new();
    // Scan timers and CAN threads read settings while a test writes them.
    private readonly ConcurrentDictionary<string, string> _settings = new();

    // One host for all tests: a test installing it again keeps the settings another is using.
    public static void Install() => Factory.SetUiFactory(_instance);

    public Version AppVersion { get; } = new Version(1, 0);
    public IAppConfigStorage AppConfigStorage => this;
    [ThreadStatic] private static Queue<Action>? _posted;

    /// <summary>
    /// Runs the action at once, except that an action posted (not waited for) while a dispatched
    /// action runs waits until that one is done, as on the program's dispatcher.
    /// </summary>
    public void RunDispatcherAction(Action action, bool wait = false)
    {
        if (_posted != null)
        {
            if (wait) action(); else _posted.Enqueue(action);
            return;
        }
        _posted = new Queue<Action>();
        try
        {
            action();
            while (_posted.TryDequeue(out var next)) next();
        }
        finally
        {
            _posted = null;
        }
    }

    public string Read(string path, string key, string fallback = "") => _settings.GetValueOrDefault($"{path}/{key}", fallback);
    public T Read<T>(string path, string key, T fallback = default) where T : struct =>
        !_settings.TryGetValue($"{path}/{key}", out var value) ? fallback
        : typeof(T).IsEnum ? Enum.Parse<T>(value) : (T)Convert.ChangeType(value, typeof(T));
    public void Write(string path, string key, string value) => _settings[$"{path}/{key}"] = value;
    public void Write<T>(string path, string key, T value) where T : struct => _settings[$"{path}/{key}"] = value.ToString()!;

    public void CreateStartupItems() { }
    public void ShutdownUserInterface() { }
    public string SelectFolder(string currentPath = null!) => currentPath;
    public ILoggingTab CreateLoggingTab(XmlNode tabNode, ILoggingLayout parentLayout) => TestHostProxy.Tab<ILoggingTab>(tabNode);
    public ILoggingTab CreateLoggingTab(int id, ILoggingLayout parentLayout, string header = "New Tab") => TestHostProxy.Tab<ILoggingTab>(TestHostProxy.TabNode("Name", header));
    public ILoggingView CreateLoggingView(XmlNode viewNode, ILoggingLayout parentLayout, ILoggingLayoutItem parent) => throw new NotSupportedException();
    public ILoggingView CreateLoggingView(ILoggingLayout parentLayout, ILoggingLayoutItem parent) => throw new NotSupportedException();
    public ILoggingChart CreateLoggingChart(XmlNode chartNode, ILoggingLayout parentLayout, ILoggingLayoutItem parent) => throw new NotSupportedException();
    public ILoggingChart CreateLoggingChart(DataLoggingChartTypes chartType, ILoggingLayout parentLayout, ILoggingLayoutItem parent) => throw new NotSupportedException();
    public IGaugeTab CreateGaugeTab(GaugesLayout parentLayout, XmlNode gaugeTab) => TestHostProxy.Tab<IGaugeTab>(gaugeTab);
    public IGaugeTab CreateGaugeTab(GaugesLayout parentLayout, string header) => TestHostProxy.Tab<IGaugeTab>(TestHostProxy.TabNode("Header", header));
    public IGauge CreateGauge(IGaugeTab parentTab, XmlNode gaugeNode) => throw new NotSupportedException();
    public IGauge CreateGauge(IGaugeTab parentTab, GaugeTypes gaugeType, string title, double top = 5, double left = 5) => throw new NotSupportedException();
}

/// <summary>
/// Stands in for the host's parts that CyreZa.Core reaches through interfaces: the dialogs, the
/// dialog service, the region manager, progress dialogs and the layout tabs the UI factory builds.
/// Each call is recorded and goes to the handler; a call it leaves unanswered returns another
/// stand-in for an interface, else the default of its type.
/// </summary>
public class TestHostProxy : DispatchProxy
{
    private Func<MethodInfo, object?[], object?> _handler = (_, _) => null;

    /// <summary>Name and arguments of each call, in order.</summary>
    public ConcurrentQueue<(string Name, object?[] Args)> Calls { get; } = new();

    public static T Create<T>(Func<MethodInfo, object?[], object?>? handler = null) where T : class
    {
        var proxy = DispatchProxy.Create<T, TestHostProxy>();
        if (handler != null) Of(proxy)._handler = handler;
        return proxy;
    }

    /// <summary>The stand-in behind an interface that <see cref="Create{T}"/> made.</summary>
    public static TestHostProxy Of(object proxy) => (TestHostProxy)proxy;

    /// <summary>
    /// A layout tab as the host builds it from its Tab element (the host's tabs hold views, charts
    /// and gauges): this one keeps the element and writes it back unchanged.
    /// </summary>
    public static T Tab<T>(XmlNode node) where T : class => Create<T>((m, a) => m.Name switch
    {
        nameof(IXmlReadWritable.WriteSelfToXML) => Run(() => node.WriteTo((XmlWriter)a[0]!)),
        "get_Header" or "get_Name" => node.Attributes?["Header"]?.Value ?? node.Attributes?["Name"]?.Value ?? "",
        "get_Device" => node.Attributes?["Device"]?.Value,
        "get_Gauges" => new List<IGauge>(),
        "get_NavigationTriggers" => new List<INavTreeItem>(),
        _ => null,
    });

    /// <summary>The Tab element of a new tab: Header for a gauge tab, Name for a logging tab.</summary>
    public static XmlNode TabNode(string attribute, string header)
    {
        var doc = new XmlDocument();
        var tab = doc.CreateElement("Tab");
        tab.SetAttribute(attribute, header);
        return tab;
    }

    /// <summary>A progress dialog that completes at 100 % and can be cancelled, as the host's does.</summary>
    public static IProgressDialog Progress()
    {
        var cancel = new CancellationTokenSource();
        bool completed = false;
        return Create<IProgressDialog>((m, a) => m.Name switch
        {
            nameof(IProgressDialog.UpdateProgress) when a.Length == 1 => completed |= (double)a[0]! >= 100,
            nameof(IProgressDialog.Cancel) => Run(cancel.Cancel),
            "get_" + nameof(IProgressDialog.IsCompleted) => completed,
            "get_" + nameof(IProgressDialog.CancelToken) => cancel.Token,
            "get_" + nameof(IProgressDialog.IsCancelRequested) => cancel.IsCancellationRequested,
            _ => null,
        });
    }

    private static object? Run(Action action)
    {
        action();
        return null;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        args ??= [];
        Calls.Enqueue((method!.Name, args));
        var result = _handler(method, args);
        var type = method.ReturnType;
        return result ?? (type.IsInterface ? Create(type, typeof(TestHostProxy))
            : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
    }
}

/// <summary>
/// The host's dialogs: questions answered yes, progress dialogs that complete at 100 %, and the
/// answers a test sets by dialog name; every call is recorded. One instance serves the shell and
/// Factory.Dialogs; <see cref="Install"/> clears what the previous test set.
/// </summary>
internal sealed class TestDialogs
{
    public static TestDialogs Instance { get; } = new();

    private TestDialogs()
    {
        Proxy = TestHostProxy.Create<IDialogs>((m, a) => Answers.TryGetValue(m.Name, out var answer) ? answer : m.Name switch
        {
            nameof(IDialogs.CreateProgressDialog) => TestHostProxy.Progress(),
            nameof(IDialogs.AskQuestion) => true,
            _ => null,
        });
    }

    public IDialogs Proxy { get; }

    public ConcurrentDictionary<string, object> Answers { get; } = new();

    public ConcurrentQueue<(string Name, object?[] Args)> Calls => TestHostProxy.Of(Proxy).Calls;

    public static TestDialogs Install()
    {
        TestUiFactory.Install();
        Instance.Answers.Clear();
        Instance.Calls.Clear();
        Factory.SetDialogs(Instance.Proxy);
        return Instance;
    }
}

/// <summary>
/// Core started once as App.StartupTasks and ShellView do it, with the PEAK adapter chosen in the
/// settings. On this machine ApplicationController.LoadDependencies stops at
/// Devices.CreateDeviceSignatures (after the file types, the file events and the device
/// constants): the MTC it builds opens EthernetTcpClients, whose constructor hooks
/// System.Windows.Application.Exit (PresentationFramework). What it does after that line is joined
/// here as it joins it.
/// </summary>
internal static class TestHost
{
    private static readonly Lazy<ShellViewModel> _shell = new(StartCore);

    /// <summary>The region manager the shell and Factory hand to the view models.</summary>
    public static IRegionManager Regions { get; } = TestHostProxy.Create<IRegionManager>();

    /// <summary>The shell view model of the started Core.</summary>
    public static ShellViewModel Shell => _shell.Value;

    /// <summary>
    /// Starts Core the first time; each test begins with fresh dialogs (<see cref="TestDialogs"/>)
    /// as the program is after its start: no device (one a test left open is dropped), AllClosed,
    /// and the comms manager running.
    /// </summary>
    public static ShellViewModel Start()
    {
        TestDialogs.Install();
        var shell = _shell.Value;
        typeof(ApplicationController).GetProperty(nameof(ApplicationController.CurrentDevice))!.SetValue(Factory.AppController, null);
        Factory.AppController.SetAppState(ApplicationStates.AllClosed);
        // A test may have stopped the comms manager that ShellView.OnLoaded starts.
        Factory.AppController.CommsManager.Start();
        return shell;
    }

    private static ShellViewModel StartCore()
    {
        CanConfig.SelectedCanInterface = CanInterfaceTypes.PeakCAN;
        var stop = Assert.Throws<FileNotFoundException>(Factory.AppController.LoadDependencies);
        Assert.StartsWith("PresentationFramework", stop.FileName);
        // The µPDM4 part of Devices.CreateDeviceSignatures (the rev 1 bootloader looks its device up).
        Devices.DeviceSignatureList.Add(Factory.CreateDeviceSignature(CyreZa.Core.DeviceTypes.uPDM4, 2));
        Devices.DeviceSignatureList.Add(Factory.CreateDeviceSignature(CyreZa.Core.DeviceTypes.uPDM4, 1));
        // The MVIC part; CommsManager.LoadDevices then makes each signature's device discoverable.
        Devices.DeviceSignatureList.Add(Factory.CreateDeviceSignature(CyreZa.Core.DeviceTypes.MVIC, 1));
        Factory.AppController.CommsManager.LoadDevices();
        foreach (var adapter in Adapters)
        {
            adapter.SetAppLogger(Factory.Logger);
            // The Kvaser adapter takes a configuration only once its driver is loaded.
            adapter.Init();
            adapter.SetConfig(CanConfig.Read());
        }
        Factory.AppController.SetCanInterface(CanConfig.SelectedCanInterface);
        Join(nameof(ValvarioDeviceBase.DeviceOpening), "OnDeviceOpening");
        Join(nameof(ValvarioDeviceBase.DeviceOpened), "OnDeviceOpened");
        return new ShellViewModel(TestHostProxy.Create<IDialogService>(), Factory.Dialogs, Regions);
    }

    private static void Join(string deviceEvent, string controllerHandler)
    {
        var handler = typeof(ApplicationController).GetMethod(controllerHandler, BindingFlags.Instance | BindingFlags.NonPublic)!;
        typeof(ValvarioDeviceBase).GetEvent(deviceEvent)!.AddEventHandler(null,
            Delegate.CreateDelegate(typeof(EventHandler<DeviceEventArgs>), Factory.AppController, handler));
    }

    private static CanInterfaceBase[] Adapters => new CanInterfaceBase[]
    {
        Factory.ValvarioCanInterface, Factory.KvaserCanInterface, Factory.PeakCanInterface
    };

    /// <summary>
    /// Waits for what timers, read threads and background tasks bring about. A condition that
    /// throws because a thread changes what it reads counts as not yet met.
    /// </summary>
    public static bool Until(Func<bool> condition, int timeout = 5000) => SpinWait.SpinUntil(() =>
    {
        try { return condition(); } catch (Exception e) when (e is NullReferenceException or InvalidOperationException) { return false; }
    }, timeout);

    /// <summary>
    /// Runs the action and waits until the controller has announced the device it set
    /// (NewDeviceLoaded is raised on a background task).
    /// </summary>
    public static void AfterDeviceAnnounced(Action setDevice)
    {
        using var announced = new ManualResetEventSlim();
        EventHandler<DeviceEventArgs> handler = (_, _) => announced.Set();
        Factory.AppController.NewDeviceLoaded += handler;
        try
        {
            setDevice();
            Assert.True(announced.Wait(5000));
        }
        finally
        {
            Factory.AppController.NewDeviceLoaded -= handler;
        }
    }

    /// <summary>The first device the comms manager lists as available that matches.</summary>
    public static IValvarioDevice? Available(Func<IValvarioDevice, bool> match)
    {
        var manager = Factory.AppController.CommsManager;
        manager.AvailableDevicesLock.EnterReadLock();
        try
        {
            return manager.AvailableDevices.FirstOrDefault(match);
        }
        finally
        {
            manager.AvailableDevicesLock.ExitReadLock();
        }
    }

    /// <summary>
    /// The program builds its data paths with Windows separators ("…\Device\updm4\…"); here such a
    /// path is one file name in the output folder, where the test puts the file.
    /// </summary>
    public static string ProgramPath(string windowsPath) => AppDomain.CurrentDomain.BaseDirectory + windowsPath;

    /// <summary>Region, view and parameters of each navigation the program requested.</summary>
    public static List<(string Region, string View, NavigationParameters? Parameters)> Navigations =>
        TestHostProxy.Of(Regions).Calls.Where(c => c.Name == nameof(IRegionManager.RequestNavigate))
            .Select(c => ((string)c.Args[0]!, (string)c.Args[1]!, c.Args.OfType<NavigationParameters>().FirstOrDefault())).ToList();

    /// <summary>Sends the ID frame a µPDM4 (rev 2) in the given slot broadcasts, as the CAN adapter hands it on.</summary>
    public static void ReceiveUpdm4IdFrame(int slot)
    {
        var frame = CanDataStd.RentAndFill(0x4000 + slot * 0x10, 8, [0xDE, 0x96, (byte)slot, 0, 0, 0, 0, 0], true)!;
        frame.Direction = MessageDirections.Receive;
        Factory.AppController.CommsManager.OnNewCommsMessageReceived(frame, false);
        CanDataStd.Return(frame);
    }

    /// <summary>
    /// Waits until the shell reports the adapter connected, and a little longer: auto-connect runs
    /// on the scan's thread here (the program posts it to the UI thread), and the connect has to
    /// return before the test closes the adapter again.
    /// </summary>
    public static bool Connected(ShellViewModel shell)
    {
        bool connected = Until(() => shell.CanIsConnected);
        Thread.Sleep(100);
        return connected;
    }

    /// <summary>
    /// Makes the PCAN-USB device one of the maker's boards: the part number, about 5 V on the
    /// analog input and pin 0 high.
    /// </summary>
    public static void MakeValvarioBoard()
    {
        BusSimulation.PartNumber = PeakCanBase.PCAN_Chip_USB_PartNumber;
        uint analog = 776, pins = 0x01;
        PCANBasic.SetValue(BusSimulation.ChannelHandle, TPCANParameter.PCAN_IO_ANALOG_VALUE, ref analog, 4);
        PCANBasic.SetValue(BusSimulation.ChannelHandle, TPCANParameter.PCAN_IO_DIGITAL_VALUE, ref pins, 4);
    }

    /// <summary>
    /// No adapter selected or connected, the default bus settings, and plain adapters plugged in
    /// on working buses.
    /// </summary>
    public static void ResetCan()
    {
        Factory.AppController.CanInterface = null;
        CanConfig.Write(new CanInterfaceConfig { BitRateNominal = CanBitRatesNominal.CAN_500K, BitRateFast = CanBitRatesFast.CAN_1M });
        foreach (var adapter in Adapters)
        {
            adapter.Shutdown();
            adapter.SetConfig(CanConfig.Read());
        }
        BusSimulation.AdapterPresent = true;
        BusSimulation.BusStatus = TPCANStatus.PCAN_ERROR_OK;
        BusSimulation.PartNumber = "";
        Kvaser.CanLib.BusSimulation.AdapterPresent = true;
    }
}
