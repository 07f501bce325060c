/*
 * Drives a USB device through a single FTDI serial channel, so every port number is 0 and no port
 * separation applies. The constructor sets up the channel's baud rate, buffer and header sizes and
 * event handlers before creating the bootloader. Received data goes through a header preview, like
 * the Ethernet device, but each completed receive is passed up as one pooled message rather than
 * split. Streaming can switch to a faster baud rate first, and firmware update reboots into the
 * bootloader before handing over the file.
 */
using System.Threading;
using Valvario.Common;
using static CyreZa.Core.Bootloader;

namespace CyreZa.Core;

public class Mvic : ValvarioSerialDevice {
    private const int DISCOVERY_TIMEOUT = 2500;
    private const int BAUD_RATE_DEFAULT = 115200;
    private const int BAUD_RATE_FAST = 750000;
    public const int COMMS_BUFFER_SIZE = 512;
    
    private readonly CommsFtdi _ftdi;
    private const string _searchDescription = "Valvario MVIC";

    private readonly MvicBootloader _bootloader;
    
    public override int CommsBufferSize => COMMS_BUFFER_SIZE;

    public override int ConfigPort => 0;
    public override int LoggingPort => 0;
    public override int StreamPort => 0;
    public override int BootloaderPort => 0;

    public override int DefaultBaudRate => BAUD_RATE_DEFAULT;
    public override int MaxCommsBufferSize => CommsBufferSize;
    public override int CommsHeaderSize => pCommsHeaderSize;
    /// <summary>
    /// With the 512-byte buffer the payload limit is 508 minus the header size.
    /// </summary>
    public override int MaxCommsDataLength => MaxCommsBufferSize - CommsHeaderSize - 4;
    public override int DiscoveryTimeout => DISCOVERY_TIMEOUT;
    public override IBootloader Bootloader => _bootloader;
    public override string Address => "USB";

    /// <summary>
    /// Reports a fixed size; the setter ignores every assignment.
    /// </summary>
    public override int ScriptMemorySize { get => 65536; protected set { } }
    public override bool SupportsCanFd => true;
    public override bool SupportsUploadFromClosed => true;
    /// <summary>
    /// Firmware older than 1.5, or none reported, requires a download before uploading.
    /// </summary>
    public override bool MustDownloadBeforeUploading => Firmware?.Version.IsOlderThan(new VersionInfo(1, 5)) ?? true;

    public Mvic(int id, string name, string abbreviation, string rootPath, string fwExtension,
            int baseAddress = -1, int revision = 1) 
        : base(id, name, abbreviation, DeviceTypes.MVIC, ConnectionTypes.USB, rootPath, fwExtension)
    {
        Revision = revision;
        // A USB link has no port to probe, so detection uses 0.
        _detectionPortOrId = 0;
        _ftdi = new CommsFtdi(this, _searchDescription);
        Comms = _ftdi;
        InitComms();
        _bootloader = new MvicBootloader(this);
    }

    protected void InitComms()
    {
        _ftdi.BaudRate = DefaultBaudRate;
        _ftdi.BufferSize = CommsBufferSize;
        // Header size is given to the FTDI layer so it can raise the preview event once a header
        // has arrived.
        _ftdi.MessageHeaderSize = CommsHeaderSize;
        _ftdi.PreviewMessageReceived += OnSerialPreviewMessageReceived;
        _ftdi.MessageReceived += OnSerialMessageReceived;
        _ftdi.MessageReceiveError += OnSerialMessageReceiveError;
    }

    private void OnSerialMessageReceiveError(object sender, SerialEventArgs e)
    {
        Discovered = false;
    }

    private void OnSerialMessageReceived(object sender, SerialEventArgs e)
    {
        // When no pooled object is free the received bytes are dropped without notice.
        if (SerialCommsData.Pool.Rent(out var data))
        {
            data.Direction = MessageDirections.Receive;
            data.Port = 0;
            // The whole receive buffer becomes one message; unlike the Ethernet device, several
            // messages in one buffer are not split apart.
            data.Length = e.Length;
            data.UpdateData(e.Bytes, e.Length);
            OnNewCommsMessageReceived(data);
            // Returned to the pool once handlers finish, so they must not keep the object.
            SerialCommsData.Return(data);
        }
    }

    private void OnSerialPreviewMessageReceived(object sender, SerialEventArgs e)
    {
        // Same framing check as the Ethernet device: a header is accepted only if its size field
        // matches, and then its DataLength in bytes is awaited.
        if (e.Length != pCommsHeaderSize) return;
        
        var info = ByteConverter.BytesToStruct<CommsHeaderInfo>(e.Bytes);
        e.DataIsValid = info.HeaderSize == pCommsHeaderSize;
        e.WaitForMoreBytes = e.DataIsValid ? info.DataLength : 0;
    }

    protected override void StartStream()
    {
        // The faster rate is requested before base streaming starts, so the stream runs at the new
        // rate.
        if (AppConfig.UsbFastBaudRateEnabled)
        {
            RequestBaudRateChange(BAUD_RATE_FAST);
        }

        base.StartStream();
    }

    protected override void RequestStreams() { }
    protected override bool RequestStream(int listNum) { return true; }

    public override void UpdateFirmware(string filePathToUpload)
    {   
        if (Bootloader.Status != BootloaderStatus.EnteredUnprompted)
        {
            EnableBootloader();
            Thread.Sleep(100);
            // After the reboot and pause, SetBaudRate is called with 0 before the bootloader is
            // initialised.
            SetBaudRate(0);
        }
        
        Bootloader.InitialiseBootloader(filePathToUpload);

        if (Bootloader.Status == BootloaderStatus.EnteredUnprompted)
        {
            Bootloader.UploadFirmware(filePathToUpload);
        }
    }
    
    public override void EnableBootloader()
    {
        if (Bootloader == null) return;
        
        // Entry is registered on the bootloader before the reboot command is sent; the value
        // passed here is smaller than on the Ethernet device.
        Bootloader.RequestEntry(5000);
        SendCommand((byte)DeviceSubCommandsA.dscaBootloaderEnableAndReboot, 0, "Enable Bootloader and Rebot");
    }
}
