/*
 * Drives one PEAK PCAN-Basic USB channel for the CAN interface base class. It probes for the
 * library, scans for a USB channel and tells a plain PEAK adapter from a Valvario board by part
 * number and GPIO levels. It then opens the channel in classic or FD mode and passes received
 * frames to events. Init must run first, because Connect returns false until the driver check has
 * passed. Connect stops the scan timer, picks a handle, initialises the channel and starts a read
 * thread woken by a PCAN receive event, then restarts the timer, whose ticks either poll bus
 * health or rescan. Disconnect, a changed CanHandle and SetInterfaceConfig all stop the read
 * thread by clearing _threadRun and joining it.
 */
using Valvario.Common;

namespace Valvario.CAN;

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using Peak.Can.Basic.BackwardCompatibility;
using LogLevel = Common.LogLevel;

/// <summary>
/// Base class for the Peak Basic CAN driver.
/// </summary>
public class PeakCanBase : CanInterfaceBase
{
    #region CONSTANTS

    /// <summary>  
    /// USB-Chip Vendor Part No
    /// </summary>  
    public const string PCAN_Chip_USB_PartNumber = "IPEH-004025";

    #endregion

    #region STATIC PROPERTIES

    /// <summary>
    /// CAN hardware found
    /// </summary>
    protected static bool pDeviceFound => pPeakDeviceFound || pValvarioDeviceFound;

    /// <summary>
    /// True if the interface has been identified as being one of the Valvario CAN hardware
    /// </summary>
    protected bool pIsValvarioInterface;

    /// <summary>
    /// Peak CAN interface found
    /// </summary>
    protected static bool pPeakDeviceFound;

    /// <summary>
    /// CAN hardware found
    /// </summary>
    protected static bool pValvarioDeviceFound;

    #endregion

    #region INTERNAL

    /// <summary>
    /// Values are cast straight from the PCAN_CHANNEL_CONDITION word read during a scan, so any
    /// number casts without error; Connect initialises only on Available and treats Occupied and
    /// PCANView as in use.
    /// </summary>
    protected enum ChannelCondition : uint
    {
        Unavailable = 0x00,
        Available = 0x01,
        Occupied = 0x02,
        PCANView = 0x03
    }

    /// <summary>
    /// Set together with _dLLFound by CheckForLibrary; false when the library loads but reports the
    /// no-driver bit. Connect tests this field alone, while DriversOk also requires _dLLFound.
    /// </summary>
    private bool _driversOk;
    /// <summary>
    /// Filled by CheckCanFdSupport on each Connect and kept after Disconnect until the next connect
    /// replaces it.
    /// </summary>
    private bool _supportsCanFd;
    private bool _dLLFound;

    private Thread? _readThread;
    /// <summary>
    /// The only stop signal for ThreadExecute, polled at least every 100 ms, so callers that clear
    /// it and Join may wait up to about that long.
    /// </summary>
    private bool _threadRun;

    /// <summary>
    /// Zero means no channel; most methods treat any value below 1 as not connected and return
    /// early.
    /// </summary>
    protected ushort _canHandle;
    protected ChannelCondition _channelCondition;
    /// <summary>
    /// Last handle seen by a scan, so log lines repeat only when the found handle changes, and a
    /// busy channel is held back for one scan before being reported.
    /// </summary>
    private ushort _previousFoundHandle;

    #endregion

    #region PROPERTIES

    protected ushort CanHandle
    {
        get => this._canHandle;
        set
        {
            // The field changes before the thread is stopped, so the read loop's handle comparison
            // ends it as well, and Join then waits for it to switch off the receive event; a call
            // from the read thread itself would wait on itself.
            this._canHandle = value;

            // Connect sets the handle while _threadRun is still false and Disconnect clears the
            // flag first, so in those paths no join happens here.
            if (!_threadRun) return;
            
            _threadRun = false;
            _readThread?.Join();
        }
    }

    /// <summary>
    /// Reflects driver availability only; a driver that loads with no adapter plugged in still
    /// reports DriverOK.
    /// </summary>
    public override CanDriverStatus DriverStatus => this.DriversOk switch
    {
        false => CanDriverStatus.DriverError,
        _ => CanDriverStatus.DriverOK
    };

    /// <summary>
    /// True if drivers are found by the Peak library and there is no error resulting from the check.
    /// This does not mean there is hardware available just that it works without errors.
    /// </summary>
    public bool DriversOk => this._driversOk && _dLLFound;

    public override bool SupportsCanFd
    {
        get => this._supportsCanFd;
    }

    /// <summary>
    /// Relies on the declared order of CanInterfaceStatus, as do the other &lt; and &gt;= status
    /// tests here: any state ranked at or after Connected permits hardware settings.
    /// </summary>
    public override bool CanSetHardware => base.Status >= CanInterfaceStatus.Connected;

    #endregion

    #region ENUMS

    /// <summary>
    /// Peak CAN library configuration mode
    /// </summary>
    protected enum eCan { PeakDevice, ValvarioHardware }

    #endregion

    #region MEMBER VARIABLES

    /// <summary>
    /// Item name to use when logging for the CAN library.
    /// </summary>
    protected string pLibraryName = "P-CAN";

    /// <summary>
    /// Item name to use when logging for the CAN interface device.
    /// </summary>
    protected string pDeviceName = "PCAN-USB";

    /// <summary>
    /// IsValvarioDevice opens its test channel at whatever rate is stored here, and Connect
    /// overwrites it from BitRateNominal before opening a classic channel.
    /// </summary>
    protected TPCANBaudrate _bitrate = TPCANBaudrate.PCAN_BAUD_500K;

    /// <summary>
    /// At 20 MHz, nom_brp 5 gives 4 MHz quanta and 1+2+1 = 4 quanta per bit, so 1 Mbit/s; data_brp
    /// 2 gives 10 MHz over 1+3+1 = 5 quanta, so 2 Mbit/s. Connect replaces it with GetBaudRateFD's
    /// result before InitializeFD.
    /// </summary>
    private string _bitrateFd =
        "f_clock_mhz=20, nom_brp=5, nom_tseg1=2, nom_tseg2=1, nom_sjw=1, data_brp=2, data_tseg1=3, data_tseg2=1, data_sjw=1";

    #endregion

    #region CONSTRUCTORS


    #endregion

    #region PUBLIC METHODS

    /// <summary>
    /// Reads the channel features word and tests bit 0: a value of 0x03 returns true, 0x02 returns
    /// false, and a failed read, missing driver or handle below 1 also returns false. Connect calls
    /// it after setting CanHandle and before initialising.
    /// </summary>
    private bool CheckCanFdSupport()
    {
        if (!this.DriversOk || this.CanHandle < 1) return false;

        var retVal = false;
        var stsResult = TPCANStatus.PCAN_ERROR_UNKNOWN;
        var checkFd = 0u;

        stsResult = PCANBasic.GetValue(CanHandle, TPCANParameter.PCAN_CHANNEL_FEATURES, out checkFd, sizeof(uint));

        if (stsResult == TPCANStatus.PCAN_ERROR_OK && (checkFd & 0x01u) == 0x01u) retVal = true;
        
        return retVal;
    }

    /// <summary>
    /// Calls Uninitialize on handle 0 purely as a probe: if PCANBasic.dll cannot be loaded the call
    /// throws DllNotFoundException and both flags stay false; if it loads, drivers count as OK
    /// unless the returned status carries the no-driver bit. The return value reports only the
    /// library, so callers needing both use DriversOk.
    /// </summary>
    private bool CheckForLibrary()
    {
        this._dLLFound = false;
        this._driversOk = false;
        try
        {
            var castResult = PCANBasic.Uninitialize(0);
            //Cast a possibly undesired operation by using the method Uninitialize, in
            //order to check that the PCANBasic.dll is available.
            //
            if (((uint)castResult & (uint)TPCANStatus.PCAN_ERROR_NODRIVER) ==
                (uint)TPCANStatus.PCAN_ERROR_NODRIVER) // NotFound
            {
                this._driversOk = false;

                Logger?.Log($"{this.pLibraryName}: Peak CAN drivers not found!", LogLevel.Error);
            }
            else this._driversOk = true; // Found
            this._dLLFound = true;
        }
        catch (DllNotFoundException)
        {
            Logger?.Log($"{this.pLibraryName}: Unable to find the library: PCANBasic.dll !", LogLevel.Error);
        }

        return this._dLLFound;
    }

    /// <summary>
    /// Runs on the PCAN Read thread. It captures the handle once and hands PCAN-Basic the native
    /// handle of an AutoResetEvent, which the driver signals when frames arrive; each signal drains
    /// the queue through ReadMessages. If registration fails, _threadRun is cleared and the thread
    /// ends without reading.
    /// </summary>
    private void ThreadExecute()
    {
        var handle = CanHandle;
        var reader = new AutoResetEvent(false);
        // PCAN_RECEIVE_EVENT is written through a uint buffer, so the native event handle is
        // converted down to that size.
        var canEvent = (uint)reader.SafeWaitHandle.DangerousGetHandle()
            .ToInt32();
        var stsResult = PCANBasic.SetValue(handle,
            TPCANParameter.PCAN_RECEIVE_EVENT,
            ref canEvent,
            sizeof(uint));

        if (stsResult != TPCANStatus.PCAN_ERROR_OK)
        {
            Logger?.Log($"{pLibraryName}: {this.ShowStatus(stsResult)}", LogLevel.Error);
            _threadRun = false;
            return;
        }
        // The 100 ms timeout lets the loop notice a cleared _threadRun or a new CanHandle even
        // when no frames arrive, and a full drain follows each signal because one signal can cover
        // several queued frames.
        while (_threadRun && handle == this.CanHandle)
        {
            if (reader.WaitOne(100)) this.ReadMessages();
        }

        // _threadRun still set means nobody asked the thread to stop, so the handle changed
        // underneath it and that is logged as a drop.
        if (_threadRun && this.CanHandle != handle)
        {
            Logger?.Log($"{pLibraryName}: Device handle dropped.", LogLevel.Error);
        }

        // Switches off the Message-event.
        //
        canEvent = 0;
        // Writing zero unregisters the event before the AutoResetEvent is disposed below.
        // Disconnect joins this thread before zeroing CanHandle, so on that path the call still
        // targets the open channel.
        stsResult = PCANBasic.SetValue(CanHandle, // handle
            TPCANParameter.PCAN_RECEIVE_EVENT, // parameter
            ref canEvent, // buffer
            sizeof(uint)); // length
        if (stsResult != TPCANStatus.PCAN_ERROR_OK)
            Logger?.Log($"{pLibraryName}: {this.ShowStatus(stsResult)}", LogLevel.Error);

        reader.Dispose();
    }

    /// <summary>
    /// Same text as GetFormattedError; used by the log calls.
    /// </summary>
    protected string ShowStatus(TPCANStatus status)
    {
        return GetFormattedError(status);
    }

    /// <summary>
    /// Help Function used to get an error as text
    /// </summary>
    /// <param name="error">Error code to be translated</param>
    /// <returns>A text with the translated error</returns>
    /// <remarks>Overrides the base method to format the error string in the Peak library</remarks>
    protected string GetFormattedError(TPCANStatus error)
    {
        // Capacity handed to GetErrorText; if the lookup fails the fallback message prints the
        // status code in hex.
        var strTemp = new StringBuilder(256);

        // Try to format the error code into a string
        if (PCANBasic.GetErrorText(error, 0x09, strTemp) != TPCANStatus.PCAN_ERROR_OK)
            return $"An error occurred. Error-code's text ({error:X}) couldn't be retrieved";
        // Retrieves a PCAN Status error code's text in a particular language

        else return strTemp.ToString(); // Success
    }

    /// <summary>
    /// Maps the four shared nominal rates to PCAN classic constants, e.g. CAN_250K gives
    /// PCAN_BAUD_250K; any other value falls to 1 Mbit/s.
    /// </summary>
    protected TPCANBaudrate GetBaudRate(CanBitRatesNominal bitRate)
    {
        TPCANBaudrate pcanBitRate;
        switch (bitRate)
        {
            case CanBitRatesNominal.CAN_125K:
                pcanBitRate = TPCANBaudrate.PCAN_BAUD_125K;
                break;
            case CanBitRatesNominal.CAN_250K:
                pcanBitRate = TPCANBaudrate.PCAN_BAUD_250K;
                break;
            case CanBitRatesNominal.CAN_500K:
                pcanBitRate = TPCANBaudrate.PCAN_BAUD_500K;
                break;
            case CanBitRatesNominal.CAN_1M:
                pcanBitRate = TPCANBaudrate.PCAN_BAUD_1M;
                break;
            default:
                pcanBitRate = TPCANBaudrate.PCAN_BAUD_1M;
                break;
        }

        return pcanBitRate;
    }

    /// <summary>
    /// Builds the PCAN-Basic FD timing string at an 80 MHz clock, where each bit lasts 1 + tseg1 +
    /// tseg2 quanta of clock/brp. Example for the 500K defaults: 80 / 2 = 40 MHz quanta, 1 + 63 +
    /// 16 = 80 quanta, so 500 kbit/s with the sample point at 64/80 = 80%.
    /// </summary>
    protected string GetBaudRateFD(CanBitRatesNominal bitRateSlow, CanBitRatesFast bitRateFast)
    {
        string retVal;
        var mClk = 80;
        var nomBrp = 2;
        var nomTseg1 = 63;
        var nomTseg2 = 16;
        var nomSjw = 16;

        var dataBrp = 2;
        var dataTseg1 = 15;
        var dataTseg2 = 4;
        var dataSjw = 4;
        // 125K is 80/40 = 2 MHz over 1+13+2 = 16 quanta, 250K is 4 MHz over 16, and 1M is 8 MHz
        // over 8. An unlisted nominal rate keeps the 500K defaults.
        switch (bitRateSlow)
        {
            case CanBitRatesNominal.CAN_125K:
                nomBrp = 40;
                nomTseg1 = 13;
                nomTseg2 = 2;
                nomSjw = 1;
                break;
            case CanBitRatesNominal.CAN_250K:
                nomBrp = 20;
                nomTseg1 = 12;
                nomTseg2 = 3;
                nomSjw = 3;
                break;
            case CanBitRatesNominal.CAN_500K:
                nomBrp = 2;
                nomTseg1 = 63;
                nomTseg2 = 16;
                nomSjw = 16;
                break;
            case CanBitRatesNominal.CAN_1M:
                nomBrp = 10;
                nomTseg1 = 5;
                nomTseg2 = 2;
                nomSjw = 2;
                break;
        }

        // Data phase: 1M repeats the 1M nominal timing, 2M is 40 MHz over 1+15+4 = 20 quanta, 4M
        // is 40 MHz over 10, and 5M uses brp 1, 80 MHz over 1+11+4 = 16. An unlisted fast rate
        // keeps the 2M defaults.
        switch (bitRateFast)
        {
            case CanBitRatesFast.CAN_1M:
                dataBrp = 10;
                dataTseg1 = 5;
                dataTseg2 = 2;
                dataSjw = 2;
                break;
            case CanBitRatesFast.CAN_2M:
                dataBrp = 2;
                dataTseg1 = 15;
                dataTseg2 = 4;
                dataSjw = 4;
                break;
            case CanBitRatesFast.CAN_4M:
                dataBrp = 2;
                dataTseg1 = 7;
                dataTseg2 = 2;
                dataSjw = 1;
                break;
            case CanBitRatesFast.CAN_5M:
                dataBrp = 1;
                dataTseg1 = 11;
                dataTseg2 = 4;
                dataSjw = 4;
                break;
        }

        retVal =
            $"f_clock_mhz={mClk}, nom_brp={nomBrp}, nom_tseg1={nomTseg1}, nom_tseg2={nomTseg2}, nom_sjw={nomSjw}, data_brp={dataBrp}, data_tseg1={dataTseg1}, data_tseg2={dataTseg2}, data_sjw={dataSjw}";
        return retVal;
    }

    /// <summary>
    /// Drains the receive queue one frame at a time with the reader that matches DataRateMode. OK
    /// continues the loop, the empty-queue status ends it, and any other status returns at once;
    /// the count includes the read that found the queue empty. A handle below 1 returns 0 without
    /// reading.
    /// </summary>
    protected int ReadMessages()
    {
        if (this.CanHandle <= 0) return 0;

        var msgCount = 0;
        while (true)
        {
            TPCANStatus retVal = this.DataRateMode == CanDataRateModes.FlexibleDataRate ? ReadMessageFd() : ReadMessage();

            switch (retVal)
            {
                default:
                    return msgCount;
                case TPCANStatus.PCAN_ERROR_OK:
                case TPCANStatus.PCAN_ERROR_QRCVEMPTY:
                    msgCount++;
                    // For OK the masked value is zero, so Convert.ToBoolean gives false and the
                    // loop reads again.
                    if (!Convert.ToBoolean(retVal & TPCANStatus.PCAN_ERROR_QRCVEMPTY)) continue;
                    else return msgCount;
            }
        }
    }

    /// <summary>
    /// Reads one FD frame and routes it by MSGTYPE bits: error frames first, then status frames,
    /// else data, so a frame with both bits set takes the error path. The library status is
    /// returned unchanged so ReadMessages can decide whether to go on.
    /// </summary>
    protected TPCANStatus ReadMessageFd()
    {
        if (this.CanHandle <= 0)
            return TPCANStatus.PCAN_ERROR_ILLHANDLE;

        TPCANStatus stsResult;
        var canMsgFd = new TPCANMsgFD();
        ulong canTimestampFd = 0;

        // We execute the "Read" function of the PCANBasic                
        stsResult = PCANBasic.ReadFD(CanHandle, out canMsgFd, out canTimestampFd);
        if (stsResult != TPCANStatus.PCAN_ERROR_QRCVEMPTY)
        {
            if (((int)canMsgFd.MSGTYPE & (int)TPCANMessageType.PCAN_MESSAGE_ERRFRAME) ==
                (int)TPCANMessageType.PCAN_MESSAGE_ERRFRAME)
            {
                ProcessErrorMessageFd(canMsgFd, canTimestampFd);

            }
            else if (((int)canMsgFd.MSGTYPE & (int)TPCANMessageType.PCAN_MESSAGE_STATUS) ==
                     (int)TPCANMessageType.PCAN_MESSAGE_STATUS)
            {
                ProcessStatusMessageFd(canMsgFd, canTimestampFd);
            }
            else ProcessMessageCanFd(canMsgFd, canTimestampFd);
        }

        return stsResult;
    }

    /// <summary>
    /// Classic counterpart of ReadMessageFd with the same routing and return rule.
    /// </summary>
    protected TPCANStatus ReadMessage()
    {
        if (this.CanHandle <= 0)
            return TPCANStatus.PCAN_ERROR_ILLHANDLE;

        TPCANStatus stsResult;
        var canMsg = new TPCANMsg();
        var canTimestamp = new TPCANTimestamp();

        // We execute the "Read" function of the PCANBasic                
        stsResult = PCANBasic.Read(this.CanHandle, out canMsg, out canTimestamp);
        if (stsResult != TPCANStatus.PCAN_ERROR_QRCVEMPTY)
        {
            if (((int)canMsg.MSGTYPE & (int)TPCANMessageType.PCAN_MESSAGE_ERRFRAME) ==
                (int)TPCANMessageType.PCAN_MESSAGE_ERRFRAME)
                ProcessErrorMessage(canMsg, canTimestamp);
            else if (((int)canMsg.MSGTYPE & (int)TPCANMessageType.PCAN_MESSAGE_STATUS) ==
                     (int)TPCANMessageType.PCAN_MESSAGE_STATUS)
                ProcessStatusMessage(canMsg, canTimestamp);
            else ProcessMessageCan(canMsg, canTimestamp);
        }

        return stsResult;
    }

    protected void ProcessMessageCan(TPCANMsg msg, TPCANTimestamp timeStamp)
    {
        // The classic timestamp is split into micros, a 32-bit millis counter and a count of that
        // counter's wraps; each wrap adds 2^32 ms. Example: micros 250, millis 12, overflow 0
        // gives 12 250 µs.
        var us = Convert.ToUInt64(
            timeStamp.micros +
            1000L * timeStamp.millis +
            0x100000000 * 1000 * timeStamp.millis_overflow);

        // When Rent fails the frame is dropped without counting. The rented object goes back to
        // the pool right after the raise call, so it is valid to listeners only during that call.
        if (!this.pCanPoolStd.Rent(out var canData, true)) return;

        canData.Id = (int)msg.ID;
        canData.Dlc = msg.LEN;
        canData.Type = (CanMessageTypeFlags)msg.MSGTYPE;
        canData.TimeStamp = TimeSpan.FromMicroseconds(us);
        // Copies from the last index down; the count comes from canData.Length, so msg.DATA must
        // hold at least that many bytes.
        for (var i = canData.Length; --i >= 0;)
            canData.Bytes[i] = msg.DATA[i];

        // A good frame clears the receive error counter that error frames set in
        // ParseErrorMessage.
        RxCount++;
        if (RxError > 0) RxError = 0;
        RaiseNewCanMessageReceived(canData);
        this.pCanPoolStd.Return(canData);
    }

    protected void ProcessMessageCanFd(TPCANMsgFD msg, ulong timeStampFd)
    {
        // The FD timestamp is already a 64-bit microsecond value, so no combining step is needed,
        // unlike the classic path.
        if (!this.pCanPoolFd.Rent(out var canData, true)) return;
        canData.Id = (int)msg.ID;
        canData.Dlc = (byte)msg.DLC;
        canData.Type = (CanMessageTypeFlags)msg.MSGTYPE;
        canData.TimeStamp = TimeSpan.FromMicroseconds(timeStampFd);
        for (var i = canData.Length; --i >= 0;)
            canData.Bytes[i] = msg.DATA[i];

        RxCount++;
        if (RxError > 0) RxError = 0;
        RaiseNewCanMessageReceived(canData);
        this.pCanPoolFd.Return(canData);
    }

    protected void ProcessErrorMessage(TPCANMsg errMsg, TPCANTimestamp timeStamp)
    {
        ParseErrorMessage(errMsg.ID, errMsg.DATA);
    }

    protected void ProcessErrorMessageFd(TPCANMsgFD errMsg, ulong timeStampFd)
    {
        ParseErrorMessage(errMsg.ID, errMsg.DATA);
    }

    protected void ParseErrorMessage(uint id, byte[] data)
    {
        // Error frames carry the error type in the ID and, in payload bytes 0 to 3, the direction,
        // stream position, receive counter and transmit counter.
        var eError = (CanErrorType)(int)id;
        var eDirection = (CanErrorDirection)data[0];
        var ePosition = (CanErrorStreamPosition)data[1];
        var rxError = data[2];
        var txError = data[3];

        if (data.Length >= 3) RxError = data[2];
        if (data.Length >= 4) TxError = data[3];

        // An ID of 4 resets the channel through PCANBasic.Reset.
        if (id == 4)
        {
            PCANBasic.Reset(CanHandle);
        }

        // Only error types ranked after CounterUpdate raise an error, quoting the counter for the
        // frame's direction, e.g. a receive error with counter 12 gives "CAN
        // ErrorDuringReceive[12]: " followed by type and position.
        if (eError > CanErrorType.CounterUpdate)
        {
            var errMessage =
                $"CAN {eDirection}[{(eDirection == CanErrorDirection.ErrorDuringReceive ? rxError : txError)}]: {eError}: {ePosition}";
            RaiseErrorDetected(errMessage);
        }
    }

    /// <summary>
    /// Status frames are taken off the queue but produce no event or counter change, here or in the
    /// FD variant.
    /// </summary>
    protected void ProcessStatusMessage(TPCANMsg errMsg, TPCANTimestamp timeStamp)
    {

    }

    protected void ProcessStatusMessageFd(TPCANMsgFD errMsg, ulong timeStampFd)
    {

    }

    /// <summary>
    /// Only probes for the library and drivers; no hardware is touched.
    /// </summary>
    public override bool Init()
    {
        CheckForLibrary();
        return this.DriversOk; // Report any Driver problems
    }

    /// <summary>
    /// Scans for the first channel matching the USB device-type filter and returns its handle, or 0
    /// when none is usable; findValvarioDevice chooses which kind of board is accepted. Found and
    /// lost events fire when the result differs from CanHandle at entry, and StatusChanged fires
    /// when Status differs from its entry value.
    /// </summary>
    public virtual int CheckPeakInterfaceIsAvailable(bool findValvarioDevice = false)
    {
        var buffer = new StringBuilder(256);

        var previousHandle = CanHandle;
        
        // TPCANHandle interface message filter
        const string filter = "devicetype=pcan_usb";
        
        var previousStatus = Status;

        // Searching is set only from states before Connecting and not from HardwareInUse, so a
        // live connection or a known busy channel keeps its status through the scan.
        if (this.Status < CanInterfaceStatus.Connecting && Status != CanInterfaceStatus.HardwareInUse)
            Status = CanInterfaceStatus.Searching;

        // Get TPCANHandle of interface
        var stsResult = PCANBasic.LookUpChannel(filter, out var foundHandle);

        // If channel selected is found then get details
        if (stsResult == TPCANStatus.PCAN_ERROR_OK)
        {
            if (foundHandle != 0)
            {
                stsResult = PCANBasic.GetValue(foundHandle, TPCANParameter.PCAN_CHANNEL_CONDITION,
                    out uint condition, sizeof(uint));
                
                _channelCondition = (ChannelCondition)(stsResult == TPCANStatus.PCAN_ERROR_OK 
                    ? condition 
                    : (uint)ChannelCondition.Unavailable);

                // A channel that is not Available is hidden the first time its handle is seen: it
                // is logged, remembered and the result forced to 0. On the next scan the same
                // handle passes this test and is checked like any other, so the status step below
                // can report it as HardwareInUse.
                if (_channelCondition != ChannelCondition.Available && _previousFoundHandle != foundHandle)
                {
                    // Occupied
                    Logger?.Log($"{pLibraryName}: Channel found but is in use by another application.", LogLevel.Error);
                    _previousFoundHandle = foundHandle;
                    foundHandle = 0;
                }
                // Check it's a Valvario device
                else if (!pDeviceFound && IsValvarioDevice(foundHandle) == findValvarioDevice)
                {
                    // Only find a Peak device
                    // or find a Valvario Device
                    if (_previousFoundHandle != foundHandle)
                    {
                        Logger?.Log($"{pLibraryName}: Channel found", LogLevel.Debug);
                    }

                    // Reached when no device is flagged in the shared static flags and the board
                    // type matches the request: with findValvarioDevice false a plain PEAK adapter
                    // passes, with true a Valvario board does.
                    _previousFoundHandle = foundHandle;
                }
                else
                {
                    // Wrong kind of board, or a device already flagged as found: the handle is
                    // remembered but not returned.
                    _previousFoundHandle = foundHandle;
                    foundHandle = 0;
                }
            }
            else // Not plugged in
            {
                // LookUpChannel succeeded but returned handle 0, read as nothing plugged in; this
                // line logs on every scan.
                Logger?.Log($"{pLibraryName}: {pDeviceName} device is not available.", LogLevel.Error);
                _previousFoundHandle = 0;
            }
        }
        else if (stsResult == TPCANStatus.PCAN_ERROR_HWINUSE)
        {
            Status = CanInterfaceStatus.HardwareInUse;
        }
        else
        {
            _previousFoundHandle = 0;
        }

        // A usable handle sets DeviceFound, or HardwareInUse for a channel that was not Available;
        // states from Connecting onward are left alone.
        if (foundHandle > 0 && Status < CanInterfaceStatus.Connecting)
            Status = _channelCondition == ChannelCondition.Available
                ? CanInterfaceStatus.DeviceFound
                : CanInterfaceStatus.HardwareInUse;

        // Compared with the handle held on entry, so a scan that finds the connected handle again
        // raises nothing, while 0 after a connection raises InterfaceLost.
        if (previousHandle != foundHandle)
        {
            if (foundHandle > 0) RaiseInterfaceFound();
            else RaiseInterfaceLost();
        }

        if (Status != previousStatus) RaiseStatusChanged();

        return foundHandle;
    }

    /// <summary>
    /// Check if Peak Handle is for a Valvario device?
    /// </summary>
    /// <param name="channelHandle"></param>
    /// <returns>True if device found uses Valvario PCB's</returns>
    protected bool IsValvarioDevice(ushort channelHandle)
    {
        if (channelHandle == 0) return false;
        // While connected with a device found, the cached pIsValvarioInterface answer is used
        // instead of probing, since the probe opens and closes the channel.
        if (CanHandle > 0 && Status >= CanInterfaceStatus.DeviceFound) return pIsValvarioInterface;

        var buffer = new StringBuilder(32);
        // Reads the part number into a 32-character buffer; busy-hardware or busy-network statuses
        // mark the interface HardwareInUse and return false.
        var stsResult = PCANBasic.GetValue(channelHandle, TPCANParameter.PCAN_DEVICE_PART_NUMBER, buffer, 32);
        bool deviceNoPower;
        if (stsResult == TPCANStatus.PCAN_ERROR_HWINUSE || stsResult == TPCANStatus.PCAN_ERROR_NETINUSE)
            deviceNoPower = true; // No Power or Instance in other process.
        else deviceNoPower = false;

        if (deviceNoPower)
        {
            Status = CanInterfaceStatus.HardwareInUse;
            return false;
        }
        // Only the USB chip part number is probed further; any other part number returns false.
        if (buffer.ToString() == PCAN_Chip_USB_PartNumber)
        {
            // Initialize to test gpio functions
            stsResult = PCANBasic.Initialize(channelHandle, _bitrate);
            // The channel is opened at _bitrate only so the GPIO values can be read, and it is
            // closed again with Uninitialize before returning, leaving it free for Connect. A
            // failed Initialize returns false.
            if (stsResult == TPCANStatus.PCAN_ERROR_OK)
            {
                // Is it one of our devices?
                double analogValue = GetAnalogValue(channelHandle) * 2; // measured with potential divider 1.0K & 1.0K
                uint digitalValue = GetDigitalIo(channelHandle);
                // All three must hold: the analog read succeeded, the doubled voltage lies
                // strictly between 4.5 and 5.5 V, and the low two digital bits equal 01. Example:
                // 0x05 masks to 0x01 and passes; 0x03 masks to 0x03 and fails.
                var detectedValvario = !double.IsNaN(analogValue) 
                                      && analogValue > 4.5 && analogValue < 5.5 
                                      && (digitalValue & 0x03) == 0x01; 
                // pin 0 high, pin 1 low (pin 3 is set high but is an output)
                
                stsResult = PCANBasic.Uninitialize(channelHandle);
                return detectedValvario;
            }
        }

        return false;
    }

    protected double GetAnalogValue(ushort channel)
    {
        var status = PCANBasic.GetValue(channel, TPCANParameter.PCAN_IO_ANALOG_VALUE, out uint value, sizeof(uint));
        if (status == TPCANStatus.PCAN_ERROR_OK)
        {
            // This factor is 3.3 / 1024 per count, so a raw 776 gives about 2.501 V, and 5.002 V
            // after the doubling in IsValvarioDevice.
            double convert = value * 0.003222656250;
            // Rounded to three decimals; a failed read returns NaN instead, which fails the
            // Valvario voltage check.
            return Math.Round(convert, 3);
        }

        return double.NaN;
    }

    protected TPCANStatus SetDigitalConfig(ushort channel, uint config)
    {
        // Like the other digital helpers, passes a 4-byte uint to a PCAN-Basic I/O parameter and
        // returns the library status unchanged.
        return PCANBasic.SetValue(channel, TPCANParameter.PCAN_IO_DIGITAL_CONFIGURATION, ref config, 4);
    }

    protected uint GetDigitalIo(ushort channel)
    {
        var status = PCANBasic.GetValue(channel, TPCANParameter.PCAN_IO_DIGITAL_VALUE, out uint value, 4);
        // A failed read returns 0, which looks like all pins low and so fails the Valvario pin
        // test.
        return status == TPCANStatus.PCAN_ERROR_OK ? value : 0;
    }

    protected TPCANStatus SetDigitalIo(ushort channel, uint digitalValues)
    {
        return PCANBasic.SetValue(channel, TPCANParameter.PCAN_IO_DIGITAL_VALUE, ref digitalValues, 4);
    }

    protected TPCANStatus SetDigitalHigh(ushort channel, uint pinMask)
    {
        // Writes pinMask through the digital SET parameter; SetDigitalLow below writes it through
        // CLEAR, and SetDigitalIo writes the whole value.
        return PCANBasic.SetValue(channel, TPCANParameter.PCAN_IO_DIGITAL_SET, ref pinMask, 4);
    }

    protected TPCANStatus SetDigitalLow(ushort channel, uint pinMask)
    {
        return PCANBasic.SetValue(channel, TPCANParameter.PCAN_IO_DIGITAL_CLEAR, ref pinMask, 4);
    }

    /// <summary>
    /// Connect to the PCAN hardware
    /// </summary>
    /// <returns>True is connected</returns>
    public override bool Connect(int channel = -1, bool useFd = false)
    {
        // Tests the raw driver flag, so Init must have run; true for any state from
        // ConnectedReadOnly on makes repeat calls harmless.
        if (!this._driversOk) return false;
        if (Status >= CanInterfaceStatus.ConnectedReadOnly) return true;

        var oldStatus = Status;
        Status = CanInterfaceStatus.Connecting;

        // The scan timer is stopped first so its tick cannot run a hardware check while this
        // method picks a handle; every later exit path restarts it.
        this.StopScanningForHardware();
        ResetCounters();

        Logger?.Log($"Connecting to {pDeviceName} interface...", LogLevel.Informative);

        // A result below 1 means nothing usable was found; the entry status is restored so a
        // failed attempt leaves no Connecting state behind.
        var foundHandle = CheckInterfaceIsAvailable();
        if (foundHandle < 1)
        {
            Logger?.Log("No CAN channels found.", LogLevel.Informative);
            Status = oldStatus;
            this.StartScanningForHardware();
            return false;
        }

        // No join happens here because _threadRun is still false.
        this.CanHandle = (ushort)foundHandle;
        
        _supportsCanFd = CheckCanFdSupport();
        // When FD is requested but the channel lacks it, the config itself is downgraded to
        // Normal, so later reads and sends use the classic path and listeners learn of it through
        // StatusChanged.
        if (Config.DataRateMode == CanDataRateModes.FlexibleDataRate && !_supportsCanFd)
        {
            // Revert to CMS
            Logger?.Log($"{pLibraryName}: Flexible Data Rate mode not supported by hardware.", LogLevel.Error);
            // Back to the classic (Normal) data rate mode.
            Config.DataRateMode = CanDataRateModes.Normal;
            RaiseStatusChanged();
        }

        // Only an Available channel is initialised; an Unavailable one skips Initialize and ends
        // up ConnectedReadOnly.
        if (this._channelCondition == ChannelCondition.Available)
        {
            TPCANStatus stsResult;
            if (_supportsCanFd && this.DataRateMode == CanDataRateModes.FlexibleDataRate)
            {
                _bitrateFd = GetBaudRateFD(BitRateNominal, BitRateFast);
                stsResult = PCANBasic.InitializeFD(this.CanHandle, _bitrateFd);
            }
            else
            {
                _bitrate = GetBaudRate(this.BitRateNominal);
                stsResult = PCANBasic.Initialize(this.CanHandle, _bitrate);
            }

            // On failure the entry status returns and scanning resumes; Disconnect runs only if a
            // read thread is marked running.
            if (stsResult != TPCANStatus.PCAN_ERROR_OK)
            {
                Logger?.Log($"{pLibraryName}: Can not initialise: " + ShowStatus(stsResult), LogLevel.Informative);
                if (_threadRun) Disconnect();
                Status = oldStatus;
                StartScanningForHardware();
                return false;
            }

            // Allow error frames
            uint parameterValue = 1;
            // Error frames are enabled so ParseErrorMessage receives error counters; neither this
            // result nor the bus-off autoreset result is checked.
            PCANBasic.SetValue(this.CanHandle, TPCANParameter.PCAN_ALLOW_ERROR_FRAMES, ref parameterValue, 4);

            // Reset automatically after bus off
            uint busOffReset = 1;
            PCANBasic.SetValue(this.CanHandle, TPCANParameter.PCAN_BUSOFF_AUTORESET, ref busOffReset, 4);

            // The three virtual hooks run on the live, initialised handle; the base SetIoConfig
            // and SetBusTermination do nothing and return OK, while SetSilentMode applies
            // IsSilent.
            SetIoConfig(this.CanHandle);

            // Listen only?
            SetSilentMode(this.CanHandle);

            // Termination resistor
            SetBusTermination(this.CanHandle);

            Logger?.Log($"{pLibraryName}: Successfully initialised.", LogLevel.Debug);
        }
        else if (this._channelCondition == ChannelCondition.PCANView
                    || this._channelCondition == ChannelCondition.Occupied)
        {
            Logger?.Log($"{pLibraryName}: CAN Hardware in use by another application.", LogLevel.Error);
            // Scanning restarts first, as it sets Searching, so the channel is noticed once freed.
            this.StartScanningForHardware();
            this.Status = CanInterfaceStatus.HardwareInUse;
            return false;
        }

        // Reaching here with a condition other than Available means Unavailable, which gives
        // ConnectedReadOnly, a state in which SendCanMessage refuses to send.
        this.Status = (this._channelCondition == ChannelCondition.Available
                          ? CanInterfaceStatus.Connected
                          : CanInterfaceStatus.ConnectedReadOnly);

        Logger?.Log($"{pLibraryName}: Connected.", LogLevel.Debug);

        if (IsSilent) Logger?.Log($"{pLibraryName}: Listen Only / Silent Mode!", LogLevel.Error);

        // Continue scanning for disruptions to hardware connection or power to the interface.
        RaiseInterfaceConnected();

        // The thread starts only after Status is final, and _threadRun is set before Start so
        // ThreadExecute's loop sees it true on its first check.
        this._readThread = new Thread(ThreadExecute) {Name = @"PCAN Read"};
        this._threadRun = true;
        this._readThread.Start();

        // Scanning resumes so the timer polls bus health while connected.
        this.StartScanningForHardware();

        return true;
    }

    protected virtual TPCANStatus SetIoConfig(ushort channel)
    {
        return TPCANStatus.PCAN_ERROR_OK;
    }

    protected virtual TPCANStatus SetBusTermination(ushort channel)
    {
        return TPCANStatus.PCAN_ERROR_OK;
    }
        
    protected virtual TPCANStatus SetSilentMode(ushort channel)
    {
        // IsSilent maps to listen-only 1 or 0; a failure is logged and returned, but Connect
        // ignores the result.
        uint parameter = 0;
        if (IsSilent) parameter = 1;

        var resultSilentMode = PCANBasic.SetValue(channel, TPCANParameter.PCAN_LISTEN_ONLY, ref parameter, 4);
        if (resultSilentMode != TPCANStatus.PCAN_ERROR_OK)
            Logger?.Log($"{pLibraryName}: Can not set Silent Mode: " + ShowStatus(resultSilentMode), LogLevel.Informative);
        
        return resultSilentMode;
    }

    public override bool Disconnect()
    {
        TPCANStatus stsResult;
        var stsLast = Status;

        // The thread is joined before CanHandle is zeroed so its cleanup unregisters the receive
        // event on the still-open handle.
        if (_threadRun)
        {
            _threadRun = false;
            _readThread?.Join();
        }

        if (this.CanHandle > 0)
            stsResult = PCANBasic.Reset(this.CanHandle);
        stsResult = PCANBasic.Uninitialize(0);
        // _threadRun is already false here, so the setter does not join again.
        this.CanHandle = 0;

        // Status is no longer valid - reset values
        Logger?.Log(pLibraryName + ": Disconnected.", LogLevel.Informative);

        // During a config update SetInterfaceConfig owns Status, so UpdatingConfig is kept instead
        // of being overwritten with Disconnected.
        if (stsLast != CanInterfaceStatus.UpdatingConfig)
            this.Status = CanInterfaceStatus.Disconnected;
        
        RaiseInterfaceDisconnected();
        return true;
    }

    /// <summary>
    /// Disconnects only when a bus-affecting setting differs, stores the new config in every case,
    /// and reconnects only if the interface was fully Connected at entry, not read-only; the result
    /// is always true. Example: changing just SilentOnBus while Connected disconnects, stores, and
    /// reconnects with listen-only applied.
    /// </summary>
    public bool SetInterfaceConfig(CanInterfaceConfig config)
    {
        var result = false;

        var pConnected = this.Status == CanInterfaceStatus.Connected;

        if (config.DataRateMode != Config.DataRateMode
            || config.BitRateNominal != Config.BitRateNominal
            || config.BitRateFast != Config.BitRateFast
            || config.SilentOnBus != Config.SilentOnBus
            || config.TerminationResistor != Config.TerminationResistor)
        {
            // Set before Disconnect so that method leaves Status alone; Disconnected is then set
            // here even when drivers are missing.
            this.Status = CanInterfaceStatus.UpdatingConfig;
            if (DriversOk) this.Disconnect();
            this.Status = CanInterfaceStatus.Disconnected;
        }

        this.Config = config;
        result = true;

        if (pConnected && DriversOk)
            Connect();

        RaiseConfigChanged();

        return result;
    }

    public override bool SendCanMessage(ICanData message)
    {
        if (!DriversOk || CanHandle < 1) return false;
        // Sends only in the full Connected state, so read-only connections, missing drivers and
        // null messages all return false.
        if (Status != CanInterfaceStatus.Connected) return false;
        if (message == null) return false;

        message.Direction = MessageDirections.Transmit;
        // The stamp is the system tick count in milliseconds, not a bus timestamp.
        message.TimeStamp = TimeSpan.FromMilliseconds(Environment.TickCount64);

        TPCANStatus stsResult;
        var buffer = new StringBuilder(256);

        // The FD flag in the message type picks the path. The FD frame gets a 64-byte buffer
        // filled with the byte count CANTools.GetLengthFromDLC gives for Dlc; the classic frame
        // gets 8 bytes and copies Dlc bytes directly.
        if ((message.Type & CanMessageTypeFlags.CanMsgFlexibleDataRate) == CanMessageTypeFlags.CanMsgFlexibleDataRate)
        {
            // Create message and send it
            var sendMsgFd = new TPCANMsgFD
            {
                DATA = new byte[64],
                MSGTYPE = (TPCANMessageType)message.Type,
                ID = (uint)message.Id,
                DLC = message.Dlc
            };
            var length = CANTools.GetLengthFromDLC(message.Dlc);
            for (var idx = 0; idx < length; idx++) sendMsgFd.DATA[idx] = message.Bytes[idx];

            stsResult = PCANBasic.WriteFD(CanHandle, ref sendMsgFd);
        }
        else
        {
            // Create message and send it
            var sendMsg = new TPCANMsg
            {
                DATA = new byte[8],
                MSGTYPE = (TPCANMessageType)message.Type,
                ID = (uint)message.Id,
                LEN = message.Dlc
            };
            var length = (int)message.Dlc;
            for (var idx = 0; idx < length; idx++)
                sendMsg.DATA[idx] = message.Bytes[idx];

            stsResult = PCANBasic.Write(CanHandle, ref sendMsg);
        }

        // Only a successful write raises the transmitted event, increments TxCount and clears
        // TxError.
        if (stsResult != TPCANStatus.PCAN_ERROR_OK)
        {
            PCANBasic.GetErrorText(stsResult, 0x00, buffer); // Gets the text describing the error
            Logger?.Log($"{pLibraryName}: {buffer}", LogLevel.Error);
            return false;
        }

        RaiseNewCanMessageTransmitted(message);
        TxCount++;
        if (TxError > 0) TxError = 0;

        return true;
    }

    public override void StartScanningForHardware(int interval = 1000)
    {
        // Restarts the shared check timer with auto-reset at the given interval in milliseconds,
        // one second by default.
        this.pCanCheckTimer.AutoReset = true;
        this.pCanCheckTimer.Interval = interval;
        this.pCanCheckTimer?.Start();
        
        if (Status != CanInterfaceStatus.Connected) 
            this.Status = CanInterfaceStatus.Searching;
    }

    protected override void OnHardwareScanInterval(object? sender, ElapsedEventArgs e)
    {
        OnPeakHardwareScan();
    }

    protected virtual void OnPeakHardwareScan()
    {
        // The timer is stopped during the check so a slow driver call cannot overlap the next
        // tick, and restarted afterwards. A Connected interface polls bus health; any other state
        // rescans.
        this.pCanCheckTimer?.Stop();

        if (Status == CanInterfaceStatus.Connected) CheckCanStatus();
        else CheckInterfaceIsAvailable();

        this.pCanCheckTimer?.Start();
    }

    protected virtual void CheckCanStatus()
    {
        // if not init - return
        if (!DriversOk || CanHandle < 1) return;

        // Check PCANDevice is still connected to USB & Initialized
        var result = PCANBasic.GetStatus(CanHandle);

        // Only a status carrying the ILLHW bit triggers a rescan; other bus errors do not.
        // StatusChanged is raised on every tick while connected, whether or not anything changed.
        if (result != TPCANStatus.PCAN_ERROR_OK)
            if (((uint)result & (uint)TPCANStatus.PCAN_ERROR_ILLHW) == (uint)TPCANStatus.PCAN_ERROR_ILLHW) 
                CheckInterfaceIsAvailable();
        
        RaiseStatusChanged();
    }

    #endregion
}
