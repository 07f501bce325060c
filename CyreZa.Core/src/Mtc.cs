/*
 * Drives an Ethernet-connected device over five TCP-style ports (config, stream, logging, debug,
 * bootloader), all on the address from AppConfig. The constructor registers those ports and hooks
 * the receive events, and only then creates the bootloader. Incoming bytes are framed in two
 * stages: a preview handler reads a header and asks for its payload, then the message handler
 * splits the buffer into complete messages and hands each one up on loan from a shared pool.
 * Outgoing actions such as streaming, firmware update, error-code and learning clears, and self
 * test are sent as header-only requests, usually guarded by a confirmation dialog and a named
 * deadline.
 */
using System;
using System.Threading;
using Valvario.Common;
using static CyreZa.Core.Bootloader;
using CyreZa.Core.Languages;

namespace CyreZa.Core;

public class Mtc : ValvarioSerialDevice
{
    public const string IPV4_ADDRESS = "192.168.1.197";
    public const string IPV6_ADDRESS = "FE80::DCC5:90FF:FE55:DEC5";
    public const string IP_ADDRESS = IPV6_ADDRESS;
    public const int PORT_CONFIG = 2222;
    public const int PORT_STREAM = 3333;
    public const int PORT_LOGGING = 4444;
    public const int PORT_DEBUG = 5555;
    public const int PORT_BOOTLOADER = 6666;

    private const int DISCOVERY_TIMEOUT = 2000;
    public const int COMMS_BUFFER_SIZE = 1400;

    private readonly CommsEthernet _ethernet;

    private readonly ValvarioDeviceConfig _deviceConfig;
    private readonly MtcBootloader _bootloader;

    public override string CalFileExtension => "mtc";

    public override string Address => AppConfig.MtcIpAddress;
    public override int DiscoveryTimeout => DISCOVERY_TIMEOUT;

    public override int MaxCommsBufferSize => CommsBufferSize;
    public override int CommsHeaderSize => pCommsHeaderSize;
    /// <summary>
    /// Leaves room for the header plus 4 further bytes, so with the 1400-byte buffer the payload
    /// limit is 1396 minus the header size.
    /// </summary>
    public override int MaxCommsDataLength => MaxCommsBufferSize - CommsHeaderSize - 4;
    public override IBootloader Bootloader => _bootloader;

    public override int ScriptMemorySize { get => 0; protected set { } }
    public override int DefaultBaudRate => 0;
    /// <summary>
    /// With no firmware reported the version counts as 0, so logging is offered only in developer
    /// mode.
    /// </summary>
    public override bool SupportsDataLogging => (Firmware?.Version.Major ?? 0) >= 1 || AppConfig.DeveloperMode;
    /// <summary>
    /// True for any major version of 1 or more, or for minor 17 or higher (for example 0.17 yes,
    /// 0.16 no); with no firmware both parts read as 0 and the result is false.
    /// </summary>
    public override bool SupportsErrorCodes => (Firmware?.Version.Major ?? 0) >= 1 || (Firmware?.Version.Minor ?? 0) >= 17;
    public override bool SupportsLongTermData => (Firmware?.Version.Major ?? 0) >= 1 || (Firmware?.Version.Minor ?? 0) >= 17;
    public override bool SupportsSelfTest => AppConfig.DeveloperMode;
    public override bool SupportsUploadFromClosed => true;
    /// <summary>
    /// When no firmware is known this defaults to true, so a download is demanded before any
    /// upload.
    /// </summary>
    public override bool MustDownloadBeforeUploading => Firmware?.Version.IsOlderThan(new VersionInfo(0, 26)) ?? true;

    public override string HelpUrlRoot => "https://docs.example/transmission-control/";
    
    public override int CommsBufferSize => COMMS_BUFFER_SIZE;

    public override int ConfigPort => PORT_CONFIG;
    public override int LoggingPort => PORT_LOGGING;
    
    public override int StreamPort => PORT_STREAM;
    public int DebugPort => PORT_DEBUG;

    public override int BootloaderPort => PORT_BOOTLOADER;

    public Mtc(int id, string name, string abbreviation, string rootPath, string fwExtension, int revision = 1) : 
        base(id, name, abbreviation, DeviceTypes.PraetorPTC, ConnectionTypes.Ethernet, rootPath, fwExtension)
    {
        Revision = revision;
        _deviceConfig = new ValvarioDeviceConfig();
        // Discovery probes the config port.
        _detectionPortOrId = ConfigPort;
        _ethernet = new CommsEthernet(this);

        // Comms must be assigned before InitComms, which only configures ports and events when
        // Comms is a CommsEthernet.
        Comms = _ethernet;
        InitComms();
        _bootloader = new MtcBootloader(this);
    }

    protected void InitComms()
    {
        if (Comms is CommsEthernet ethernet)
        {
            // Each port is registered with the same name and a label, so traffic can later be told
            // apart by e.Port.
            ethernet.MessageHeaderLength = pCommsHeaderSize;
            ethernet.AddPort(Address, ConfigPort, Name, "Config");
            ethernet.AddPort(Address, StreamPort, Name, "Stream");
            ethernet.AddPort(Address, LoggingPort, Name, "Logging");
            ethernet.AddPort(Address, DebugPort, Name, "Debug");
            ethernet.AddPort(Address, BootloaderPort, Name, "Bootloader");
            
            ethernet.PreviewMessageReceived += OnEthernetPreviewMessageReceived;
            ethernet.MessageReceived += OnEthernetMessageReceived;
            ethernet.MessageReceiveError += OnEthernetMessageReceiveError;
        }
    }

    private void OnEthernetMessageReceiveError(object sender, SerialEventArgs e)
    {
        Discovered = false;
    }

    private void OnEthernetPreviewMessageReceived(object sender, SerialEventArgs e)
    {
        // Acts only on a callback carrying exactly one header's worth of bytes; anything else is
        // left untouched.
        if (e.Length != pCommsHeaderSize) return;

        var info = ByteConverter.BytesToStruct<CommsHeaderInfo>(e.Bytes);
        // A header whose own size field disagrees with the expected size is rejected and no
        // payload is awaited.
        e.DataIsValid = info.HeaderSize == pCommsHeaderSize;
        e.WaitForMoreBytes = e.DataIsValid ? info.DataLength : 0;
    }

    private void OnEthernetMessageReceived(object sender, SerialEventArgs e)
    {
        var offset = 0;

        while (offset < e.Length)  // Handle one or more complete messages in a single callback
        {
            // View over the bytes not yet consumed; each pass starts at the next message boundary.
            var data = e.Bytes.Slice(offset, e.Length - offset);
            // A trailing fragment shorter than a header ends processing without setting
            // WaitForMoreBytes.
            if (data.Length < pCommsHeaderSize) return;

            var commsInfo = ByteConverter.BytesToStruct<CommsHeaderInfo>(data.Slice(0, pCommsHeaderSize));
            var messageSize = commsInfo.HeaderSize + commsInfo.DataLength;
            // A mismatched header size abandons the rest of the buffer, since message boundaries
            // can no longer be found.
            if (commsInfo.HeaderSize != pCommsHeaderSize) return;

            // Last message incomplete; wait for remainder
            e.WaitForMoreBytes = messageSize - data.Length;
            if (e.WaitForMoreBytes > 0) return;

            // Pass message in full
            if (SerialCommsData.Pool.Rent(out var message))
            {
                message.Direction = MessageDirections.Receive;
                message.Port = e.Port;
                // Copies exactly one message, so bytes of a following message in the same buffer
                // are not included.
                message.UpdateData(data.Slice(0, messageSize), messageSize);
            
                // The offset is advanced before dispatch; the loop then moves to the next message
                // in the same callback.
                offset += messageSize;
                OnNewCommsMessageReceived(message);
                // The message goes back to the pool right after the handler returns, so handlers
                // must not keep a reference to it.
                SerialCommsData.Return(message);
            }
            else
            {
                // No pooled object is free, so this message is skipped.
                offset += messageSize;
            }
        }
    }

    protected override void RequestStreams() { }

    protected override bool RequestStream(int listNum) { return false; }

    protected override void StartStream()
    {
        // Base behaviour runs first; the stream request below is sent afterwards on the stream
        // port.
        base.StartStream();

        var request = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtStreamRead,
            Command = CommsCommand.ccRuntimes,
            SubCommandA = (byte)'s', // begin streaming
        };

        // The deadline is armed before sending, so a reply cannot arrive before it exists;
        // OnStreamReadTimeout runs if the stream stalls.
        SetDeadline(StreamPort, "Read Stream", StreamRecoveryTimeout, OnStreamReadTimeout);
        SendRequest("Begin Stream", StreamPort, ref request);
        // A debug session is opened on the debug port each time streaming starts.
        StartDebugSession();
    }

    private void StartDebugSession()
    {
        var request = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtDebug,
            Command = CommsCommand.ccDebugString
        };
        
        SendRequest("Begin Debug Session", DebugPort, ref request);
    }

    public override void UpdateFirmware(string filePathToUpload)
    {
        // When the device is not already in the bootloader, it is asked to reboot into it,
        // followed by a short pause before initialising.
        if (Bootloader.Status != BootloaderStatus.EnteredUnprompted)
        {
            EnableBootloader();
            Thread.Sleep(100);
        }
        
        Bootloader.InitialiseBootloader(filePathToUpload);

        // Uploads here only if initialising leaves the status at EnteredUnprompted.
        if (Bootloader.Status == BootloaderStatus.EnteredUnprompted)
        {
            Bootloader.UploadFirmware(filePathToUpload);
        }
    }
    
    public override void EnableBootloader()
    {
        if (Bootloader == null) return;
        
        // Entry is requested on the bootloader object before the reboot command goes to the
        // device.
        Bootloader.RequestEntry(60000);
        SendCommand((byte)DeviceSubCommandsA.dscaBootloaderEnableAndReboot, 0, "Enable Bootloader and Rebot");
    }

    protected override void OnBootloaderEnableResponse(ICommsData message)
    {
        if (message is not SerialCommsData data) return;
        
        // Bootloader not entered yet; show prompt to operator
        if (data.HeaderInfo.SubCommandA == (byte)'g')
        {
            Factory.Dialogs.ShowWaitingDialog("Please power cycle device...", "BootloaderEntry", "Cancel", OnBootloaderEntryCancelled);
        }
    }

    private void OnBootloaderEntryCancelled()
    {
        Factory.Dialogs.CloseWaitingDialog("BootloaderEntry");
        // Closes the prompt opened in OnBootloaderEnableResponse and cancels the pending
        // bootloader entry.
        _bootloader.Cancel();
    }

    protected override void OnDeviceLost()
    {
        base.OnDeviceLost();
    }
    
    public override void ShowDataLoggingSetup()
    {
        Factory.Dialogs.ShowDeviceLoggingSetup(this);
    }

    public override void ClearErrorCodes()
    {
        if (Factory.Dialogs.AskQuestion("Clear Error Codes", StringsGeneral.ClearAllErrorCodes, StringsGeneral.Yes, StringsGeneral.No))
        {
            SendCommand((byte)DeviceSubCommandsA.dscaClearErrorCodes, 0, "Clear Error Codes");
        }
    }

    protected override void OnClearErrorCodesResponse(ICommsData message)
    {
        base.OnClearErrorCodesResponse(message);
    }

    public override void ClearLongTermData(int dataId)
    {
        // Only ids 1 and 2 are known; any other id returns without sending, as does a "No" answer.
        switch (dataId)
        {
            case 1:
                if (!Factory.Dialogs.AskQuestion("Clear Clutch Touch Point Learning", "Are you sure you want to clear all clutch touch point learning?", StringsGeneral.Yes, StringsGeneral.No)) return;
                break;
            case 2:
                if (!Factory.Dialogs.AskQuestion("Clear Clutch Capacity Learning", "Are you sure you want to clear all clutch capacity learning", StringsGeneral.Yes, StringsGeneral.No)) return;
                break;
            default:
                return;
        }
        
        // The description text includes the id; OnClearLongTermDataResponse rebuilds the same
        // string to clear the matching deadline.
        SendCommand((byte)DeviceSubCommandsA.dscaClearLongTermData, dataId, $"Clear Long Term Data: {dataId}");
    }

    protected override void OnClearLongTermDataResponse(ICommsData message)
    {
        if (message is not SerialCommsData data) return;
        // Responses are acted on only when SubCommandA is 'L'.
        if (data.HeaderInfo.SubCommandA != (byte)'L') return;

        var num = data.HeaderInfo.SubCommandB.s32;
        ClearDeadline(ConfigPort, $"Clear Long Term Data: {num}");
        // An unknown id still clears its deadline but shows no notification.
        switch (data.HeaderInfo.SubCommandB.s32)
        {
            case 1:
                Factory.Dialogs.Notify("Clutch Touch Point Learning Cleared", "All clutch touch point learning has been cleared.");
                break;
            case 2:
                Factory.Dialogs.Notify("Clutch Capacity Learning Cleared", "All clutch capacity learning has been cleared.");
                break;
        }
    }

    public override void StartSelfTest()
    {
        if (!Factory.Dialogs.AskQuestion("Start Self Test", "Are you sure you want to start the self test?",
                StringsGeneral.Yes, StringsGeneral.No)) return;
        
        var request = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtTest,
            Command = CommsCommand.ccTest,
            SubCommandA = (byte)'r',
        };
        
        // The deadline is armed before the request is sent; OnTestRunTimeout runs if no reply
        // comes in time.
        SetDeadline(ConfigPort, "Start Self Test", 1000, OnTestRunTimeout);
        SendRequest("Start Self Test", ConfigPort, ref request);
    }
}
