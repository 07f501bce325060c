using System.Reflection;
using CyreZa.Core;
using Prism.Regions;
using Valvario.Common;

namespace CyreZa.Tests;

/// <summary>
/// The shared host dialogs (<see cref="TestHostProxy.Dialogs"/>), with answers the test sets by
/// dialog name and a note of each dialog asked for.
/// </summary>
internal sealed class TestDialogs
{
    public Dictionary<string, object> Answers { get; } = new();

    public List<string> Calls { get; } = new();

    public static TestDialogs Install()
    {
        var dialogs = new TestDialogs();
        var defaults = TestHostProxy.Dialogs();
        Factory.SetDialogs(TestHostProxy.Create<IDialogs>((method, args) =>
        {
            dialogs.Calls.Add(method.Name);
            return dialogs.Answers.TryGetValue(method.Name, out var answer) ? answer : method.Invoke(defaults, args);
        }));
        return dialogs;
    }
}

/// <summary>The navigations the view models asked of a region manager stand-in (<see cref="HostStandIn"/>).</summary>
internal static class Job10Regions
{
    public static HostStandIn Install()
    {
        var regions = (HostStandIn)(object)DispatchProxy.Create<IRegionManager, HostStandIn>();
        Factory.SetRegionManager((IRegionManager)(object)regions);
        return regions;
    }

    public static IRegionManager Manager(this HostStandIn regions) => (IRegionManager)(object)regions;

    /// <summary>Region, view and parameters of each RequestNavigate.</summary>
    public static List<(string Region, string View, NavigationParameters? Parameters)> Navigations(this HostStandIn regions) =>
        regions.Calls.Where(c => c.Name == nameof(IRegionManager.RequestNavigate))
            .Select(c => ((string)c.Args[0]!, (string)c.Args[1]!, c.Args.OfType<NavigationParameters>().FirstOrDefault())).ToList();
}

/// <summary>Device definitions and devices built from them, as the program loads them.</summary>
internal static class Job10Device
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
        var path = $@"{AppDomain.CurrentDomain.BaseDirectory}\Device\mvic\fw_mvic_1.2.mdef";
        File.WriteAllText(path, xml);
        return path;
    }

    /// <summary>Builds an offline MVIC from the definition, as a cal file open does.</summary>
    public static IValvarioDevice Load(string xml = Definition)
    {
        TestUiFactory.Install();
        if (Factory.Files.CalFile == null)
        {
            Factory.Files.InitFileTypes();
            try
            {
                // The device constants are set first; the MTC signature then needs the WPF
                // Application (its TCP client hooks Application.Exit), which Linux lacks.
                Devices.CreateDeviceSignatures();
            }
            catch (FileNotFoundException)
            {
            }
        }

        var path = WriteDefinition(xml);
        return new XMLHandler().ReadValvarioDeviceFirmwareFromXml(CyreZa.Core.DeviceTypes.MVIC, TestHostProxy.Progress(), path, 1, 2)!;
    }
}
