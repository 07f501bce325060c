using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CyreZa.Core;
using Microsoft.Win32.SafeHandles;
using Peak.Can.Basic;
using Peak.Can.Basic.BackwardCompatibility;
using Valvario.CAN;
using Valvario.Common;

namespace CyreZa.Tests;

/// <summary>
/// Plays a second-generation µPDM4 at base 0x4000 on the simulated PCAN bus: it sends its ID
/// frames (index 0, firmware 2.1.0), answers config reads from <see cref="Memory"/>, keeps and echoes
/// config writes and acknowledges a store. The PC's frames reach it through the stand-in's loopback.
/// The PEAK adapter is chosen in the shell and connected.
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
        var shell = TestHost.Start();
        // A CAN test may have left another adapter, or none, chosen.
        shell.UsePeakCan = true;
        Assert.True(TestHost.Connected(shell));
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
            TestHost.Until(() => Factory.AppController.CurrentAppState == ApplicationStates.AllClosed);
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
/// Plays an MVIC with firmware 1.2.7 at the far end of a pseudo-terminal, whose slave the
/// Comms/SerialPort setting names while it plays. It answers in the program's own framing
/// (<see cref="SerialCommsData"/>) the ping, its device config, the runtime and variable id lists
/// (runtimes 1 and 2, variables 1 and 2 of <see cref="TestMvic.Definition"/>) and a bulk read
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
        TestHost.Start();
        TestMvic.WriteDefinition();
        // O_RDWR | O_NOCTTY
        var fd = posix_openpt(0x102);
        Assert.True(fd >= 0 && grantpt(fd) == 0 && unlockpt(fd) == 0);
        _master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 0);
        AppConfig.Write("Comms", "SerialPort", Marshal.PtrToStringAnsi(ptsname(fd))!);
        new Thread(Play) { IsBackground = true }.Start();
    }

    public static IValvarioDevice? Available() => TestHost.Available(d => d.DeviceType == CyreZa.Core.DeviceTypes.MVIC);

    public void Dispose()
    {
        _answering = false;
        AppConfig.Write("Comms", "SerialPort", "");
        if (Factory.AppController.CurrentDevice != null)
        {
            Factory.AppController.AppStateMachine.CloseDevice();
            TestHost.Until(() => Factory.AppController.CurrentAppState == ApplicationStates.AllClosed);
        }
        TestHost.Until(() => Available() == null);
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

/// <summary>
/// Debug.Assert(main thread) in ValvarioDeviceBase.RaiseDeviceOpenedEvent: the program raises the
/// event through its dispatcher on the UI thread, which the test host's dispatcher replaces by the
/// calling thread (the CAN read thread); a release build leaves the assert out, and the test host
/// would turn it into an exception there. The host's assert listener is set aside while a device
/// test runs.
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

/// <summary>Device definitions and devices built from them, as the program loads them.</summary>
internal static class TestMvic
{
    /// <summary>An MVIC 1.2 definition (a table takes the IDs of its bytes, so it sits last) with a setting, a table, CAN parameters and a GP logic.</summary>
    public const string Definition = """
        <?xml version="1.0" encoding="utf-8"?>
        <ValvarioFirmwareDefinition><Device ID="160" Name="MVIC" Type="MVIC" Comms="USB"><Firmware Version="1.2.0.0">
          <EnumLists><EnumList ID="10" Label="On Off" Key="OnOff"><Enum Value="0" Label="Off" /><Enum Value="1" Label="On" /></EnumList></EnumLists>
          <Variables>
            <Variable ID="1" DataType="UInt16" Abbreviation="ShiftRpm" Label="Shift RPM" Min="1000" Max="9000" />
            <Variable ID="2" DataType="UInt8" Abbreviation="LaunchEnable" Label="Launch" Max="1" EnumListID="10" />
            <Variable ID="1000" DataType="Table" Abbreviation="ShiftMap" Label="Shift Map" MaxAxisCells="16" MaxDataCells="64" />
            <Variable ID="200" DataType="CanParameter" Abbreviation="CanParam1" Index="1" />
            <Variable ID="210" DataType="CanParameter" Abbreviation="CanParam2" Index="2" />
            <Variable ID="300" DataType="GpLogicConfig" Abbreviation="GpLogic1" Label="GP Logic 1" />
            <Variable ID="301" DataType="UInt8" Abbreviation="GpLogic1Out" Label="Output Mode" Max="127" />
            <Variable ID="400" DataType="UInt16" Abbreviation="Ain1Source" Label="Source" Max="1000" />
          </Variables>
          <Runtimes>
            <Runtime ID="1" Abbreviation="EngRPM" Label="Engine Speed" DataType="UInt16" Max="12000" />
            <Runtime ID="2" Abbreviation="Gear" Label="Gear" DataType="UInt8" Max="8" />
          </Runtimes>
          <Navigation>
            <NavTreeItem Name="Shift" Label="Shift" Type="Setting"><VariablesGroup Name="ShiftGroup"><VarRef Type="Setting" VarID="1" /><VarRef Type="Setting" VarID="2" /></VariablesGroup></NavTreeItem>
            <NavTreeItem Name="ShiftMap" Label="Shift Map" Type="Table"><VariablesGroup Name="ShiftMapGroup"><VarRef Type="Table" VarID="1000" /></VariablesGroup></NavTreeItem>
            <NavTreeItem Name="Stream1" Label="Stream 1" Type="CanStreamAdv" Index="1"><VariablesGroup Name="Stream1Group" /></NavTreeItem>
            <NavTreeItem Name="GpLogic1" Label="GP Logic 1" Type="GpLogicConfig"><VariablesGroup Name="GpLogic1Group"><VarRef Type="Setting" VarID="300" /><VarRef Type="Setting" VarID="301" Key="Output" /></VariablesGroup></NavTreeItem>
            <NavTreeItem Name="Stream0" Label="Stream 0" Type="CANStream" Index="0" />
            <NavTreeItem Name="Scripts" Label="Scripts" Type="ScriptManagement" />
            <NavTreeItem Name="Ain1" Label="Analog 1" Type="MappedInputConfig"><VariablesGroup Name="Ain1Group"><VarRef Type="Setting" VarID="400" Key="Source" /></VariablesGroup></NavTreeItem>
          </Navigation>
        </Firmware></Device></ValvarioFirmwareDefinition>
        """;

    /// <summary>
    /// Writes the definition where XMLHandler looks for it: "{base}\Device\mvic\fw_mvic_1.2.mdef"
    /// (on Linux the backslashes are part of one file name in the base directory).
    /// </summary>
    public static string WriteDefinition(string xml = Definition)
    {
        var path = TestHost.ProgramPath(@"\Device\mvic\fw_mvic_1.2.mdef");
        File.WriteAllText(path, xml);
        return path;
    }

    /// <summary>Builds an offline MVIC from the definition, as a cal file open does.</summary>
    public static IValvarioDevice Load(string xml = Definition)
    {
        TestHost.Start();
        var path = WriteDefinition(xml);
        return new XMLHandler().ReadValvarioDeviceFirmwareFromXml(CyreZa.Core.DeviceTypes.MVIC, TestHostProxy.Progress(), path, 1, 2)!;
    }
}
