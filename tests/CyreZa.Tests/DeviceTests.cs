/*
 * Runs device jobs against a µPDM4 that Updm4OnBus simulates on the CAN bus. The constructor
 * writes a firmware definition into the program's device folder and seeds the simulator's memory,
 * which is indexed by variable ID, so a download yields CurrentLimit 300 and SoftStart 7.
 * OpenWithShell waits for the device to be listed, connects through the shell command and waits
 * for the download's closing command 41. All but the first test start from it, then check the
 * commands, writes and memory the simulator recorded. Dispose stops the simulator and disposes the
 * ReleaseAsserts.
 */
using CyreZa.Core;
using Valvario.Common;

namespace CyreZa.Tests;

/// <summary>
/// Device jobs through the program's own classes, with a µPDM4 played on the simulated CAN
/// bus (an MTC cannot be built here, see <see cref="TestHost"/>).
/// </summary>
[Collection("App")]
public class DeviceTests : IDisposable
{
    /// <summary>
    /// ID 150 is the device ID that WriteCalFile(150) matches; DtcReg0 streams in frame base + 8,
    /// and the error codes 3 and 5 are the bit numbers the DTC test sets.
    /// </summary>
    private const string Definition = """
        <?xml version="1.0" encoding="utf-8"?>
        <ValvarioFirmwareDefinition>
          <Device ID="150" Name="uPDM4" Type="uPDM4" Comms="CAN" Revision="2">
            <Firmware Version="2.1.0.0">
              <EnumLists />
              <Variables>
                <Variable ID="10" Abbreviation="CurrentLimit" DataType="UInt16" />
                <Variable ID="12" Abbreviation="SoftStart" DataType="UInt8" />
                <Variable ID="100" Abbreviation="DataLoggingConfig" DataType="LoggingConfig" />
              </Variables>
              <Runtimes>
                <Runtime ID="1" Abbreviation="DtcReg0" Type="CAN" MessageID="8" StartBit="0" Length="32" DataType="UInt32" />
              </Runtimes>
              <Navigation />
              <ErrorCodes>
                <ErrorCode Code="3" Name="errOverCurrent" />
                <ErrorCode Code="5" Name="errOverVoltage" />
              </ErrorCodes>
            </Firmware>
          </Device>
        </ValvarioFirmwareDefinition>
        """;

    private readonly ReleaseAsserts _asserts = new();
    private readonly Updm4OnBus _device = new();

    public DeviceTests()
    {
        File.WriteAllText(TestHost.ProgramPath(@"\Device\updm4\fw_updm4_2.1.mdef"), Definition);
        // Little-endian: 0x2C, 0x01 at ID 10 is 0x012C = 300 for CurrentLimit.
        _device.Memory[10] = 0x2C;
        _device.Memory[11] = 0x01;
        // SoftStart, ID 12, starts at 7.
        _device.Memory[12] = 7;
        // A save question is answered "don't save".
        TestDialogs.Instance.Answers[nameof(IDialogs.AskQuestionThreeOptions)] = DialogThreeButtons.OK;
    }

    public void Dispose()
    {
        _device.Dispose();
        _asserts.Dispose();
    }

    /// <summary>
    /// Returns the listed device whose base address is the simulator's, or null while none is
    /// listed.
    /// </summary>
    private static IValvarioDevice? Available() => TestHost.Available(d => d.BaseAddress == Updm4OnBus.Base);

    /// <summary>A download ends asking for the update counter (command 41).</summary>
    private int Downloads => _device.Commands.Count(c => c[0] == 41);

    /// <summary>
    /// Returns the opened device, failing the test if it is not open and editing online.
    /// </summary>
    private ValvarioDeviceBase OpenWithShell()
    {
        // The count is taken first, so a download from an earlier connection in the same test
        // cannot satisfy the wait below.
        var downloads = Downloads;
        Assert.True(TestHost.Until(() => Available() != null));
        TestHost.Shell.CommandDeviceConnect.Execute(null);
        Assert.True(TestHost.Until(() => Downloads > downloads));
        Assert.Equal(ApplicationStates.DeviceOpen, Factory.AppController.CurrentAppState);
        var device = (ValvarioDeviceBase)Factory.AppController.CurrentDevice;
        Assert.Equal(DeviceEditModes.EditingOnline, device.EditingMode);
        return device;
    }

    [Fact]
    public void Updm4OnTheBusIsListedAndDroppedWhenItStopsAnswering()
    {
        // Waits until the simulator's device has been listed before checking its type and version.
        Assert.True(TestHost.Until(() => Available() != null));
        Assert.Equal(CyreZa.Core.DeviceTypes.uPDM4, Available()!.DeviceType);
        Assert.Equal("2.1.0.4660", Available()!.FirmwareString);

        _device.Answering = false;
        // Once the device stops answering it must leave the list, given up to 6000 ms.
        Assert.True(TestHost.Until(() => Available() == null, 6000));
    }

    [Fact]
    public void ConnectOpensTheDeviceAndDownloadsItsCalibrationIntoTheDefinitionsVariables()
    {
        var device = OpenWithShell();

        Assert.Equal(300, device.ValvarioFirmware.FindVariableByName("CurrentLimit").RawValue);
        Assert.Equal(7, device.ValvarioFirmware.FindVariableByName("SoftStart").RawValue);
    }

    [Fact]
    public void AnOpenDeviceThatFallsSilentIsSearchedForAndReconnectsWhenItAnswers()
    {
        var device = OpenWithShell();
        // The key both waiting-dialog calls carry: ShowWaitingDialog takes it as argument 1 and
        // CloseWaitingDialog as argument 0.
        var key = $"{WaitingDialogTypes.DeviceReconnection} {device.Name} {device.UniqueID}";
        bool Dialog(string name, int keyArg) =>
            TestDialogs.Instance.Calls.Any(c => c.Name == name && (string?)c.Args[keyArg] == key);

        _device.Answering = false;
        Assert.True(TestHost.Until(() => Dialog(nameof(IDialogs.ShowWaitingDialog), 1), 6000));
        // The link is marked lost, but the device stays current while it is searched for.
        Assert.Equal(ConnectionStatuses.Lost, device.Comms.ConnectionStatus);
        Assert.Same(device, Factory.AppController.CurrentDevice);
        // Cleared, so the close check only sees calls made after answering resumes.
        TestDialogs.Instance.Calls.Clear();

        _device.Answering = true;
        Assert.True(TestHost.Until(() => Dialog(nameof(IDialogs.CloseWaitingDialog), 0)));
        Assert.True(TestHost.Until(() => device.Comms.ConnectionStatus == ConnectionStatuses.Connected));
        Assert.Equal(ApplicationStates.DeviceOpen, Factory.AppController.CurrentAppState);
        Assert.Same(device, Factory.AppController.CurrentDevice);
    }

    [Fact]
    public void StoreSendsTheStoreCommandAndTheDeviceNoLongerNeedsStoring()
    {
        var device = OpenWithShell();
        // Online editing writes the change to the device at once and sets the static StoreRequired
        // flag.
        device.ValvarioFirmware.FindVariableByName("SoftStart").UpdateRawValue(9);
        Assert.True(TestHost.Until(() => !_device.Writes.IsEmpty && ValvarioDeviceBase.StoreRequired));
        // The write starts with the type code, then the ID 12 as bytes 12, 0, then the value 9.
        Assert.Equal(new byte[] { (byte)VariableTypes.UInt8, 12, 0, 9 }, _device.Writes.Last()[..4]);

        TestHost.Shell.CommandDeviceStore.Execute(null);

        Assert.True(TestHost.Until(() => !ValvarioDeviceBase.StoreRequired));
        // Command 40 is the store command.
        Assert.Contains(_device.Commands, c => c[0] == 40);
    }

    [Fact]
    public void UploadWritesTheCalFilesValuesToTheDevice()
    {
        var device = OpenWithShell();

        Assert.True(Factory.AppController.AppStateMachine.UploadCalFileToDevice(WriteCalFile(150)));

        // Every variable is written, then the device is asked to store.
        Assert.True(TestHost.Until(() => _device.Commands.Any(c => c[0] == 40) && !ValvarioDeviceBase.StoreRequired));
        // 500 is 0x01F4, stored low byte first at ID 10, followed by 3 at ID 12.
        Assert.Equal([0xF4, 0x01, 3], _device.Memory[10..13]);
        Assert.Equal(500, device.ValvarioFirmware.FindVariableByName("CurrentLimit").RawValue);
    }

    [Fact]
    public void UploadOfAnotherDevicesCalFileWritesNothing()
    {
        var device = OpenWithShell();

        // The cal file names device ID 197, but the open definition is 150.
        Factory.AppController.AppStateMachine.UploadCalFileToDevice(WriteCalFile(197));

        // The failed load is taken as a cancelled upload, and the device's data is read again.
        Assert.True(TestHost.Until(() => Downloads == 2));
        // Downloads reaching 2 means the device's data was read once on opening and once more
        // after the refused upload.
        Assert.Empty(_device.Writes);
        Assert.Equal(300, device.ValvarioFirmware.FindVariableByName("CurrentLimit").RawValue);
    }

    private static string WriteCalFile(int deviceId)
    {
        // Builds a cal file in the temp folder with CurrentLimit 500 and SoftStart 3 under the
        // given device ID, and returns its path.
        var path = Path.Combine(Path.GetTempPath(), $"device_{deviceId}.updm4");
        File.WriteAllText(path, $"""
            <?xml version="1.0" encoding="utf-8"?>
            <ValvarioCalibrationFile>
              <Device ID="{deviceId}" Name="uPDM4" Type="uPDM4" Serial="0" BootCode="0" Hardware="0">
                <Firmware Version="2.1.0.0">
                  <Variable ID="10" DataType="UInt16" Value="500" />
                  <Variable ID="12" DataType="UInt8" Value="3" />
                </Firmware>
              </Device>
            </ValvarioCalibrationFile>
            """);
        return path;
    }

    [Fact]
    public void FirmwareDialogListsTheDevicesFilesInItsBootloadersRangeAndResetGoesToTheDevice()
    {
        var folder = TestHost.ProgramPath(@"\device\updm4\firmware");
        Directory.CreateDirectory(folder);
        // Rev 2 bootloaders take 2.0 and later; the MTC file is another device's.
        foreach (var name in new[] { "updm4_2.3.0.0.updm4fw", "updm4_1.9.0.0.updm4fw", "updm4_2.2.0.0.updm4fw", "mtc_2.5.0.0.mtcfw" })
        {
            // Only the file names matter to the listing; each file holds a single byte.
            File.WriteAllBytes(Path.Combine(folder, name), [0]);
        }
        var device = OpenWithShell();

        // The shell only asks the dialogs service to show the updater, so the dialog view model is
        // built by hand below.
        TestHost.Shell.CommandDeviceFirmware.Execute(null);
        Assert.Contains(TestDialogs.Instance.Calls, c => c.Name == nameof(IDialogs.ShowFirmwareUpdater) && c.Args[0] == device);

        var dialog = new FirmwareUpdateViewModel(TestHost.Regions);
        dialog.SetDevice(device);
        // 1.9 falls below the rev 2 range and the MTC file belongs to another device, leaving 2.2
        // and 2.3; they are sorted because the listing order is not asserted.
        Assert.Equal(["updm4_2.2.0.0.updm4fw", "updm4_2.3.0.0.updm4fw"], dialog.AvailableFiles.Select(f => Path.GetFileName(f.FilePath)).Order());
        // Exactly one file is marked latest, and it is 2.3.
        Assert.True(dialog.AvailableFiles.Single(f => f.IsLatest).Version.Minor == 3);

        dialog.CommandResetToDefault.Execute(null);
        // Reset to default reaches the device as command 200.
        Assert.True(TestHost.Until(() => _device.Commands.Any(c => c[0] == 200)));
    }

    [Fact]
    public void ClearDtcsSendsTheFaultResetCommand()
    {
        OpenWithShell();

        TestHost.Shell.CommandClearDeviceErrorCodes.Execute(null);

        // FaultReset is command 1.
        Assert.True(TestHost.Until(() => _device.Commands.Any(c => c[0] == 1)));
    }

    [Fact]
    public void DtcRegisterBitShowsAsItsErrorCode()
    {
        OpenWithShell();
        // OnLoaded starts the view model's polling, and OnUnloaded at the end stops it.
        var dtcs = new DtcViewModel();
        dtcs.OnLoaded();
        Assert.Empty(dtcs.ActiveDtcList);

        // DtcReg0 streams in frame base + 8; bit 5 is errOverVoltage.
        Updm4OnBus.Push(8, 1 << 5, 0, 0, 0, 0, 0, 0, 0);

        // The view model's poll timer picks the new value up.
        Assert.True(TestHost.Until(() => dtcs.ActiveDtcList.Count == 1));
        // Bit 5 maps to error code 5, errOverVoltage, whose label is shown as "Over Voltage".
        Assert.Equal("Over Voltage", dtcs.ActiveDtcList[0].Label);
        dtcs.OnUnloaded();
    }

    [Fact]
    public void LoggingSetUpWrittenToTheDeviceIsReadBackTheSameAfterADisconnect()
    {
        var device = OpenWithShell();
        var config = (VariableLoggingConfig)device.ValvarioFirmware.FindVariableByName("DataLoggingConfig");
        // Two channels at 10 Hz and one at 100 Hz, ids grouped by rate and ended by a zero id.
        var counts = new byte[VariableLoggingConfig.RATE_COUNT];
        // Counts are indexed by logging rate; the ids array lists the two 10 Hz channels (5, 9),
        // then the 100 Hz channel (1), with zeros after.
        counts[(int)LoggingRates.Rate10Hz] = 2;
        counts[(int)LoggingRates.Rate100Hz] = 1;
        var ids = new ushort[VariableLoggingConfig.MAX_CHANNELS];
        ids[0] = 5;
        ids[1] = 9;
        ids[2] = 1;

        config.SetChannels(counts, ids);
        // The expected bytes come from serialising the config locally; SetChannels sends the same
        // bytes to the device, which stores them at the variable's ID.
        var bytes = new byte[config.DataSize];
        config.WriteToBuffer(bytes);
        Assert.True(TestHost.Until(() => _device.Memory.AsSpan(config.ID, bytes.Length).SequenceEqual(bytes)));
        // Disconnecting must close the app state, clear the current device and drop its firmware
        // before reconnecting.
        TestHost.Shell.CommandDeviceDisconnect.Execute(null);
        Assert.True(TestHost.Until(() => Factory.AppController.CurrentAppState == ApplicationStates.AllClosed));
        Assert.Null(Factory.AppController.CurrentDevice);
        Assert.Null(device.Firmware);
        Assert.Equal(DeviceEditModes.Closed, device.EditingMode);

        // Reconnecting downloads again, so these values come from the device's memory, not from
        // the object edited above.
        var readBack = (VariableLoggingConfig)OpenWithShell().ValvarioFirmware.FindVariableByName("DataLoggingConfig");
        Assert.Equal(counts, readBack.DataSetCounts);
        Assert.Equal(ids, readBack.ChannelIds);
    }
}
