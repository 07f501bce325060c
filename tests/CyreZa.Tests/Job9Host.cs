using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using CyreZa.Core;
using Microsoft.Win32.SafeHandles;
using Peak.Can.Basic;
using Peak.Can.Basic.BackwardCompatibility;
using Prism.Regions;
using Prism.Services.Dialogs;
using Valvario.CAN;
using Valvario.Common;

namespace CyreZa.Tests;

/// <summary>
/// The host's dialogs as <see cref="TestHostProxy.Dialogs"/> has them (questions answered yes,
/// progress dialogs that complete at 100 %), a save question answered "don't save", and every call
/// on them recorded.
/// </summary>
internal static class Job9Dialogs
{
    public static readonly ConcurrentQueue<(string Name, object?[] Args)> Calls = new();

    public static IDialogs Create() => Recorded(TestHostProxy.Create<IDialogs>((m, a) => m.Name switch
    {
        nameof(IDialogs.CreateProgressDialog) => Recorded(TestHostProxy.Progress()),
        nameof(IDialogs.AskQuestion) => true,
        nameof(IDialogs.AskQuestionThreeOptions) => DialogThreeButtons.OK,
        _ => null,
    }));

    private static T Recorded<T>(T inner) where T : class => TestHostProxy.Create<T>((m, a) =>
    {
        Calls.Enqueue((m.Name, a));
        return m.Invoke(inner, a);
    });
}

/// <summary>
/// Core started as App.StartupTasks and ShellView do it, with the PEAK adapter selected. On this
/// machine ApplicationController.LoadDependencies stops at Devices.CreateDeviceSignatures (after the
/// file types, the file events and the device constants): the MTC it builds opens EthernetTcpClients,
/// whose constructor hooks System.Windows.Application.Exit (PresentationFramework). What it does
/// after that line and the device jobs need is joined here as it joins it.
/// </summary>
internal static class Job9App
{
    private static readonly Lazy<ShellViewModel> _shell = new(Start);

    public static IDialogs Dialogs { get; } = Job9Dialogs.Create();

    public static ShellViewModel Shell => _shell.Value;

    /// <summary>
    /// The program builds its data paths with Windows separators ("…\Device\updm4\…"); here such a
    /// path is one file name in the output folder, where the test puts the file.
    /// </summary>
    public static string ProgramPath(string windowsPath) => AppDomain.CurrentDomain.BaseDirectory + windowsPath;

    public static bool Until(Func<bool> condition, int timeout = 5000) => SpinWait.SpinUntil(condition, timeout);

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

    private static ShellViewModel Start()
    {
        TestUiFactory.Install();
        Factory.SetDialogs(Dialogs);
        var stop = Assert.Throws<FileNotFoundException>(Factory.AppController.LoadDependencies);
        Assert.StartsWith("PresentationFramework", stop.FileName);
        // The µPDM4 part of Devices.CreateDeviceSignatures (the rev 1 bootloader looks its device up).
        Devices.DeviceSignatureList.Add(Factory.CreateDeviceSignature(CyreZa.Core.DeviceTypes.uPDM4, 2));
        Devices.DeviceSignatureList.Add(Factory.CreateDeviceSignature(CyreZa.Core.DeviceTypes.uPDM4, 1));
        // The MVIC part; CommsManager.LoadDevices then makes each signature's device discoverable.
        Devices.DeviceSignatureList.Add(Factory.CreateDeviceSignature(CyreZa.Core.DeviceTypes.MVIC, 1));
        Factory.AppController.CommsManager.LoadDevices();
        Factory.PeakCanInterface.SetAppLogger(Factory.Logger);
        Factory.PeakCanInterface.Init();
        Factory.PeakCanInterface.SetConfig(CanConfig.Read());
        Factory.AppController.SetCanInterface(CanInterfaceTypes.PeakCAN);
        Join(nameof(ValvarioDeviceBase.DeviceOpening), "OnDeviceOpening");
        Join(nameof(ValvarioDeviceBase.DeviceOpened), "OnDeviceOpened");
        var shell = new ShellViewModel(DispatchProxy.Create<IDialogService, HostStandIn>(), Factory.Dialogs,
            DispatchProxy.Create<IRegionManager, HostStandIn>());
        // ShellView.OnLoaded starts the comms manager.
        Factory.AppController.CommsManager.Start();
        return shell;
    }

    private static void Join(string deviceEvent, string controllerHandler)
    {
        var handler = typeof(ApplicationController).GetMethod(controllerHandler, BindingFlags.Instance | BindingFlags.NonPublic)!;
        typeof(ValvarioDeviceBase).GetEvent(deviceEvent)!.AddEventHandler(null,
            Delegate.CreateDelegate(typeof(EventHandler<DeviceEventArgs>), Factory.AppController, handler));
    }
}

/// <summary>
/// Plays a second-generation µPDM4 at base 0x4000 on the simulated PCAN bus: it sends its ID
/// frames (index 0, firmware 2.1.0), answers config reads from <see cref="Memory"/>, keeps and echoes
/// config writes and acknowledges a store. The PC's frames reach it through the stand-in's loopback.
/// </summary>
internal sealed class Updm4OnBus : IDisposable
{
    public const int Base = 0x4000;

    private readonly Timer _idFrames;

    /// <summary>The device's calibration, addressed by variable id (one id a byte).</summary>
    public byte[] Memory { get; } = new byte[512];

    /// <summary>Command frames (base + 5) and config writes (base + 3) the PC sent.</summary>
    public ConcurrentQueue<byte[]> Commands { get; } = new();
    public ConcurrentQueue<byte[]> Writes { get; } = new();

    /// <summary>False: the device is silent (sends and answers nothing).</summary>
    public volatile bool Answering = true;

    public Updm4OnBus()
    {
        _ = Job9App.Shell;
        // Other tests of the collection install their own host.
        TestUiFactory.Install();
        Factory.SetDialogs(Job9App.Dialogs);
        // A test in another class may have closed the one simulated channel.
        Factory.PeakCanInterface.Disconnect();
        Assert.True(Factory.PeakCanInterface.Connect());
        Factory.PeakCanInterface.NewCanMessageReceived += OnFrame;
        _idFrames = new Timer(_ => SendIdFrames(), null, 0, 200);
    }

    public void Dispose()
    {
        Answering = false;
        _idFrames.Dispose();
        Factory.PeakCanInterface.NewCanMessageReceived -= OnFrame;
        if (Factory.AppController.CurrentDevice != null)
        {
            Factory.AppController.AppStateMachine.CloseDevice();
            Job9App.Until(() => Factory.AppController.CurrentAppState == ApplicationStates.AllClosed);
        }
    }

    private void SendIdFrames()
    {
        if (!Answering) return;
        Push(0, 0xDE, 0x96, 0, 0, 0, 0, 0, 0);
        Push(0, 0xDE, 0x96, 2, 1, 0, 0x34, 0x12, 1);
    }

    private void OnFrame(object? sender, ICanData frame)
    {
        if (!Answering) return;
        var bytes = frame.Bytes.Take(8).ToArray();
        switch (frame.Id - Base)
        {
            case 1:
                Push(2, [.. bytes[..3], .. Memory.AsSpan(bytes[1] | bytes[2] << 8, 5)]);
                break;
            case 3:
                Writes.Enqueue(bytes);
                var size = (VariableTypes)bytes[0] switch { VariableTypes.UInt8 => 1, VariableTypes.UInt16 => 2, _ => 4 };
                bytes.AsSpan(3, size).CopyTo(Memory.AsSpan(bytes[1] | bytes[2] << 8));
                Push(4, [.. bytes[..7], 0]);
                break;
            case 5:
                Commands.Enqueue(bytes);
                if (bytes[0] == 40) Push(6, 40, 1, 0, 0, 0, 0, 0, 0);
                break;
        }
    }

    public static void Push(int offset, params byte[] data) =>
        BusSimulation.Push((uint)(Base + offset), (TPCANMessageType)CanMessageTypeFlags.CanMsgExtended, data);
}

/// <summary>
/// Debug.Assert(main thread) in ValvarioDeviceBase.RaiseDeviceOpenedEvent is raised on the
/// thread that received the last calibration reply, never the main thread; a release build
/// leaves it out, and the test host would turn it into an exception on the CAN read thread. The
/// host's assert listener is set aside while a device test runs.
/// </summary>
internal sealed class ReleaseAsserts : IDisposable
{
    private readonly TraceListener[] _removed;

    public ReleaseAsserts()
    {
        _removed = Trace.Listeners.OfType<TraceListener>().Where(l => l.GetType().Name == "TestHostTraceListener").ToArray();
        foreach (var listener in _removed) Trace.Listeners.Remove(listener);
    }

    public void Dispose() => Trace.Listeners.AddRange(_removed);
}

/// <summary>
/// Plays an MVIC with firmware 1.2.7 at the far end of a pseudo-terminal, whose slave the
/// Comms/SerialPort setting names while it plays. It answers in the program's own framing
/// (<see cref="SerialCommsData"/>) the ping, its device config, the runtime and variable id lists
/// (runtimes 1 and 2, variables 1 and 2 of <see cref="Job10Device.Definition"/>) and a bulk read
/// of those variables; other requests go unanswered. The master needs no set-up: the program's
/// SerialPort makes the line raw when it opens the slave.
/// </summary>
internal sealed class MvicOnPty : IDisposable
{
    public const uint Serial = 4321;
    public const ushort ShiftRpm = 6500;
    public const byte Launch = 1;

    private static readonly DeviceConfigInfo Config = new()
    {
        DeviceId = (ushort)CyreZa.Core.DeviceTypes.MVIC,
        SerialNumber = Serial,
        FirmwareVersion = new VersionInfo(1, 2, 7),
        RuntimesCount = 2,
        RuntimesListSize = 16,
        RuntimesDataBufferSize = 3,
    };

    private readonly FileStream _master;
    private volatile bool _answering = true;

    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);

    public MvicOnPty()
    {
        _ = Job9App.Shell;
        // Other tests of the collection install their own host.
        TestUiFactory.Install();
        Factory.SetDialogs(Job9App.Dialogs);
        // The comms manager looks for devices only while nothing is open.
        Factory.Files.CloseCalFile(ClosingOptions.SkipSave);
        Job10Device.WriteDefinition();
        // O_RDWR | O_NOCTTY
        var fd = posix_openpt(0x102);
        Assert.True(fd >= 0 && grantpt(fd) == 0 && unlockpt(fd) == 0);
        _master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 0);
        AppConfig.Write("Comms", "SerialPort", Marshal.PtrToStringAnsi(ptsname(fd))!);
        new Thread(Play) { IsBackground = true }.Start();
    }

    public static IValvarioDevice? Available() => Job9App.Available(d => d.DeviceType == CyreZa.Core.DeviceTypes.MVIC);

    public void Dispose()
    {
        _answering = false;
        AppConfig.Write("Comms", "SerialPort", "");
        if (Factory.AppController.CurrentDevice != null)
        {
            Factory.AppController.AppStateMachine.CloseDevice();
            Job9App.Until(() => Factory.AppController.CurrentAppState == ApplicationStates.AllClosed);
        }
        Job9App.Until(() => Available() == null);
        _master.Dispose();
    }

    private void Play()
    {
        var buffer = new byte[SerialCommsData.BufferSize];
        var headerSize = SerialCommsData.HeaderSize;
        while (true)
        {
            try
            {
                _master.ReadExactly(buffer, 0, headerSize);
                var request = ByteConverter.BytesToStruct<CommsHeaderInfo>(buffer);
                _master.ReadExactly(buffer, headerSize, request.DataLength);
                if (_answering) Answer(request);
            }
            catch (IOException)
            {
                // The program has closed the port: the master reads nothing until it opens it again.
                Thread.Sleep(20);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
        }
    }

    private void Answer(CommsHeaderInfo header)
    {
        (MixedVar32 B, MixedVar32 C, byte[] Data)? answer = (header.Command, header.SubCommandA) switch
        {
            (CommsCommand.ccDetect, _) => (new MixedVar32(Serial), new MixedVar32(), []),
            (CommsCommand.ccReadDeviceConfig, _) => (new MixedVar32(), new MixedVar32(), ByteConverter.StructToBytes(Config)),
            (CommsCommand.ccRuntimes, (byte)RuntimeSubCommandsA.rscaNormalList) =>
                (new MixedVar32((ushort)0, (ushort)2), new MixedVar32((ushort)2, (ushort)2), [1, 0, 2, 0]),
            (CommsCommand.ccVariables, (byte)VariableSubCommandsA.vscaReadList) => (new MixedVar32(2), new MixedVar32(0), [1, 0, 0, 0, 2, 0, 0, 0]),
            (CommsCommand.ccVariables, (byte)VariableSubCommandsA.vscaReadBulk) =>
                (new MixedVar32(1), new MixedVar32(0), [.. BitConverter.GetBytes(ShiftRpm), Launch]),
            _ => null,
        };
        if (answer is not var (b, c, data))
        {
            return;
        }

        // A ping is answered with the device type; every other answer keeps the request's sub-command.
        if (header.Command == CommsCommand.ccDetect)
        {
            header.SubCommandA = (byte)CyreZa.Core.DeviceTypes.MVIC;
        }
        header.SubCommandB = b;
        header.SubCommandC = c;
        header.DataLength = (ushort)data.Length;
        var reply = new SerialCommsData();
        reply.Serialise(ref header, data, data.Length);
        reply.GenerateCheckSum();
        _master.Write(reply.Bytes, 0, reply.Length);
    }
}
