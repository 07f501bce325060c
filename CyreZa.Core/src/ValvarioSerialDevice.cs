/*
 * Drives a serial-connected device by building request headers, queuing them through Comms under a
 * named deadline, and routing each reply by message type, command and sub-command to a handler.
 * Periodic pings keep Discovered current, and a good ping with no valid firmware yet triggers a
 * device-config read. Opening follows a chain: runtime ID pages, then variable ID pages, a paged
 * bulk variable read, then serial, boot-code and script-info requests, and finally a script
 * download or stream start. Uploads use a begin, block, end bulk-write sequence, and
 * single-variable writes are chained one at a time from the update queue. Shared flags such as
 * pPauseDetection, pBaudChangePending, pStreamEnabled and pCalFileUploadStatus decide when pings
 * are sent.
 */
using Valvario.Common;
using Valvario.Common.Comms;
using CyreZa.Core.Languages;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using WaitingDialogAnimations = CyreZa.Core.WaitingAnimations;

namespace CyreZa.Core;

/// <summary>
/// Subclasses supply the port numbers, buffer size and default baud rate. This class holds the
/// request and reply logic shared by every serial device type.
/// </summary>
public abstract class ValvarioSerialDevice : ValvarioDeviceBase
{
    #region Constants
    
    /// <summary>
    /// Queue length passed to Comms.SetMaxQueueLength(-1, ...) when comms are connected,
    /// reconnected or lost, and after a firmware definition loads. CloseDevice lowers it to 1.
    /// </summary>
    private const int COMMS_QUEUE_LENGTH = 32;

    #endregion

    #region Abstract Properties

    /// <summary>
    /// SendBulkUpdateBlock sets each outgoing block message's Length to this value minus 32 bytes,
    /// which bounds how many variable bytes one bulk write carries.
    /// </summary>
    public abstract int CommsBufferSize { get; }
    /// <summary>
    /// Every ping, config read, config write and command in this class is sent on ConfigPort, and
    /// their deadlines are armed on the same port.
    /// </summary>
    public abstract int ConfigPort { get; }
    public abstract int LoggingPort { get; }
    public abstract int StreamPort { get; }
    public abstract int BootloaderPort { get; }
    /// <summary>
    /// Used when SetBaudRate receives a value below 1, and by StopStream to return the link to its
    /// base rate.
    /// </summary>
    public abstract int DefaultBaudRate { get; }
    
    #endregion
    
    #region Fields
    
    /// <summary>
    /// Base detection window in milliseconds. DiscoveryTimeout multiplies it by CommsTimeoutScalar,
    /// so a scalar of 4 during a baud change or script download makes it 4000 ms.
    /// </summary>
    protected int pDiscoveryTimeout = 1000;

    protected readonly int pCommsHeaderSize = CommsData<CommsHeaderInfo>.HeaderSize;
    /// <summary>
    /// Filled by OnDeviceConfigReceived. Its firmware version drives version-change handling, and
    /// its runtime counts and sizes drive RequestRuntimeIdLists and the paging in
    /// OnRuntimeListReceived.
    /// </summary>
    protected ValvarioDeviceConfig pDeviceConfig = new();
    /// <summary>
    /// Together with pDiagnosticsEnable and pDebugEnabled, this flag is packed into each ping's
    /// SubCommandA: stream sets bit 0x01, diagnostics sets 0x02 and debug sets 0x04. StartStream
    /// and StopStream toggle it.
    /// </summary>
    protected bool pStreamEnabled;
    protected bool pDebugEnabled = true;
    protected bool pDiagnosticsEnable;
    /// <summary>
    /// Counts complete stream frames, meaning frames whose data reaches the end of Runtime.RawData.
    /// StartStream and StopStream reset it to 0. Stream frequency is recomputed each time its low
    /// three bits are all set.
    /// </summary>
    protected uint pStreamCounter;
    /// <summary>
    /// Set only after a Store request is queued successfully, and cleared by OnStoreResponse
    /// whatever the reply contains.
    /// </summary>
    protected bool pStorePending;
    /// <summary>
    /// Set by RequestBaudRateChange. Cleared by the reply handler or by the timeout. PingDevice
    /// sends no ping while it is set.
    /// </summary>
    protected bool pBaudChangePending;
    /// <summary>
    /// While true, PingDevice sends nothing. It is set when a firmware definition loads and during
    /// a script download. StartStream, UploadCalFile, CloseDevice and the script-read deadline
    /// callback clear it.
    /// </summary>
    protected bool pPauseDetection;
    /// <summary>
    /// Refreshed by every message that passes the checksum in OnNewCommsMessageReceived.
    /// DetectDevice marks the device lost when this is older than DiscoveryTimeout.
    /// </summary>
    protected int _lastRxTimeStamp;
    /// <summary>
    /// Recorded only when a ping was actually queued. DetectDevice uses it only in its timeout log
    /// message.
    /// </summary>
    protected int _lastPingTimeStamp;
    /// <summary>
    /// Number of upcoming PingDevice calls that return true without sending. It is set to 2 on
    /// close and whenever stream data arrives while the device is not yet discovered.
    /// </summary>
    protected int pSkipPing;
    /// <summary>
    /// Multiplier for DiscoveryTimeout. The setter keeps it within LimitToRange(1, 100). A good
    /// ping reply resets it to 1.
    /// </summary>
    private int _commsTimeoutScalar = 1;
    protected byte _lastCommand;
    /// <summary>
    /// Script transfer progress in bytes. A non-zero total means a transfer is in progress, and
    /// DownloadScripts refuses to start until the completion handlers reset it.
    /// </summary>
    protected int _scriptReadWriteBytesDone;
    protected int _scriptReadWriteTotal;
    /// <summary>
    /// Set when a script download completes. OnCalDataDownloaded then goes straight to streaming
    /// instead of downloading the scripts again.
    /// </summary>
    protected bool _scriptsDownloaded;
    
    /// <summary>
    /// One SerialDeadlineInfo per deadline name, kept for reuse after it is cleared. Requests that
    /// share a name therefore share one deadline, and re-arming it replaces the timeout and
    /// callback in place.
    /// </summary>
    protected readonly ConcurrentDictionary<string, SerialDeadlineInfo> pDeadlines = new(); 

    #endregion

    #region Timeouts
    
    /// <summary>
    /// Deadline lengths in milliseconds. ReadTimeout is doubled for device-config and bulk reads,
    /// and WriteTimeout for bulk write blocks, so those wait 4000 ms with the defaults.
    /// StreamRecoveryTimeout is how old the last stream frame may be before a good ping or config
    /// reply restarts the stream.
    /// </summary>
    protected virtual int StoreTimeout           => 8000;
    protected virtual int ReadTimeout            => 2000;
    protected virtual int WriteTimeout           => 2000;
    protected virtual int DownloadTimeout        => 2000;
    protected virtual int StreamRecoveryTimeout  => 2000;
    
    #endregion
    
    #region Object Lifecycle
    
    /// <summary>
    /// Passes all identity and storage arguments straight to ValvarioDeviceBase; all comms state
    /// starts from the field initialisers.
    /// </summary>
    protected ValvarioSerialDevice(int id, string name, string abbreviation, 
                                  DeviceTypes deviceType, ConnectionTypes connectionType, string rootPath, 
                                  string fwExtension, uint serial = 0) : 
        base(id, name, abbreviation, deviceType, connectionType, rootPath, fwExtension, serial)
    {
    }
    
    #endregion
    
    #region Properties

    /// <summary>
    /// For example, with the default 1000 ms and a scalar of 4, the window is 4000 ms.
    /// </summary>
    public override int DiscoveryTimeout => pDiscoveryTimeout * CommsTimeoutScalar;
    public override int CommsTimeoutScalar
    {
        get => _commsTimeoutScalar;
        set
        {
            // The incoming value goes through LimitToRange(1, 100) before it is compared and
            // stored.
            var newValue = value.LimitToRange(1, 100);
            var isChanged = _commsTimeoutScalar != newValue;
            _commsTimeoutScalar = newValue;
            // The log fires only on an actual change. Because every good ping sets the scalar back
            // to 1, a log normally appears only when a baud change or script download widens it,
            // and again when it drops back.
            if (isChanged)
            {
                Factory.Logger.Log($"Comms Timeout Scalar: {_commsTimeoutScalar}");
            }
        }
    }

    #endregion

    #region COMMS

    #region Deadlines
    
    /// <summary>
    /// Returns false without touching the dictionary when not connected. Otherwise it creates the
    /// named entry on first use, updates its timeout and callback, and returns whatever
    /// Comms.SetDeadline reports. Only one deadline per name can be pending at a time.
    /// </summary>
    protected virtual bool SetDeadline(int port, string name, int timeout, Action<SerialDeadlineInfo> callback)
    {
        if (!IsConnected)
        {
            return false;
        }

        // TryGetValue followed by TryAdd means a name is registered once and then reused. A second
        // SerialDeadlineInfo is never created for the same name through this method.
        if (!pDeadlines.TryGetValue(name, out var info))
        {
            info = new SerialDeadlineInfo(name, callback);
            pDeadlines.TryAdd(name, info);
        }

        info.Timeout = timeout;
        info.CallBack = callback;
        return Comms.SetDeadline(port, info);
    }

    /// <summary>
    /// The callback is nulled before Comms.ClearDeadline and the timeout is zeroed after it. The
    /// result is true whenever the name was ever armed, regardless of what Comms does, and the
    /// entry stays in the dictionary for the next request with that name.
    /// </summary>
    protected virtual bool ClearDeadline(int port, string name)
    {
        if (pDeadlines.TryGetValue(name, out var info))
        {
            info.CallBack = null;
            Comms.ClearDeadline(port, info);
            info.Timeout = 0;
            return true;
        }

        return false;
    }
    
    #endregion
    
    #region Baud Rate
    
    /// <summary>
    /// Hook that SetBaudRate consults first; the base implementation always allows the change.
    /// </summary>
    protected virtual bool CanSetBaudRate()
    {
        return true;
    }

    /// <summary>
    /// A value below 1 selects DefaultBaudRate, so SetBaudRate(-5) behaves like
    /// SetBaudRate(DefaultBaudRate). The result is true only when Comms reports the requested rate
    /// after the assignment.
    /// </summary>
    public bool SetBaudRate(int baudRate = 0)
    {
        if (!CanSetBaudRate())
        {
            return false;
        }

        if (baudRate < 1)
        {
            baudRate = DefaultBaudRate;
        }
        
        Comms.BaudRate = baudRate;
        // Reading the rate back is how a rate the port did not take shows up as false.
        return Comms.BaudRate == baudRate;
    }
    
    #endregion
    
    #region Device Detection
    
    /// <summary>
    /// A true result means the ping counts as handled, not necessarily sent. The skip counter and
    /// the busy conditions both return true, so DetectDevice then judges the device only on the age
    /// of _lastRxTimeStamp.
    /// </summary>
    protected virtual bool PingDevice()
    {
        // Each call uses up one skip. With pSkipPing = 2, the next two detection cycles send
        // nothing.
        if (pSkipPing > 0)
        {
            pSkipPing--;
            return true;
        }

        // A single-variable write in flight, queued downloads, paused detection, a pending baud
        // change, any bulk upload state above Off, or a busy bootloader each suppress the ping.
        if (_variableBeingUpdated != null || !_downloadQueue.IsEmpty || 
            pPauseDetection || pBaudChangePending || pCalFileUploadStatus > ValvarioDeviceBase.BulkUploadState.Off ||
            Bootloader?.IsBusy == true)
        {
            return true;
        }

        // SubCommandA carries the host-side feature flags. For example, stream and debug enabled
        // with diagnostics off gives 0x01 | 0x04 = 0x05.
        byte subCmd = 0;

        if (pStreamEnabled)
        {
            subCmd |= 0x01;
        }

        if (pDiagnosticsEnable)
        {
            subCmd |= 0x02;
        }

        if (pDebugEnabled)
        {
            subCmd |= 0x04;
        }
        
        var header = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtDetect,
            Command    = CommsCommand.ccDetect,
            SubCommandA = subCmd
        };
        
        // The "Ping" deadline uses the scaled DiscoveryTimeout and calls OnDetectionTimeout if no
        // reply clears it. The timestamp below is recorded only when SendRequest queued the
        // message.
        SetDeadline(ConfigPort, "Ping", DiscoveryTimeout, OnDetectionTimeout);
        var result = SendRequest("Ping", ConfigPort, ref header, true);
        if (result) _lastPingTimeStamp = Factory.AppController.ElapsedMilliseconds;

        return result;
    }

    /// <summary>
    /// A reply counts as good only if the header is valid, the type and command are both detect,
    /// and SubCommandA equals this DeviceType. SubCommandB then carries the serial number and
    /// SubCommandC the device's update counter. Any other reply clears Discovered; Discovered
    /// itself becomes true only through a config reply.
    /// </summary>
    protected virtual void OnPingResponse(ICommsData message)
    {
        bool goodReply = false;
        // Cleared before validation, so even a rejected reply stops the "Ping" deadline from
        // firing.
        ClearDeadline(ConfigPort, "Ping");
        if (message is SerialCommsData { HeaderIsValid: true } msg)
        {
            var header = msg.HeaderInfo;
            if (header.MessageType == CommsMessageType.cmtDetect  && header.Command == CommsCommand.ccDetect && 
                msg.HeaderInfo.SubCommandA == (int)DeviceType)
            {
                _lastRxTimeStamp = Factory.AppController.ElapsedMilliseconds;
                var newSerialNumber = msg.HeaderInfo.SubCommandB.u32;
                var updateCounter = msg.HeaderInfo.SubCommandC.u32;
                goodReply = true;
                // Once the device is discovered with a valid firmware version, a ping only checks
                // the serial number. Otherwise it asks for the device config, whose reply sets
                // Discovered and the detected firmware.
                if (Discovered && FirmwareVersionIsValid(_detectedFirmware))
                {
                    if (SerialNumber != newSerialNumber)
                    {
                        Factory.Logger.Log("Detected device serial number has changed!");
                    }
                }
                else
                {
                    ReadDeviceConfig();
                }

                // The reported serial number is taken even when it differs; the change is only
                // logged.
                SerialNumber = newSerialNumber;
                
                // A host counter of 0 adopts the device's value silently. A later mismatch, for
                // example host 5 against device 7, is logged and then replaced with 7.
                if (_updateCounter != updateCounter)
                {
                    if (_updateCounter > 0)
                    {
                        Factory.Logger.Log($"Device update counter mismatch: PC = {_updateCounter}, Device = {updateCounter}");
                    }

                    _updateCounter = updateCounter;
                }

                // With the default 2000 ms recovery time, a stream whose last frame arrived 2500
                // ms ago is restarted. Upload-only sessions never restart the stream here.
                if (IsConnected && !_openingToUploadOnly)
                {
                    if (pStreamEnabled && Factory.AppController.ElapsedMilliseconds - _lastStreamRxTime > StreamRecoveryTimeout)
                    {
                        StartStream();
                    }
                }
            }
        }

        if (!goodReply)
        {
            Discovered = false;
        }

        // Runs for good and bad replies alike, ending any 4x widening set by a baud change or
        // script download.
        CommsTimeoutScalar = 1;
    }

    /// <summary>
    /// Called through the "Ping" deadline when no reply clears it in time. It marks the device lost
    /// and flushes the Comms queues, dropping any pending traffic.
    /// </summary>
    protected virtual void OnDetectionTimeout(SerialDeadlineInfo deadline)
    {
        Factory.Logger.Log("Device ping response timed out.", LogLevel.Error);
        Discovered = false;
        Comms.FlushMessageQueues();
    }

    /// <summary>
    /// Rents a pooled message, serialises the header-only request and adds a checksum. The message
    /// is handed back to the pool only when queuing fails. A false result means either the pool had
    /// nothing to rent or Comms refused the message.
    /// </summary>
    public virtual bool SendRequest(string label, int port, 
                                    ref CommsHeaderInfo headerInfo, bool replyExpected = true)
    {
        if (!SerialCommsData.Pool.Rent(out var newMsg))
        {
            return false;
        }

        newMsg.Port = port;
        newMsg.Direction = MessageDirections.Transmit;
        newMsg.Serialise(ref headerInfo);
        newMsg.GenerateCheckSum();

        if (Comms.EnqueueMessage(label, newMsg.Port, newMsg, replyExpected))
        {
            return true;
        }

        SerialCommsData.Pool.Return(newMsg);
        return false;
    }
    
    /// <summary>
    /// For messages the caller built itself. A null message returns false. On failure the caller
    /// must return its pooled message, as SendVariableUpdates does.
    /// </summary>
    public virtual bool SendMessage(string label, int port, ICommsData message, bool replyExpected)
    {
        if ( message == null)
        {
            return false;
        }
        
        return Comms.EnqueueMessage(label, port, message, replyExpected);
    }

    #endregion
    
    #region Device Configuration

    /// <summary>
    /// Skipped while variables are queued for download. The "Read Device Config" deadline allows
    /// twice ReadTimeout and falls back to OnConfigReadTimeout.
    /// </summary>
    protected virtual void ReadDeviceConfig()
    {
        if (!_downloadQueue.IsEmpty)
        {
            return;
        }
        
        CommsHeaderInfo header = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtConfigRead,
            Command = CommsCommand.ccReadDeviceConfig
        };
            
        SetDeadline(ConfigPort, "Read Device Config", ReadTimeout * 2, OnConfigReadTimeout);
        SendRequest("Read Device Config", ConfigPort, ref header, true);
    }

    /// <summary>
    /// A reply with an invalid header clears Discovered. A valid header that fails to deserialise
    /// changes nothing and leaves the deadline armed. A successful parse clears the deadline,
    /// publishes the firmware version string, handles any version change, sets Discovered and may
    /// restart a stale stream.
    /// </summary>
    protected virtual void OnDeviceConfigReceived(ICommsData msg)
    {
        if (msg is SerialCommsData {HeaderIsValid: true} data)
        {
            if (pDeviceConfig.Deserialise(data.MessageData))
            {
                ClearDeadline(ConfigPort, "Read Device Config");
                MetaData.FirmwareVersionString = pDeviceConfig.Config.FirmwareVersion.VersionString;
                // Equals compares full versions, and IsSameVersion decides whether the extra
                // change notification with the new version is raised before _detectedFirmware is
                // replaced. The loaded Firmware's Version is overwritten only while not connected.
                if (!_detectedFirmware.Equals(pDeviceConfig.Config.FirmwareVersion))
                {
                    if (!pDeviceConfig.Config.FirmwareVersion.IsSameVersion(_detectedFirmware))
                    {
                        OnFirmwareVersionChanged(pDeviceConfig.Config.FirmwareVersion);
                    }

                    _detectedFirmware = pDeviceConfig.Config.FirmwareVersion;
                    if (Firmware != null && !IsConnected)
                    {
                        Firmware.Version = pDeviceConfig.Config.FirmwareVersion;
                    }

                    OnFirmwareVersionChanged(_detectedFirmware);
                    RaisePropertyChanged(nameof(FirmwareString));
                }

                // Discovered becomes true here, after a config reply that parsed.
                Discovered = true;
                if (IsConnected && Factory.AppController.ElapsedMilliseconds - _lastStreamRxTime > StreamRecoveryTimeout)
                {
                    StartStream();
                }
            }
        }
        else
        {
            Discovered = false;
        }
    }

    #endregion Device Configuration
    
    #region Commands
    
    /// <summary>
    /// Generic device command: the command byte goes in SubCommandA and the data in SubCommandB.
    /// The label also names the deadline, so command 3 with data 10 uses "Command 3: 10", and
    /// identical commands share one deadline. A timeout is only logged.
    /// </summary>
    protected virtual void SendCommand(byte command, int data = 0, string label = null)
    {
        CommsHeaderInfo header = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtConfigCmd,
            Command     = CommsCommand.ccCommand,
            SubCommandA  = command,
            SubCommandB  = new MixedVar32(data)
        };

        label ??= $"Command {command}: {data}"; 
            
        _lastCommand = command;
        SetDeadline(ConfigPort, label, WriteTimeout, OnCommandTimeout);
        SendRequest(label, ConfigPort, ref header, true);
    }
    
    protected virtual void OnCommandTimeout(SerialDeadlineInfo deadline)
    {
        Factory.Logger.Log("Command timeout: " + deadline.Name, LogLevel.Error);
    }

    #endregion

    #region Baud Rate

    /// <summary>
    /// Does nothing when the port already runs at the requested rate. Otherwise it blocks pings
    /// through pBaudChangePending and quadruples DiscoveryTimeout. The local port rate changes only
    /// when the reply arrives, to the rate the device echoes.
    /// </summary>
    protected virtual void RequestBaudRateChange(int baudRate)
    {
        if (Comms.BaudRate == baudRate)
        {
            return;
        }

        CommsHeaderInfo header = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtConfigCmd,
            Command     = CommsCommand.ccCommand,
            SubCommandA  = (byte)DeviceSubCommandsA.dscaSetBaudRate,
            SubCommandB  = new MixedVar32((uint)baudRate),
        };
        
        pBaudChangePending = true;
        CommsTimeoutScalar = 4;
        SetDeadline(ConfigPort, "Set Baud Rate", WriteTimeout, OnBaudChangeTimeout);
        SendRequest("Set Baud Rate", ConfigPort, ref header, true);
    }

    /// <summary>
    /// Any serial message is accepted. The port switches to the rate in the reply's SubCommandB,
    /// not necessarily the one requested, and pings resume once the pending flag clears. The scalar
    /// stays at 4 until the next good ping resets it.
    /// </summary>
    protected virtual void OnBaudRateChangeResponse(ICommsData message)
    {
        if (message is not SerialCommsData msg)
        {
            return;
        }

        ClearDeadline(ConfigPort, "Set Baud Rate");
        var newBaudRate = msg.HeaderInfo.SubCommandB.u32;
        SetBaudRate((int)newBaudRate);
        Factory.Logger.Log($"Baud rate changed to {newBaudRate}", LogLevel.Informative);
        pBaudChangePending = false;
    }
    
    /// <summary>
    /// Online editing treats the timeout as a lost device. Any other mode goes through the
    /// cal-download failure path.
    /// </summary>
    protected virtual void OnBaudChangeTimeout(SerialDeadlineInfo deadline)
    {
        pBaudChangePending = false;
        Factory.Logger.Log("Baud rate change timeout: " + deadline.Name, LogLevel.Error);
        if (EditingMode == DeviceEditModes.EditingOnline)
        {
            Discovered = false;
        }
        else
        {
            OnCalDataDownloadFailed(null);
        }
    }
    
    #endregion Baud Rate
    
    /// <summary>
    /// Success requires the echoed sub-command and SubCommandB equal to 1. Only then is the "Clear
    /// Error Codes" deadline cleared and the user notified. Any other reply is logged as a failure
    /// and leaves the deadline armed.
    /// </summary>
    protected virtual void OnClearErrorCodesResponse(ICommsData message)
    {
        if (message is not SerialCommsData msg)
        {
            return;
        }

        if (msg.HeaderInfo.SubCommandA == (byte) DeviceSubCommandsA.dscaClearErrorCodes && 
            msg.HeaderInfo.SubCommandB.s32 == 1)
        {
            ClearDeadline(ConfigPort, "Clear Error Codes");
            Factory.Logger.Log("Error codes cleared", LogLevel.Success);
            Factory.Dialogs.Notify("Error Codes Cleared", "Error Codes Cleared", "\uF00C",
                                           "#FF000000", "", 1500);
        }
        else
        {
            Factory.Logger.Log("Failed to clear error codes", LogLevel.Error);
        }
    }

    /// <summary>
    /// The deadline name is rebuilt from SubCommandB, so the request must have used a matching
    /// label. For example, a reply with 2 clears "Clear Long Term Data: 2".
    /// </summary>
    protected virtual void OnClearLongTermDataResponse(ICommsData message)
    {
        if (message is not SerialCommsData msg)
        {
            return;
        }

        var subCmdB = msg.HeaderInfo.SubCommandB.s32;
        ClearDeadline(ConfigPort, $"Clear Long Term Data: {subCmdB}");
    }

    /// <summary>
    /// Shared handler for the bootloader enable, disable and status replies routed from
    /// OnConfigMessageReceived; the base does nothing with them.
    /// </summary>
    protected virtual void OnBootloaderEnableResponse(ICommsData message)
    {
    }

    /// <summary>
    /// Routes config-port replies by Command and then SubCommandA. Combinations without a case are
    /// dropped without a log. Stream data arrives through OnStreamMessageReceived instead, so only
    /// the normal runtime list is handled here.
    /// </summary>
    protected virtual void OnConfigMessageReceived(ICommsData message)
    {
        if (message is not SerialCommsData msg)
        {
            return;
        }

        _lastRxTimeStamp = Factory.AppController.ElapsedMilliseconds;
        
        switch (msg.HeaderInfo.Command)
        {
            case CommsCommand.ccReadDeviceConfig:
                OnDeviceConfigReceived(message);
                break;
            
            case CommsCommand.ccRuntimes:
                switch (msg.HeaderInfo.SubCommandA)
                {
                    case (byte)RuntimeSubCommandsA.rscaNormalList:
                        OnRuntimeListReceived(message);
                        break;
                    
                    default:
                        break;
                }
                break;
            
            case CommsCommand.ccVariables:
                switch (msg.HeaderInfo.SubCommandA)
                {
                    case (byte)VariableSubCommandsA.vscaReadList:
                        OnVariableListReceived(message);
                        break;

                    case (byte)VariableSubCommandsA.vscaReadBulk:
                        OnBulkVariablesReceived(message);
                        break;

                    case (byte)VariableSubCommandsA.vscaReadSingle:
                        OnVariableDataReceived(message);
                        break;

                    case (byte)VariableSubCommandsA.vscaWriteBulk:
                        OnBulkVariableWriteResponse(message);
                        break;

                    case (byte)VariableSubCommandsA.vscaWriteSingle:
                        OnVariableUpdated(message);
                        break;
                    
                    case (byte)VariableSubCommandsA.vscaBulkWriteBegin:
                        OnBulkWriteBeginResponse(message);
                        break;
                    
                    case (byte)VariableSubCommandsA.vscaBulkWriteEnd:
                        OnBulkWriteEndResponse(message);
                        break;
                    
                    case (byte)VariableSubCommandsA.vscaStore:
                        OnStoreResponse(message);
                        break;
                    
                    default:
                        break;
                }
                break;
            
            case CommsCommand.ccCommand:
                switch (msg.HeaderInfo.SubCommandA)
                {
                    case (byte)DeviceSubCommandsA.dscaClearErrorCodes:
                        OnClearErrorCodesResponse(message);
                        break;
                    
                    case (byte)DeviceSubCommandsA.dscaClearLongTermData:
                        OnClearLongTermDataResponse(message);
                        break;
                    
                    case (byte)DeviceSubCommandsA.dscaSetBaudRate:
                        OnBaudRateChangeResponse(message);
                        break;
                    
                    default:
                        break;
                }
                break;
            
            case CommsCommand.ccBootloader:
                switch (msg.HeaderInfo.SubCommandA)
                {
                    // The three bootloader sub-commands fall through to one handler.
                    case (byte)BootloaderSubCommandsA.bscaBootloaderEnable:
                    case (byte)BootloaderSubCommandsA.bscaBootlodaerDisable:
                    case (byte)BootloaderSubCommandsA.bscaBootloaderStatus:
                        OnBootloaderEnableResponse(message);
                        break;
                    default:
                        break;
                }
                break;
            
            case CommsCommand.ccScripts:
                switch (msg.HeaderInfo.SubCommandA)
                {
                    case (byte)ScriptScubCommandsA.sscaWriteBlock:
                        OnScriptWriteResponse(message);
                        break;
                    
                    case (byte)ScriptScubCommandsA.sscaReadBlock:
                        OnScriptReadResponse(message);
                        break;

                    case (byte)ScriptScubCommandsA.sscaHalt:
                        OnScriptStopResponse(message);
                        break;

                    case (byte)ScriptScubCommandsA.sscaStart:
                        OnScriptStartResponse(message);
                        break;
                    
                    case (byte)ScriptScubCommandsA.sscaReadInfo:
                        OnScriptInfoResponse(message);
                        break;
                    
                    default:
                        break;
                }
                break;
            
            case CommsCommand.ccTest:
                switch (msg.HeaderInfo.SubCommandA)
                {
                    case (byte)TestSubCommandsA.tscaError:
                        OnTestErrorResponse(message);
                        break;
                    
                    case (byte)TestSubCommandsA.tscaRunTest:
                        OnTestRunResponse(message);
                        break;
                    
                    default:
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// Shared by the device-config, variable-list, bulk-read and single-variable read deadlines.
    /// Online editing marks the device lost; any other mode fails the cal download.
    /// </summary>
    protected virtual void OnConfigReadTimeout(SerialDeadlineInfo deadline)
    {
        Factory.Logger.Log("Config read timeout: " + deadline.Name, LogLevel.Error);
        if (EditingMode == DeviceEditModes.EditingOnline)
        {
            Discovered = false;
        }
        else
        {
            OnCalDataDownloadFailed(null);
        }
    }

    /// <summary>
    /// Same split as the read timeout, but it first closes the cal-file upload waiting dialog.
    /// Single-variable writes and bulk write blocks both use this callback.
    /// </summary>
    protected virtual void OnConfigWriteTimeout(SerialDeadlineInfo deadline)
    {
        Factory.Logger.Log("Config write timeout.", LogLevel.Error);
        Factory.WaitingDialogs.CloseWaitingDialog(WaitingDialogTypes.UploadCalFile.ToString());
        if (EditingMode == DeviceEditModes.EditingOnline)
        {
            Discovered = false;
        }
        else
        {
            OnCalDataDownloadFailed(null);
        }
    }

    #endregion

    #region Cal File Handling

    /// <summary>
    /// Emptied before a fresh variable ID list is requested, so the paged replies build the list
    /// from scratch.
    /// </summary>
    protected virtual void ClearVariableIdList()
    {
        ValvarioFirmware?.VariableIds?.Clear();
    }

    /// <summary>
    /// Requests one page of variable IDs starting at nextId. The reply carries the IDs and, in
    /// SubCommandC, the ID of the next page; 0 there ends the paging.
    /// </summary>
    protected virtual void RequestVariableIdsList(int nextId)
    {
        var header = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtConfigRead,
            Command     = CommsCommand.ccVariables,
            SubCommandA = (byte)VariableSubCommandsA.vscaReadList,
            SubCommandB = new MixedVar32(){s32 = nextId},
            SubCommandC = new MixedVar32(){s32 = 0},
        };
            
        SetDeadline(ConfigPort, "Read Variables List", ReadTimeout, OnConfigReadTimeout);
        SendRequest($"Read Variables List from ID {nextId}", ConfigPort, ref header, true);
    }

    /// <summary>
    /// Each 4-byte group of payload is one ID appended to VariableIds, so a 12-byte payload adds
    /// three IDs. A next ID of 0 starts DownloadCalData; any other value requests the next page. A
    /// reply of the wrong kind returns early and leaves the list deadline armed.
    /// </summary>
    protected virtual void OnVariableListReceived(ICommsData message)
    {
        if (message is SerialCommsData msg)
        {
            if (msg.HeaderInfo.MessageType != CommsMessageType.cmtConfigRead ||
                msg.HeaderInfo.Command     != CommsCommand.ccVariables || 
                msg.HeaderInfo.SubCommandA  != (byte)VariableSubCommandsA.vscaReadList)
            {
                return;
            }

            ClearDeadline(ConfigPort, "Read Variables List");
            
            var listSize = msg.HeaderInfo.SubCommandB.s32;
            var nextId = msg.HeaderInfo.SubCommandC.s32;
            if (Firmware is IValvarioFirmware mf)
            {
                for (var i = 0; i < msg.DataLength; i += 4)
                {
                    mf.VariableIds.Add(ByteConverter.ToInt32(msg.MessageData, i));
                }

                if (nextId == 0)
                {
                    DownloadCalData();
                }
                else
                {
                    RequestVariableIdsList(nextId);
                }
            }
        }
        else
        {
            Factory.Logger.Log("Variable list not received", LogLevel.Error);
        }
    }
    
    /// <summary>
    /// A negative start ID is only logged, so no request goes out. _downloadCount is set to 1
    /// before the request, and the deadline allows twice ReadTimeout.
    /// </summary>
    protected void RequestReadBulkVariables(int fromId)
    {
        if (fromId < 0)
        {
            Factory.Logger.Log("Invalid Variable ID for start of download request.", LogLevel.Error);
            return;
        }

        _downloadCount = 1;
        var header = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtConfigRead,
            Command     = CommsCommand.ccVariables,
            SubCommandA = (byte)VariableSubCommandsA.vscaReadBulk,
            SubCommandB = new MixedVar32(){s32 = fromId},
            SubCommandC = new MixedVar32(){s32 = 0},
        };
            
        SetDeadline(ConfigPort, "Read Bulk Variables", ReadTimeout * 2, OnConfigReadTimeout);
        SendRequest($"Read Bulk Variables from ID {fromId}", ConfigPort, ref header, true);
    }

    /// <summary>
    /// SubCommandB is the ID where the payload starts, possibly part way into a variable.
    /// SubCommandC is the next ID to ask for, or 0 when the read is done. The payload is split
    /// across variables in VariableIds order until it runs out or the next ID falls outside the
    /// listed range.
    /// </summary>
    protected void OnBulkVariablesReceived(ICommsData message)
    {
        if (message is not SerialCommsData msg || 
            msg.HeaderInfo.Command != CommsCommand.ccVariables ||
            msg.HeaderInfo.SubCommandA != (byte)VariableSubCommandsA.vscaReadBulk)
        {
            return;
        }

        if (msg.HeaderInfo.DataLength < 1)
        {
            Factory.Logger.Log("Received bulk variable data length 0!");
            return;
        }
        
        // Restarting the download timer after each non-empty reply keeps its interval measured
        // from the latest data.
        _downloadTimer?.Stop();
        _downloadTimer?.Start();
        ClearDeadline(ConfigPort, "Read Bulk Variables");
        
        var subCmdB = msg.HeaderInfo.SubCommandB.s32;
        var subCmdC = msg.HeaderInfo.SubCommandC.s32;
        var bytesCount = ValvarioFirmware?.VariableIds?.Count ?? 0;
        var lastId = ValvarioFirmware?.VariableIds?.Last() ?? 0;
        // maxId is an exclusive upper bound. For example, if the last listed ID is 500 and that
        // variable is 4 bytes, IDs from 504 upward end the walk.
        var maxId = lastId + (ValvarioFirmware?.FindVariableByID(lastId)?.DataSize ?? 0);
        Factory.Logger.Log($"Received bulk variable data from: {subCmdB}. Next: {subCmdC}");
        var varId = subCmdB;
        var prevId = 0;
        var variable = ValvarioFirmware?.FindVariableByID(varId);
        // An unknown start ID skips this payload and asks for the page the device named next.
        if (variable == null)
        {
            Factory.Logger.Log($"Variable not found: {varId}", LogLevel.Error);
            RequestReadBulkVariables(subCmdC);
            return;
        }
     
        var idCounter = ValvarioFirmware?.VariableIds?.IndexOf(variable.ID) ?? -1;
        if (idCounter < 0)
        {
            Factory.Logger.Log($"Variable ID:{variable.ID} not found in list", LogLevel.Error);
            RequestReadBulkVariables(subCmdC);
            return;
        }

        var remaining = msg.DataLength;
        var dataIndex = 0;
        while (variable != null && dataIndex < msg.DataLength)
        {
            remaining = msg.DataLength - dataIndex;
            // inVar is the byte offset into the current variable. For example, payload starting at
            // ID 104 inside variable 100 of size 8 gives inVar = 4, so size = min(remaining, 4).
            var inVar = varId - variable.ID;
            var size = Math.Min(remaining, variable.DataSize - inVar);
            var result = variable.ReadFromBuffer(msg.MessageData.Slice(dataIndex, size), varId);
            dataIndex += size;
            prevId = varId;
            // Ok moves to the next ID in VariableIds, or to 0 past the end. Any other result moves
            // varId forward by the bytes just consumed, staying inside the same variable when more
            // of it is still expected.
            if (result == DataTransferResult.Ok)
            {
                variable.DownloadRequired = false;
                varId = idCounter < ValvarioFirmware.VariableIds.Count - 1 ? ValvarioFirmware.VariableIds[++idCounter] : 0;
            }
            else
            {
                varId += size;
            }
            
            // Both a zero ID and one at or beyond maxId stop the walk, even if payload bytes
            // remain.
            if (varId > 0 && varId < maxId)
            {
                variable = ValvarioFirmware.FindVariableByID(varId);
            }
            else
            {
                variable = null;
            }
        }
        
        if (_progressDialog != null)
        {
            // Progress is the list index reached over the list size. For example, index 50 of 200
            // IDs shows 25%.
            var progress = idCounter / (double)bytesCount * 100;
            _progressDialog.UpdateProgress(progress);
        }

        // A next ID of 0 means the device has sent everything, so the download completes instead
        // of requesting another page.
        if (subCmdC == 0)
        {
            OnCalDataDownloaded();
            return;
        }
        
        RequestReadBulkVariables(subCmdC);
    }
    
    /// <summary>
    /// Sends at most one single-variable write at a time. It does nothing when the queue is empty,
    /// the link is not Connected, or a write is already in flight. OnVariableUpdated calls it again
    /// after each confirmed write, so the queue drains one variable per round trip.
    /// </summary>
    protected override void SendVariableUpdates()
    {
        if (_updateQueue.IsEmpty)
        {
            Factory.Logger.Log("Send Variable Updates: Queue empty.");
            return;
        }

        if (Comms.ConnectionStatus != ConnectionStatuses.Connected)
        {
            Factory.Logger.Log("Send Variable Updates: Not Connected.");
            return;
        }

        if (_variableBeingUpdated != null)
        {
            Factory.Logger.Log($"Send Variable Updates: Busy sending {(_variableBeingUpdated?.ID ?? -1)}");
            return;
        }

        // The in-flight slot is claimed before renting a message. Every failure path below resets
        // it to null so a later call can try again.
        _variableBeingUpdated = GetNextVariableForUpdate();
        var variable = _variableBeingUpdated;
        if (variable != null && SerialCommsData.Pool.Rent(out var newMsg))
        {
            var header = new CommsHeaderInfo
            {
                MessageType = CommsMessageType.cmtConfigWrite,
                Command = CommsCommand.ccVariables,
                SubCommandA = (byte)VariableSubCommandsA.vscaWriteSingle,
                SubCommandB = new MixedVar32{s32 = variable.ID},
                SubCommandC = new MixedVar32{u16_0 = (ushort)variable.DataType, u16_1 = (ushort)variable.Data.Length},
                DataLength = (ushort)variable.Data.Length
            };
            
            newMsg.Serialise(ref header);
            newMsg.DataLength = header.DataLength;
            for (int i = 0; i < variable.Data.Length; i++)
            {
                newMsg.MessageData[i] = variable.Data[i];
            }
            
            newMsg.GenerateCheckSum();
            Factory.Logger.Log($"Sending Variable to device: {variable.ID} ({variable.Data.Length})");
            SetDeadline(ConfigPort, "Update Variable", WriteTimeout, OnConfigWriteTimeout);
            // If queuing fails, the deadline is cleared and the message returned to the pool here,
            // because SendMessage does neither.
            if (!SendMessage($"Write Variable ID: {variable.ID}", ConfigPort, newMsg, true))
            {
                Factory.Logger.Log($"Send Variable Updates: Send Failed! {variable.ID}");
                ClearDeadline(ConfigPort, "Update Variable");
                SerialCommsData.Pool.Return(newMsg);
                _variableBeingUpdated = null;
            }
        }
        else
        {
            _variableBeingUpdated = null;
        }
    }

    /// <summary>
    /// Every variable is uploaded through the bulk-write sequence rather than the single-write
    /// queue.
    /// </summary>
    public override void UploadAllVariables()
    {
        BulkUploadBegin();
    }

    /// <summary>
    /// Handles the device's echo of a single-variable write. The echo is copied into a
    /// VariableDataPacket and compared with the in-flight variable. On a match the variable's
    /// pending flag is cleared, StoreRequired is set and the next queued write is sent.
    /// </summary>
    protected virtual void OnVariableUpdated(ICommsData message)
    {
        if (message is SerialCommsData msg)
        {
            if (msg.HeaderInfo.Command != CommsCommand.ccVariables ||
                msg.HeaderInfo.SubCommandA != (byte)VariableSubCommandsA.vscaWriteSingle)
            {
                return;
            }

            if (msg.HeaderInfo.DataLength < 1)
            {
                Factory.Logger.Log("No data received by variable update.");
                return;
            }

            // A DataLength larger than the receive buffer is rejected before the copy loop, so the
            // loop never reads past MessageData.
            if (msg.HeaderInfo.DataLength > msg.MessageData.Length)
            {
                Factory.Logger.Log($"Variable update data length out of range: {msg.HeaderInfo.DataLength}.", LogLevel.Error);
                return;
            }

            ClearDeadline(ConfigPort, "Update Variable");
            var responseVariable = new VariableDataPacket(msg.HeaderInfo.SubCommandB.s32)
            {
                DataType   = msg.HeaderInfo.SubCommandC.u16_0,
                DataOffset = 0,
                Data = new byte[msg.HeaderInfo.DataLength]
            };

            for (int i = 0; i < responseVariable.Data.Length; i++)
            {
                responseVariable.Data[i] = msg.MessageData[i];
            }

            // Every well-formed echo advances the host-side counter, matched or not, keeping it in
            // step with the counter the device reports in ping replies.
            _updateCounter++;
            if (_variableBeingUpdated != null && _variableBeingUpdated.IsMatch(responseVariable))
            {
                var variable = pFirmware?.FindVariableByID(responseVariable.ID);
                if (variable != null)
                {
                    variable.UploadPending = false;
                }

                StoreRequired = true;
                _variableBeingUpdated = null;
                Factory.Logger.Log($"Variable updated: {responseVariable.ID}.");
                // The calling thread blocks for 50 ms before the next write is queued.
                Thread.Sleep(50);
                SendVariableUpdates();
            }
            else
            {
                // On a mismatch, _variableBeingUpdated stays set, and SendVariableUpdates reports
                // busy while it is set. The deadline was already cleared above.
                Factory.Logger.Log($"Variable updated data mismatch: {responseVariable.ID}.");
            }
        }
        else
        {
            Factory.Logger.Log($"Invalid variable update reply received", LogLevel.Error);
        }
    }

    /// <summary>
    /// Requests the head of the download queue without removing it; OnVariableDataReceived dequeues
    /// it once its data is complete. A cancel request fails the download, and an empty queue
    /// completes it.
    /// </summary>
    protected virtual void RequestNextVariable()
    {
        if (_progressDialog?.IsCancelRequested ?? false)
        {
            OnCalDataDownloadFailed(null);
            return;
        }
        
        if (_downloadQueue.IsEmpty)
        {
            OnCalDataDownloaded();
            return;
        }

        if (!_downloadQueue.TryPeek(out var variable))
        {
            OnCalDataDownloadFailed("Failed to read download queue.");
            return;
        }

        variable.DownloadRequired = true;
        _currentVariableDownloadID = variable.ID;
        // Variables read in parts continue from the offset in NextIDForTransfer. For example, ID
        // 300 with NextIDForTransfer 64 requests ID 364.
        if (variable.NextIDForTransfer >= 0)
        {
            _currentVariableDownloadID += variable.NextIDForTransfer;
        }

        // One request never asks for more than MaxCommsDataLength bytes; larger variables take
        // several round trips.
        var size = Math.Min(variable.DataSize, MaxCommsDataLength);
        
        if (SerialCommsData.Pool.Rent(out var newMsg))
        {
            CommsHeaderInfo header = new CommsHeaderInfo
            {
                MessageType = CommsMessageType.cmtConfigRead,
                Command     = CommsCommand.ccVariables,
                SubCommandA = (byte)VariableSubCommandsA.vscaReadSingle,
                SubCommandB = new MixedVar32(_currentVariableDownloadID),
                SubCommandC = new MixedVar32((ushort)variable.DataType, (ushort)size),
                DataLength  = 0
            };

            newMsg.Serialise(ref header);
            // The request carries no payload, so its length is just the header size.
            newMsg.Length = header.HeaderSize + header.DataLength;
            newMsg.GenerateCheckSum();

            SetDeadline(ConfigPort, "Read Single Variable", ReadTimeout, OnConfigReadTimeout);
            SendMessage($"Read Variable ID: {_currentVariableDownloadID}", ConfigPort, newMsg, true);
        }
    }

    /// <summary>
    /// Matches a single-variable read reply against the download queue. With nothing queued, the
    /// reply is treated as a device-pushed update. With a queue, it must fall within the head
    /// variable and match its type. Whatever happens, the progress dialog is updated and
    /// RequestNextVariable runs, which keeps the read loop going.
    /// </summary>
    protected virtual void OnVariableDataReceived(ICommsData message)
    {
        if (message is SerialCommsData msg)
        {
            if (msg.HeaderInfo.Command    != CommsCommand.ccVariables || 
                msg.HeaderInfo.SubCommandA != (byte)VariableSubCommandsA.vscaReadSingle)
            {
                return;
            }

            if (msg.HeaderInfo.DataLength < 1)
            {
                return;
            }

            if (pFirmware?.Variables == null)
            {
                return;
            }
            
            ClearDeadline(ConfigPort, "Read Single Variable");
            var variableId = msg.HeaderInfo.SubCommandB.s32;
            var dataType = (VariableTypes)msg.HeaderInfo.SubCommandC.u16_0;
            var dataSize = msg.HeaderInfo.SubCommandC.u16_1;
            // A size larger than the receive buffer is rejected before slicing.
            if (dataSize > msg.MessageData.Length)
            {
                Factory.Logger.Log($"Variable data size out of range: {dataSize}.", LogLevel.Error);
                return;
            }

            var data = msg.MessageData.Slice(0, dataSize);
            IVariable variable = null;
            if (_downloadQueue.IsEmpty)
            {
                Factory.Logger.Log($"Device pushed variable update: Type={dataType} ID={variableId}");
                variable = pFirmware?.FindVariableByID(variableId);
            }
            else if (_downloadQueue.TryPeek(out var queuedVariable))
            {
                if (!queuedVariable.FindID(variableId) || queuedVariable.DataType != dataType)
                {
                    Factory.Logger.Log($"Out of order data received: Expecting <{queuedVariable.DataType}>{queuedVariable.ID + queuedVariable.NextIDForTransfer}, Got <{dataType}>{variableId}");
                }
                else
                {
                    variable = queuedVariable;
                }
            }

            // A reply counts as the requested download only if it covers
            // _currentVariableDownloadID and has the expected type. A reply that matches the
            // variable but not the current request ID falls to the pushed-update branch below.
            if (variable != null && variable.FindID(_currentVariableDownloadID) && variable.DataType == dataType)
            {
                if (variable.DownloadRequired)
                {
                    var result = variable.ReadFromBuffer(data.ToArray(), variableId);
                    // Results ordered below DataTransferResult.Error restart the download timer,
                    // but only Ok dequeues the variable. A partial result keeps it at the head,
                    // and RequestNextVariable asks for its next part.
                    if (result < DataTransferResult.Error)
                    {
                        _downloadTimer?.Stop();
                        _downloadTimer?.Start();
                        if (result == DataTransferResult.Ok)
                        {
                            if (_downloadQueue.TryDequeue(out var newDownloadVar))
                            {
                                Factory.Logger.Log($"Downloaded variable <{variable.DataType}>{variable.ID}: {variable.Label}");
                            }
                        }
                    }
                    else
                    {
                        Factory.Logger.Log($"Variable download error <{variable.DataType}>{variable.ID}: {variable.Label}");
                    }
                }
            }
            else if (variable != null && variable.DataType == dataType)
            {
                var result = variable.ReadFromBuffer(data.ToArray(), variableId);
                if (result < DataTransferResult.Error)
                {
                    Factory.Logger.Log($"Device pushed updated variable <{variable.DataType}>{variable.ID}: {variable.Label}");
                }
                else
                {
                    Factory.Logger.Log($"Variable update error <{variable.DataType}>{variable.ID}: {variable.Label}");
                }
            }
            else
            {
                // When the reply's ID is 0xff, the head variable is dropped from the queue and
                // marked as holding no data, and the log reports it as not found on the device.
                if (variableId == 0xff)
                {
                    _downloadTimer?.Stop();
                    _downloadTimer?.Start();
                    if (_downloadQueue.TryDequeue(out var failedVariable))
                    {
                        failedVariable.DownloadRequired = false;
                        failedVariable.HasData = false;
                        Factory.Logger.Log($"Variable ID: {failedVariable.ID} not found on device.");
                    }
                }
                else
                {
                    Factory.Logger.Log($"Unexpected variable data received. Expecting {dataType} {_currentVariableDownloadID}. Received {variable?.DataType} {variable?.ID}.");
                }
                _downloadRetryCount++;
            }

            // Progress is completed over total. For example, a count of 10 with 4 still queued
            // shows 6 of 10.
            _progressDialog?.UpdateProgress(_downloadCount - _downloadQueue.Count, _downloadCount);

            RequestNextVariable();
        }
        else
        {
            Factory.Logger.Log("Variable data not received", LogLevel.Error);
        }
    }
    
    /// <summary>
    /// An empty path is logged and closes the device. Otherwise detection is un-paused and the
    /// upload is handed to Factory.Files. In upload-only mode, a false result from that call closes
    /// the device.
    /// </summary>
    private void UploadCalFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            Factory.Logger.Log("No file path provided for upload.", LogLevel.Error);
            Close();
            return;
        }

        pPauseDetection = false;
        var result = Factory.Files.UploadCalFile(_filePathToUpload);
        if (_openingToUploadOnly && !result)
        {
            Close();
        }
    }
    
    /// <summary>
    /// Returns silently when there are no firmware variables. Upload-only sessions that need no
    /// prior download go straight to the upload. Otherwise it stops the stream, marks the
    /// connection Downloading, shows the progress dialog, suspends undo and starts the paged bulk
    /// read from the first variable's ID.
    /// </summary>
    public override void DownloadCalData()
    {
        if (pFirmware == null)
        {
            return;
        }

        if (pFirmware.Variables == null)
        {
            return;
        }

        if (pFirmware.Variables.Count < 1)
        {
            return;
        }

        if (_openingToUploadOnly && !MustDownloadBeforeUploading)
        {
            UploadCalFile(_filePathToUpload);
            return;
        }

        Factory.Logger.Log("Downloading Cal data.", LogLevel.Warning);
        StopStream();
        _scriptsDownloaded = false;
        _downloadTimer.Interval = 3000;
        Comms.ConnectionStatus = ConnectionStatuses.Downloading;
        // The dialog is created on the dispatcher and waited for, so _progressDialog exists before
        // the bulk replies try to update it.
        Factory.RunDispatcherActionAndWait(() =>
        {
            _progressDialog = Factory.Dialogs.CreateProgressDialog(StringsGeneral.ProgDownloadingFromDevice,
                                                                      "PauseButtonEnabled=False");
            _progressDialog.CloseOnComplete = true;
            _progressDialog.Cancelled += OnCalDownloadCancelled;
            _progressDialog.Show();
            _progressDialog.UpdateProgress(0);
        });

        Factory.AppController.UndoManager?.Suspend();
        _downloadQueue.Clear();
        // Every variable starts marked as needing download. The bulk reply handler clears the flag
        // on each variable read with an Ok result.
        foreach (var variable in pFirmware.Variables)
        {
            variable.DownloadRequired = true;
        }
        
        _downloadCount = _downloadQueue.Count;
        _currentVariableDownloadID = -1;
        _downloadRetryCount = 0;
        _downloadTimer?.Start();
        _scriptReadWriteTotal = 0;
        _scriptReadWriteBytesDone = 0;
        // The first variable's ID is the start of the first bulk page; -1 would be rejected by
        // RequestReadBulkVariables.
        RequestReadBulkVariables(pFirmware.Variables?.FirstOrDefault()?.ID ?? -1);
    }

    /// <summary>
    /// The firmware version keeps the definition's Major and Minor but takes Revision and Build
    /// from the detected device version. Upload-only sessions then upload the file. Otherwise,
    /// after the follow-up requests, streaming starts at once when scripts are already downloaded
    /// or there is no script memory; otherwise the scripts are downloaded first.
    /// </summary>
    public override void OnCalDataDownloaded()
    {
        base.OnCalDataDownloaded();
        Firmware.Version = new(Firmware.Version.Major, Firmware.Version.Minor,
                               _detectedFirmware.Revision, _detectedFirmware.Build);
        if (_openingToUploadOnly)
        {
            UploadCalFile(_filePathToUpload);
            return;
        }
        
        RequestSerialNumber();
        RequestBootCodeVersion();
        RequestScriptSystemInfo();
        if (_scriptsDownloaded || ScriptMemorySize == 0)
        {
            StartStream();
        }
        else
        {
            DownloadScripts();
        }
    }
    
    /// <summary>
    /// Null is ignored. The variable is queued at the tail and RequestNextVariable issues a read
    /// for whatever is at the head.
    /// </summary>
    public virtual void ReadVariable(IVariable variable)
    {
        if (variable != null)
        {
            variable.DownloadRequired = true;
            _downloadQueue.Enqueue(variable);
            RequestNextVariable();
        }
    }
    
    /// <summary>
    /// An ID that FindVariableByID cannot resolve gives null, which ReadVariable(IVariable)
    /// ignores.
    /// </summary>
    public virtual void ReadVariable(int id)
    {
        var v = ValvarioFirmware.FindVariableByID(id);
        ReadVariable(v);
    }
    
    /// <summary>
    /// A missing firmware or unknown name gives null and nothing is queued.
    /// </summary>
    public virtual void ReadVariable(string name)
    {
        var v = ValvarioFirmware?.FindVariableByName(name);
        ReadVariable(v);
    }

    #endregion
    
    #region Store Procedure
    
    /// <summary>
    /// The deadline is armed before the request is queued, and cleared again if queuing fails. The
    /// waiting dialog appears only after the request was queued, and the reply or the StoreTimeout
    /// deadline ends the operation.
    /// </summary>
    public override void Store()
    {
        base.Store();
        CommsHeaderInfo header = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtConfigWrite,
            Command     = CommsCommand.ccVariables,
            SubCommandA = (byte)VariableSubCommandsA.vscaStore
        };

        SetDeadline(ConfigPort, "Store", StoreTimeout, OnStoreTimeout);
        if (SendRequest("Store", ConfigPort, ref header, true))
        {
            pStorePending = true;
            Factory.Dialogs.ShowWaitingDialog(StringsGeneral.StoreRequested, 
                                              WaitingDialogTypes.Store.ToString(),
                                              "", null, WaitingDialogAnimations.Default, 0);
        }
        else
        {
            var msg = "Error requesting 'Store' operation.";
            Factory.Logger.Log(msg, LogLevel.Error);
            Factory.Dialogs.Notify("Store Failed", msg, "", "#FF000000", "OK", 0);
            ClearDeadline(ConfigPort, "Store");
        }
    }
    
    /// <summary>
    /// A valid header clears the deadline. If the echoed sub-command is Store, SubCommandB is
    /// logged as the count of changed variables and completion runs. An invalid header is treated
    /// as a failed store. The pending flag clears in every case.
    /// </summary>
    protected virtual void OnStoreResponse(ICommsData msg)
    {
        if (msg is SerialCommsData {HeaderIsValid: true} data)
        {
            ClearDeadline(ConfigPort, "Store");
            var header = data.HeaderInfo;
            var response = header.SubCommandA;
            var modifiedCount = header.SubCommandB.s32;
            if (response == (byte)VariableSubCommandsA.vscaStore)
            {
                Factory.Logger.Log($"Stored Completed. {modifiedCount} Variables changed.", LogLevel.Success);
                OnStoreComplete();
            }
        }
        else
        {
            OnStoreFailed();
        }

        pStorePending = false;
    }

    /// <summary>
    /// Reads the device's "StoreCounter" variable back after a store, except in upload-only
    /// sessions.
    /// </summary>
    protected override void OnStoreComplete()
    {
        base.OnStoreComplete();
        if (!_openingToUploadOnly)
        {
            ReadVariable("StoreCounter");
        }
    }
    
    /// <summary>
    /// A store with no reply within StoreTimeout goes down the same failure path as an invalid
    /// reply.
    /// </summary>
    protected void OnStoreTimeout(SerialDeadlineInfo deadline)
    {
        OnStoreFailed();
    }

    #endregion Store Procedure
    
    #region Bulk Update

    /// <summary>
    /// The Begin state is above Off, so pings stop from this point until OnBulkWriteEndResponse
    /// sets the state back to Off. No deadline is armed for this request.
    /// </summary>
    protected void BulkUploadBegin()
    {
        Factory.Logger.Log("Initiating bulk write...", LogLevel.Warning);
        CommsHeaderInfo header = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtConfigWrite,
            Command     = CommsCommand.ccVariables,
            SubCommandA = (byte)VariableSubCommandsA.vscaBulkWriteBegin,
        };

        pCalFileUploadStatus = BulkUploadState.Begin;
        SendRequest("Bulk Write Begin", ConfigPort, ref header, true);
    }
    
    /// <summary>
    /// Any reply is accepted as acceptance. The progress dialog is created asynchronously on the
    /// dispatcher, and the first block is sent from 0, which SendBulkUpdateBlock raises to the
    /// first listed variable ID.
    /// </summary>
    protected void OnBulkWriteBeginResponse(ICommsData msg)
    {
        ClearDeadline(ConfigPort, "Bulk Write Begin");
        Factory.Logger.Log("Bulk upload accepted.", LogLevel.Informative);
        Factory.RunDispatcherAction(()=>
        {
            _progressDialog = Factory.Dialogs.CreateProgressDialog($"{StringsGeneral.UploadingData}...",
                                                                      $"PauseButtonEnabled=False");
            _progressDialog.Show();
        });
        
        pCalFileUploadStatus = BulkUploadState.InProgress;
        SendBulkUpdateBlock(0);
    }

    /// <summary>
    /// Packs as many variables as fit into one message, in VariableIds order, starting at fromId,
    /// which may point part way into a variable. SubCommandB carries fromId and SubCommandC the ID
    /// to continue from, with 0 meaning this block ends the upload. An empty pool or an empty ID
    /// list cancels the upload.
    /// </summary>
    protected void SendBulkUpdateBlock(int fromId)
    {
        if (!SerialCommsData.Pool.Rent(out var newMsg) || 
            ValvarioFirmware.VariableIds.Count < 1)
        {
            Factory.Logger.Log("Failed to rent message for bulk variable update block.");
            Factory.Logger.Log("Error writing data to device.");
            OnUploadCancelled();
            return;
        }     

        if (fromId < ValvarioFirmware.VariableIds[0])
        {
            fromId = ValvarioFirmware.VariableIds[0];
        }
        
        // The usable payload is whatever MessageData offers at this Length; packing stops once
        // fewer than 4 bytes remain.
        newMsg.Length = CommsBufferSize - 32;
        var nextId = fromId;
        int varCount = ValvarioFirmware.VariableIds.Count;
        var idIndex = ValvarioFirmware.VariableIds.IndexOf(ValvarioFirmware.FindVariableByID(fromId)?.ID ?? 0);
        var messageLength = 0;
        for (var i = idIndex; i < varCount; i++)
        {
            var bufferRemaining = newMsg.MessageData.Length - messageLength;
            if (bufferRemaining < 4)
            {
                break;
            }
            var id = ValvarioFirmware.VariableIds[i];
            var variable = ValvarioFirmware.FindVariableByID(id);
            // An ID with no matching variable ends packing and marks this block as the last.
            if (variable == null)
            {
                nextId = 0;
                break;
            }

            var variableVarId = id;
            // Only the first variable of a block can resume part way. For example, fromId 210
            // inside variable 200 writes from offset 10 of that variable.
            if (i == idIndex && variable.FindID(fromId))
            {
                variableVarId = fromId;
            }

            var bytesInBlock = variable.WriteToBuffer(newMsg.MessageData.Slice(messageLength),variableVarId); 
            messageLength += bytesInBlock;
            // nextId points just past the bytes written. For example, 10 bytes written from ID 200
            // give 210, so the next block resumes inside the same variable.
            nextId = variableVarId + bytesInBlock;
            // On the last listed variable, a nextId at or beyond its end means everything has been
            // written, so 0 is sent as the next ID.
            if (i == (varCount - 1))
            {
                if (nextId >= (id + variable.DataSize))
                {
                    nextId = 0; 
                }
            }
        }

        if (nextId > 0)
        {
            // Advances nextId to an ID FindVariableByID recognises, without going past the last
            // listed ID.
            while (ValvarioFirmware.FindVariableByID(nextId) == null && nextId < ValvarioFirmware.VariableIds.Last())
            {
                nextId++;
            }
        }

        var reqString = $"Write Bulk Variables - From: {fromId}, Next: {nextId}";
        Factory.Logger.Log(reqString);
        CommsHeaderInfo header = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtConfigWrite,
            Command     = CommsCommand.ccVariables,
            SubCommandA = (byte)VariableSubCommandsA.vscaWriteBulk,
            SubCommandB = new MixedVar32(fromId),
            SubCommandC = new MixedVar32(nextId),
            DataLength  = (ushort)messageLength
        };
        
        newMsg.Serialise(ref header);
        newMsg.DataLength = messageLength;
        newMsg.GenerateCheckSum();
        // A block waits twice WriteTimeout for its reply before OnConfigWriteTimeout runs.
        SetDeadline(ConfigPort, "Bulk Variable Update Block", WriteTimeout * 2, OnConfigWriteTimeout);
        SendMessage(reqString, ConfigPort, newMsg, true);
    }

    /// <summary>
    /// The block deadline is cleared before the reply is checked. A cancel request stops the
    /// upload. Progress is the list index of the next ID to send. A reply of 0 for both IDs is an
    /// error; a next ID of 0 ends the upload; anything else sends the next block from that ID.
    /// </summary>
    protected void OnBulkVariableWriteResponse(ICommsData msg)
    {
        ClearDeadline(ConfigPort, "Bulk Variable Update Block");
        if (msg is not SerialCommsData {HeaderIsValid: true} commsMsg)
        {
            return;
        }

        var fromId = commsMsg.HeaderInfo.SubCommandB.s32;
        var nextId = commsMsg.HeaderInfo.SubCommandC.s32;
        if (_progressDialog != null)
        {
            if (_progressDialog.IsCancelRequested)
            {
                OnUploadCancelled();
                return;
            }
            
            var varCount = ValvarioFirmware?.VariableIds?.Count ?? 0;
            var currentId = ValvarioFirmware?.FindVariableByID(nextId)?.ID ?? 0;
            var idIndex = ValvarioFirmware?.VariableIds?.IndexOf(currentId) ?? 0;
            int update = Math.Max(100, varCount/100);
            _progressDialog.UpdateProgress(idIndex, varCount);
        }

        if (fromId == 0 && nextId == 0)
        {
            Factory.Logger.Log("Error writing bulk variables!", LogLevel.Error);
            pCalFileUploadStatus = BulkUploadState.Error;
            BulkUploadEnd();
            return;
        }
        
        Factory.Logger.Log($"Bulk Variables Written - From: {fromId}, Next: {nextId}");
        // Each accepted block advances the host-side update counter once, matching what the device
        // reports in later pings.
        _updateCounter++;
        if (nextId == 0)
        {
            BulkUploadEnd();
            return;
        }

        SendBulkUpdateBlock(nextId);
    }

    /// <summary>
    /// Moves the state to End unless it is already at or above Done, so a state set just before,
    /// such as Error, is kept for the end reply to act on. No deadline is armed for this request.
    /// </summary>
    protected void BulkUploadEnd()
    {
        Factory.Logger.Log("Ending bulk write...", LogLevel.Informative);
        CommsHeaderInfo header = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtConfigWrite,
            Command     = CommsCommand.ccVariables,
            SubCommandA = (byte)VariableSubCommandsA.vscaBulkWriteEnd,
        };

        if (pCalFileUploadStatus < BulkUploadState.Done)
        {
            pCalFileUploadStatus = BulkUploadState.End;
        }
        SendRequest("Bulk Write End", ConfigPort, ref header, true);
    }

    /// <summary>
    /// Closes the upload: marks it Done unless a later state is set, drops the in-flight write and
    /// the update queue, and closes both dialogs. A successful upload then asks whether to Store.
    /// Upload-only sessions close the cal file without saving on decline or error.
    /// </summary>
    protected void OnBulkWriteEndResponse(ICommsData msg)
    {
        ClearDeadline(ConfigPort, "Bulk Write End");
        Factory.Logger.Log("Cal file upload done.", LogLevel.Success);
        if (pCalFileUploadStatus < BulkUploadState.Done)
        {
            pCalFileUploadStatus = BulkUploadState.Done;
        }
        _variableBeingUpdated = null;
        UpdateQueue.Clear();
        Factory.Dialogs.CloseWaitingDialog(WaitingDialogTypes.UploadCalFile.ToString());

        if (_progressDialog != null)
        {
            Factory.RunDispatcherAction(() =>
            {
                _progressDialog.UpdateProgress(100);
                _progressDialog.Close();
                _progressDialog = null;
            });
        }
        
        if (pCalFileUploadStatus == BulkUploadState.Done)
        {
            Factory.RunDispatcherAction(() =>
            {
                if (Factory.Dialogs.AskQuestion("Upload Complete", StringsGeneral.CalFileUploadComplete, 
                                                   StringsGeneral.Yes, StringsGeneral.No))
                {
                    Store();
                }
                else
                {
                    if (_openingToUploadOnly)
                    {
                        Factory.Files.CloseCalFile(ClosingOptions.SkipSave | ClosingOptions.CloseFile);
                    }
                }
            });
        }
        else if(pCalFileUploadStatus == BulkUploadState.Error && _openingToUploadOnly)
        {
            Factory.Files.CloseCalFile(ClosingOptions.SkipSave | ClosingOptions.CloseFile);
        }

        // Reset to Off before the dispatcher question is answered, so pings may resume while the
        // prompt is still open.
        pCalFileUploadStatus = BulkUploadState.Off;
    }
    
    #endregion Bulk Update
    
    #region Runtimes
    
    /// <summary>
    /// Emptied before paging runtime IDs so the position check in OnRuntimeListReceived starts at
    /// 0.
    /// </summary>
    protected virtual void ClearRuntimeIdLists()
    {
        ValvarioFirmware?.RuntimeIds?.Clear();
    }

    /// <summary>
    /// Sizes the runtime raw buffer from the device config, then asks for the first page from
    /// position 0, capped at the device's list size. A zero count or list size reports a download
    /// failure.
    /// </summary>
    protected virtual void RequestRuntimeIdLists()
    {
        ClearRuntimeIdLists();
        Runtime.SetRawDataSize((int)pDeviceConfig.Config.RuntimesDataBufferSize);
        var runtimesCount = (int)pDeviceConfig.Config.RuntimesCount;
        var runtimeListSize = pDeviceConfig.Config.RuntimesListSize;
        if (runtimeListSize < 1 || runtimesCount < 1)
        {
            OnCalDataDownloadFailed( "Runtime list size is zero.");
        }
        
        RequestRuntimeIdsList(0, Math.Min(runtimesCount, runtimeListSize));
    }
            
    /// <summary>
    /// Position and expected count each go in the low 16 bits of their sub-command, so both are
    /// truncated to ushort.
    /// </summary>
    protected virtual void RequestRuntimeIdsList(int fromPos, int expectedCount)
    {
        CommsHeaderInfo header = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtConfigRead,
            Command     = CommsCommand.ccRuntimes,
            SubCommandA = (byte)RuntimeSubCommandsA.rscaNormalList,
            SubCommandB = new MixedVar32((ushort)fromPos, 0),
            SubCommandC = new MixedVar32((ushort)expectedCount, 0),
        };
        
        SetDeadline(ConfigPort, "Read Runtime List", ReadTimeout, OnRuntimeListReadTimeout);
        SendRequest("Read Runtime List", ConfigPort, ref header, true);
    }

    /// <summary>
    /// SubCommandB packs the page position and the byte size of each ID (2 or 4). SubCommandC packs
    /// the ID count and the records available. Pages must arrive in order: the position must equal
    /// the number of IDs already held. When all RuntimesCount IDs are held, paging moves on to the
    /// variable ID list from 0.
    /// </summary>
    protected virtual void OnRuntimeListReceived(ICommsData message)
    {
        if (message is SerialCommsData {HeaderIsValid: true} msg)
        {
            if (msg.HeaderInfo.MessageType != CommsMessageType.cmtConfigRead ||
                msg.HeaderInfo.Command     != CommsCommand.ccRuntimes ||
                msg.HeaderInfo.SubCommandA  != (byte)RuntimeSubCommandsA.rscaNormalList)
            {
                OnCalDataDownloadFailed("Runtime ID List read failed.");
                return;
            }
            
            ClearDeadline(ConfigPort, "Read Runtime List");
            var pos = msg.HeaderInfo.SubCommandB.u16_0;
            var size = msg.HeaderInfo.SubCommandB.u16_1;
            var listCount = msg.HeaderInfo.SubCommandC.u16_0;
            var recordsAvailable = msg.HeaderInfo.SubCommandC.u16_1;
            Factory.Logger.Log($"Received runtime list from position {pos}, data size: {size}, count: {listCount}.");
            switch (size)
            {
                case 2 :
                case 4 :
                    if (pos != ValvarioFirmware?.RuntimeIds?.Count)
                    {
                        Factory.Logger.Log($"Received runtime list from invalid position. Expected: {ValvarioFirmware?.RuntimeIds?.Count}, received: {pos}");
                        OnCalDataDownloadFailed();
                        return;
                    }

                    // Bytes read are the count times the ID size, capped at the buffer length. For
                    // example, 30 two-byte IDs take 60 bytes.
                    var size2 = listCount * size;
                    var listSize = Math.Min(size2, msg.MessageData.Length);
                    var p = 0;
                    while (p < listSize)
                    {
                        int id = (size == 2) ? 
                                 ByteConverter.ToUInt16(msg.MessageData, p) : 
                                 ByteConverter.ToInt32(msg.MessageData, p); 
                        ValvarioFirmware.RuntimeIds.Add(id);
                        p += size;
                    }

                    var acquired = ValvarioFirmware.RuntimeIds.Count;
                    if (acquired == pDeviceConfig.Config.RuntimesCount)
                    {
                        ClearVariableIdList();
                        RequestVariableIdsList(0);
                    }
                    else
                    {
                        // The next page starts at the count already held and asks for the smaller
                        // of what is left and the list size. For example, 100 runtimes with 40 per
                        // page, after 80, asks for 20.
                        RequestRuntimeIdsList(ValvarioFirmware.RuntimeIds.Count, Math.Min((int)pDeviceConfig.Config.RuntimesCount - acquired, pDeviceConfig.Config.RuntimesListSize));
                    }
                    break;
                
                // Any ID size other than 2 or 4 ends the download as failed.
                default:
                    OnCalDataDownloadFailed($"Invalid Runtime ID data size: {size}.");
                    break;
            }
        }
        else
        {
            OnCalDataDownloadFailed("Runtime ID List read failed.");
        }
    }
    
    /// <summary>
    /// A runtime page with no reply in time fails the whole cal download instead of retrying.
    /// </summary>
    protected virtual void OnRuntimeListReadTimeout(SerialDeadlineInfo deadline)
    {
        OnCalDataDownloadFailed("Runtime list read timeout");
    }
    
    #endregion

    #region Streaming

    /// <summary>
    /// Logging-port traffic only refreshes the receive timestamp; its content is not used here.
    /// </summary>
    protected virtual void OnLoggingMessageReceived(ICommsData message)
    {
        if (message is not SerialCommsData msg)
        {
            return;
        }

        _lastRxTimeStamp = Factory.AppController.ElapsedMilliseconds;
    }

    /// <summary>
    /// Stream data is ignored unless editing is online. Only the stream runtime sub-command is
    /// passed on; everything else on this path is dropped.
    /// </summary>
    protected virtual void OnStreamMessageReceived(ICommsData message)
    {
        if (message is not SerialCommsData msg)
        {
            return;
        }

        if (EditingMode != DeviceEditModes.EditingOnline)
        {
            return;
        }

        _lastRxTimeStamp = Factory.AppController.ElapsedMilliseconds;
        switch (msg.HeaderInfo.Command)
        {
            case CommsCommand.ccRuntimes:
                switch (msg.HeaderInfo.SubCommandA)
                {
                    case (byte)RuntimeSubCommandsA.rscaSteam:
                        OnStreamDataReceived(message);
                        break;
                    
                    default:
                        break;
                }
                break;
            
            default:
                break;
        }
    }
    
    /// <summary>
    /// Only sets state: the next ping carries the stream bit 0x01, and detection is un-paused.
    /// </summary>
    protected virtual void StartStream()
    {
        pStreamEnabled = true;
        pStreamCounter = 0;
        pPauseDetection = false;
    }
    
    /// <summary>
    /// Queues are flushed only when a stream was active. The counter and baud rate are always
    /// reset, so stopping also returns the port to DefaultBaudRate.
    /// </summary>
    protected virtual void StopStream()
    {
        if (pStreamEnabled)
        {
            Comms.FlushMessageQueues();
        }

        pStreamEnabled = false;
        pStreamCounter = 0;
        SetBaudRate(DefaultBaudRate);
    }
    
    /// <summary>
    /// OnStreamDataReceived calls this after every complete frame and every rejected frame. Here it
    /// only checks pStreamEnabled and sends nothing.
    /// </summary>
    protected virtual void RequestStreams()
    {
        if (!pStreamEnabled)
        {
            return;
        }
    }
    
    /// <summary>
    /// Returns false here, sending nothing.
    /// </summary>
    protected virtual bool RequestStream(int listNum)
    {
        return false;
    }
    
    /// <summary>
    /// SubCommandB's low half is the offset into Runtime.RawData. SubCommandC packs the transmitted
    /// length and the decoded length. The frame is copied or decompressed into RawData at that
    /// offset. Each runtime in RuntimeIds then reads its bytes from the buffer in order, and timing
    /// figures update once a frame fills the buffer.
    /// </summary>
    protected virtual void OnStreamDataReceived(ICommsData message)
    {
        if (message is not SerialCommsData msg)
        {
            RequestStreams();
            return;
        }
        
        var firmwareActual = Firmware;
        if (firmwareActual?.Runtimes == null)
        {
            return;
        }

        var destOffset = msg.HeaderInfo.SubCommandB.u16_0;
        var origLength = msg.HeaderInfo.SubCommandC.u16_0;
        var decodedLength = msg.HeaderInfo.SubCommandC.u16_1;
        ClearDeadline(StreamPort, "Read Stream");
        // An offset beyond the raw buffer rejects the frame before any data is written.
        if (destOffset > Runtime.RawData.Length)
        {
            RequestStreams();
            return;
        }

        int decompLen;
        // A transmitted length shorter than the decoded length marks a compressed payload. It must
        // decompress with Ok and yield exactly the decoded length; otherwise the frame is dropped.
        if (origLength < decodedLength)
        {
            var result = StreamCompression.Decompress(msg.MessageData, Runtime.RawData.Slice(destOffset), out decompLen, true);
            if (result != StreamCompression.CompressionResult.Ok || decompLen != decodedLength)
            {
                RequestStreams();
                return;
            }
        }
        else
        {
            // An uncompressed payload must fit between the offset and the end of the raw buffer
            // before it is copied.
            if (msg.MessageData.Length > Runtime.RawData.Length - destOffset)
            {
                RequestStreams();
                return;
            }

            decompLen = decodedLength;
            msg.MessageData.CopyTo(Runtime.RawData.Slice(destOffset));
        }
        
        var streamVarsCount = ValvarioFirmware.RuntimeIds.Count;
        var rawDataSpan = Runtime.RawData;
        var rawLength = rawDataSpan.Length;
        var offset = 0;
        // Each runtime returns the bytes it consumed, which become the next runtime's start
        // offset. An ID with no runtime stops the walk, leaving later runtimes unchanged for this
        // frame.
        for (var i = 0; i < streamVarsCount; i++)
        {
            var id = ValvarioFirmware.RuntimeIds[i];
            var variable = firmwareActual?.Runtimes?.GetRuntime(id);
            if (variable == null)
            {
                break;
            }

            offset += variable.UpdateFromBuffer(Runtime.RawData, offset, rawLength);
        }

        var consumedLen = destOffset + decompLen;
        var rawSpan = Runtime.RawData;
        // A frame whose data reaches the end of RawData completes a full stream cycle.
        if (consumedLen >= rawSpan.Length)
        {
            pStreamCounter++;
            // Frequency is recomputed when the counter's low three bits are all set. For example,
            // 0.5 s since the last measurement gives 7 / 0.5 = 14. Gaps over 2 s update the
            // timestamp but leave the old frequency.
            if ((pStreamCounter & 0x7) == 0x7)
            {
                var now = Factory.AppController.ElapsedMilliseconds;
                var timeInStreamSeconds = (now - _lastStreamRxTime) * .001;
                _lastStreamRxTime = now;
                if (timeInStreamSeconds <= 2)
                {
                    StreamFrequency = 7/timeInStreamSeconds;
                }
            }

            // For example, 300 bytes transmitted for 600 decoded gives 50.
            StreamCompressionFactor = ((double)origLength / decompLen) * 100;
            RequestStreams();
        }

        // Stream data arriving while the device is not yet discovered makes the next two detection
        // cycles skip their ping.
        if (!Discovered)
        {
            pSkipPing = 2;
        }
        
        // Queued variable writes are sent only once the stream counter has passed 1.
        if (!_updateQueue.IsEmpty && pStreamCounter > 1)
        {
            SendVariableUpdates();
        }
    }

    /// <summary>
    /// A stream deadline that fires only triggers another stream request.
    /// </summary>
    protected virtual void OnStreamReadTimeout(SerialDeadlineInfo deadline)
    {
        Factory.Logger.Log("Stream timeout. Restarting...");
        RequestStreams();
    }
    
    /// <summary>
    /// Only debug-string commands are handled; other debug traffic just refreshes the receive
    /// timestamp.
    /// </summary>
    private void OnDebugMessageReceived(ICommsData message)
    {
        if (message is not SerialCommsData msg)
        {
            return;
        }

        _lastRxTimeStamp = Factory.AppController.ElapsedMilliseconds;
        switch (msg.HeaderInfo.Command)
        {
            case CommsCommand.ccDebugString:
                OnDebugStringReceived(msg);
                break;
        }
    }

    /// <summary>
    /// The whole MessageData buffer is converted to text and logged as a warning.
    /// </summary>
    private void OnDebugStringReceived(SerialCommsData message)
    {
        var stringDebug = StringHelper.BytesToString(message.MessageData);
        Factory.Logger.Log("Device Debug Message: " + stringDebug, LogLevel.Warning);
    }

    #endregion

    #region Scripts
    
    /// <summary>
    /// Sends at most MaxCommsDataLength bytes of the block to the given script address. SubCommandC
    /// packs the length sent and a flag set to 1 when more bytes follow. For example, with a limit
    /// of 256 and 600 bytes left, 256 go now with the flag set. A zero length or an empty pool
    /// sends nothing and arms no deadline.
    /// </summary>
    protected virtual void WriteScriptBlock(int address, Span<byte> block)
    {
        var lengthRemaining = Math.Min(MaxCommsDataLength, block.Length);
        if (lengthRemaining > 0 && 
            SerialCommsData.Pool.Rent(out var newMsg))
        {
            var moreToFollow = lengthRemaining < block.Length;
            var header = new CommsHeaderInfo
            {
                MessageType = CommsMessageType.cmtConfigWrite,
                Command = CommsCommand.ccScripts,
                SubCommandA = (byte)ScriptScubCommandsA.sscaWriteBlock,
                SubCommandB = new MixedVar32(address),
                SubCommandC = new MixedVar32((ushort)lengthRemaining, (ushort)(moreToFollow ? 1 : 0)),
                DataLength = (ushort)lengthRemaining
            };
            
            newMsg.Serialise(ref header);
            newMsg.DataLength = header.DataLength;
            for (int i = 0; i < lengthRemaining; i++)
            {
                newMsg.MessageData[i] = block[i];
            }
            
            newMsg.GenerateCheckSum();
            SetDeadline(ConfigPort, "Write Script Block", WriteTimeout, OnScriptWriteTimeout);
            SendMessage($"Write Script Block: {address}, {lengthRemaining}", ConfigPort, newMsg, true);
        }
    }
    
    /// <summary>
    /// A script block with no reply in time is only logged; the upload state and counters are left
    /// as they are.
    /// </summary>
    protected virtual void OnScriptWriteTimeout(SerialDeadlineInfo deadlineInfo)
    {
        Factory.Logger.Log("Error writing script data!", LogLevel.Error);
    }

    /// <summary>
    /// A reported length of 0 fails the upload. Otherwise the length is added to the bytes done,
    /// and the next block starts at that count, which doubles as the device address because uploads
    /// begin at 0. The calling thread sleeps 20 ms between blocks.
    /// </summary>
    protected virtual void OnScriptWriteResponse(ICommsData msg)
    {
        if (msg is SerialCommsData {HeaderIsValid: true} data)
        {
            ClearDeadline(ConfigPort, "Write Script Block");
            var address = data.HeaderInfo.SubCommandB.s32;
            var length = data.HeaderInfo.SubCommandC.u16_0;
            if (length == 0)
            {
                Factory.Logger.Log("Error writing script data!", LogLevel.Error);
                OnScriptUploadFailed();
                return;
            }

            Factory.Logger.Log($"Script Data Written - Address: {address}, Length: {length}");
            _scriptReadWriteBytesDone += length;
            var remaining = _scriptReadWriteTotal - _scriptReadWriteBytesDone;
            if (remaining <= 0)
            {
                OnScriptUploadComplete();
                return;
            }
            
            _scriptProgressDialog?.UpdateProgress(((double)_scriptReadWriteBytesDone/_scriptReadWriteTotal) * 100);
            Thread.Sleep(20);
            WriteScriptBlock(_scriptReadWriteBytesDone, _scriptStorage.Data.Slice(_scriptReadWriteBytesDone, 
                                                                                  remaining));
        }
    }
    
    /// <summary>
    /// Only the used part of script storage is sent, starting at address 0; does nothing while
    /// disconnected.
    /// </summary>
    public override void UploadScripts()
    {
        if (!IsConnected)
        {
            return;
        }
        var totalSize = ScriptStorage.BytesUsed;
        _scriptReadWriteTotal = totalSize;
        _scriptReadWriteBytesDone = 0;
        WriteScriptBlock(0, ScriptStorage.Data.Slice(0, totalSize));
    }
    
    /// <summary>
    /// Resetting the counters lets a later DownloadScripts run. Each script config slot is then
    /// synchronised: slots with a script at the same index are updated, and extra slots are
    /// cleared, so 3 scripts and 5 slots clear slots 3 and 4.
    /// </summary>
    protected override void OnScriptUploadComplete()
    {
        base.OnScriptUploadComplete();
        Factory.Logger.Log($"Script data written to device: {_scriptReadWriteBytesDone} bytes", LogLevel.Success);
        _scriptReadWriteTotal = 0;
        _scriptReadWriteBytesDone = 0;
        Factory.Dialogs.Notify("Script Manager", "Scripts successfully uploaded to device.");

        for (var i = 0; i < ValvarioFirmware.ScriptConfigs.Count; i++)
        {
            var scriptConfig = ValvarioFirmware.ScriptConfigs[i];
            if (i < ScriptStorage.Scripts.Count)
            {
                scriptConfig.UpdateFromScriptInstance(ScriptStorage.Scripts[i], true);
            }
            else
            {
                scriptConfig.Clear(true);
            }
        }
    }
    
    /// <summary>
    /// Resets the transfer counters so that DownloadScripts is no longer blocked by this upload.
    /// </summary>
    protected override void OnScriptUploadFailed()
    {
        base.OnScriptUploadFailed();
        Factory.Logger.Log("Error writing script data to device!", LogLevel.Error);
        _scriptReadWriteTotal = 0;
        _scriptReadWriteBytesDone = 0;
    }
    
    /// <summary>
    /// Asks for length bytes starting at address. If no reply comes within DownloadTimeout, the
    /// inline deadline callback un-pauses detection and fails the download.
    /// </summary>
    protected virtual void ReadScriptBlock(int address, int length)
    {
        var header = new CommsHeaderInfo
        {
            MessageType = CommsMessageType.cmtConfigRead,
            Command = CommsCommand.ccScripts,
            SubCommandA = (byte)ScriptScubCommandsA.sscaReadBlock,
            SubCommandB = new MixedVar32(address),
            SubCommandC = new MixedVar32(length),
            DataLength = 0,
        };
        
        Factory.Logger.Log($"Read Script Data from: {address}");
        SetDeadline(ConfigPort, "Read Script Block", DownloadTimeout, _ =>
        {
            pPauseDetection = false;
            OnScriptDownloadFailed();
        });
        SendRequest("Read Script Block", ConfigPort, ref header, true);
    }
    
    /// <summary>
    /// Each reply is a compressed chunk that is unpacked into DeviceData at its address and must
    /// expand to the length stated in SubCommandC. Progress advances only by whole 4-byte groups,
    /// and the next request asks for all remaining bytes from that point.
    /// </summary>
    protected virtual void OnScriptReadResponse(ICommsData msg)
    {
        if (msg is SerialCommsData {HeaderIsValid: true} data)
        {
            ClearDeadline(ConfigPort, "Read Script Block");
            var address = data.HeaderInfo.SubCommandB.s32;
            var length = data.HeaderInfo.SubCommandC.s32;
            var received = data.HeaderInfo.DataLength;
            var decompressed = 0;
            if (received == 0 || length == 0)
            {
                Factory.Logger.Log("Error reading script data!", LogLevel.Error);
                OnScriptDownloadFailed();
                return;
            }

            // An address outside DeviceData is rejected before the slice used as the decompression
            // target.
            if (address < 0 || address > ScriptStorage.DeviceData.Length)
            {
                Factory.Logger.Log($"Script data address out of range: {address}.", LogLevel.Error);
                OnScriptDownloadFailed();
                return;
            }

            var result = StreamCompression.Decompress(data.MessageData, 
                                                     ScriptStorage.DeviceData.Slice(address), out decompressed, 
                                                     true);
            if (result >= StreamCompression.CompressionResult.DataError || decompressed != length)
            {
                Factory.Logger.Log($"Stream decompression error: {result}. Expected: {length}, Unpacked: {decompressed}.", LogLevel.Warning);
                OnScriptDownloadFailed();
                return;
            }
            
            Factory.Logger.Log($"Script Data Read - Address: {address}, Length: {decompressed}");
            // Rounding down to a multiple of 4 means, for example, 1023 bytes unpacked advance
            // progress by 1020, so the next read starts at 1020 and covers the last 3 bytes again.
            _scriptReadWriteBytesDone += decompressed & ~0x3;
            var remaining = _scriptReadWriteTotal - _scriptReadWriteBytesDone;
            if (remaining <= 0)
            {
                OnScriptDownloadCompete();
                return;
            }
            
            _scriptProgressDialog?.UpdateProgress(((double)_scriptReadWriteBytesDone/_scriptReadWriteTotal) * 100);
            Thread.Sleep(20);
            ReadScriptBlock(_scriptReadWriteBytesDone, remaining);
        }
    }
    
    /// <summary>
    /// Refuses to start while a script transfer still holds a non-zero total. The read widens
    /// DiscoveryTimeout fourfold and pauses detection. Completion un-pauses it through StartStream,
    /// and the read deadline un-pauses it on failure.
    /// </summary>
    public override void DownloadScripts()
    {
        if (!IsConnected)
        {
            return;
        }
        
        // Cleared before the busy check, so a refused request still leaves scripts marked as not
        // downloaded.
        _scriptsDownloaded = false;
        if (_scriptReadWriteTotal > 0)
        {
            Factory.Logger.Log("Cannot download script storage while an upload is pending.", LogLevel.Error);
            return;
        }
        base.DownloadScripts();
        var totalSize = ScriptStorage.Size;
        _scriptReadWriteTotal = totalSize;
        _scriptReadWriteBytesDone = 0;
        CommsTimeoutScalar = 4;
        pPauseDetection = true;
        ReadScriptBlock(0, totalSize);
    }

    /// <summary>
    /// Marks scripts as downloaded so OnCalDataDownloaded skips the read next time. StartStream
    /// also clears the detection pause set by DownloadScripts.
    /// </summary>
    protected override void OnScriptDownloadCompete()
    {
        base.OnScriptDownloadCompete();
        Factory.Logger.Log($"Script data read from device: {_scriptReadWriteBytesDone} bytes", LogLevel.Success);
        _scriptReadWriteBytesDone = 0;
        _scriptReadWriteTotal = 0;
        _scriptsDownloaded = true;
        StartStream();
    }
    
    /// <summary>
    /// A failed script read marks the device lost after the base handling.
    /// </summary>
    protected override void OnScriptDownloadFailed()
    {
        base.OnScriptDownloadFailed();
        Discovered = false;
        Factory.Logger.Log("Error reading script data from device!", LogLevel.Error);
    }
    
    /// <summary>
    /// No deadline is armed; OnScriptStartResponse reports the result.
    /// </summary>
    public override void StartScripts()
    {
        var header = new CommsHeaderInfo()
        {
            MessageType = CommsMessageType.cmtConfigWrite,
            Command     = CommsCommand.ccScripts,
            SubCommandA = (byte)ScriptScubCommandsA.sscaStart
        };
        SendRequest("Start Script System", ConfigPort, ref header, true);
    }
    
    /// <summary>
    /// Started only when SubCommandB is 1; any other value reports the system as Stopped.
    /// </summary>
    protected virtual void OnScriptStartResponse(ICommsData msg)
    {
        if (msg is SerialCommsData {HeaderIsValid: true} data)
        {
            if (data.HeaderInfo.SubCommandA == (byte)ScriptScubCommandsA.sscaStart &&
                data.HeaderInfo.SubCommandB.s32 == 1)
            {
                Factory.Logger.Log("Script system started", LogLevel.Success);
                RaiseScriptSystemStatusChanged(ScriptSystemStatus.Running);
            }
            else
            {
                Factory.Logger.Log("Script system not started", LogLevel.Error);
                RaiseScriptSystemStatusChanged(ScriptSystemStatus.Stopped);
            }
        }
    }

    /// <summary>
    /// No deadline is armed; OnScriptStopResponse reports the result.
    /// </summary>
    public override void StopScripts()
    {
        var header = new CommsHeaderInfo()
        {
            MessageType = CommsMessageType.cmtConfigWrite,
            Command     = CommsCommand.ccScripts,
            SubCommandA = (byte)ScriptScubCommandsA.sscaHalt
        };
        SendRequest("Stop Script System", ConfigPort, ref header, true);
    }

    /// <summary>
    /// Stopped only when SubCommandB is 0; any other value reports the system as still Running.
    /// </summary>
    protected virtual void OnScriptStopResponse(ICommsData msg)
    {
        if (msg is SerialCommsData {HeaderIsValid: true} data)
        {
            if (data.HeaderInfo.SubCommandA == (byte)ScriptScubCommandsA.sscaHalt &&
                data.HeaderInfo.SubCommandB.s32 == 0)
            {
                Factory.Logger.Log("Script system stopped", LogLevel.Success);
                RaiseScriptSystemStatusChanged(ScriptSystemStatus.Stopped);
            }
            else
            {
                Factory.Logger.Log("Script system not stopped", LogLevel.Error);
                RaiseScriptSystemStatusChanged(ScriptSystemStatus.Running);
            }
        }
    }
    
    public override void RequestScriptSystemInfo()
    {
        var header = new CommsHeaderInfo()
        {
            MessageType = CommsMessageType.cmtConfigRead,
            Command     = CommsCommand.ccScripts,
            SubCommandA = (byte)ScriptScubCommandsA.sscaReadInfo,
        };
        SendRequest("Read Script System Info", ConfigPort, ref header, true);
    }

    /// <summary>
    /// A payload shorter than DeviceScriptSystemStats is ignored. Otherwise it is converted into
    /// the struct, passed to script storage, logged, and a storage change is raised.
    /// </summary>
    protected virtual void OnScriptInfoResponse(ICommsData msg)
    {
        if (msg is SerialCommsData {HeaderIsValid: true} data && 
            data.DataLength >= Marshal.SizeOf<DeviceScriptSystemStats>())
        {
            var stats = ByteConverter.BytesToStruct<DeviceScriptSystemStats>(data.MessageData);
            ScriptStorage.UpdateDeviceStats(ref stats);
            var message =   $"<<< Script System Stats >>>\n" +
                            $"    Storage {stats.MemoryUsed} / {stats.MemorySize} bytes\n" +
                            $"    Stack {stats.StackUsed} / {stats.StackSize} bytes\n" +
                            $"    Active Scripts: {stats.RunningScriptCount}";
            Factory.Logger.Log(message, LogLevel.Warning);
            RaiseScriptStorageChanged();
        }
    }

    #endregion Scripts

    #region Self Test

    /// <summary>
    /// The deadline is cleared before the type check. SubCommandB is the test ID, SubCommandC equal
    /// to 1 means pass, and the payload is logged as text.
    /// </summary>
    protected virtual void OnTestRunResponse(ICommsData message)
    {
        ClearDeadline(ConfigPort, "Start Self Test");
        if (message is SerialCommsData msg)
        {
            var testId = msg.HeaderInfo.SubCommandB.s32;
            var pass = msg.HeaderInfo.SubCommandC.s32 == 1;
            var results = StringHelper.BytesToString(msg.MessageData);
            Factory.Logger.Log($"Device Self Test [{testId}] {(pass ? "PASS" : "FAIL")}: {results}", LogLevel.Warning);
        }
    }
    
    /// <summary>
    /// A self test with no reply in time is only logged as an error; nothing is retried.
    /// </summary>
    protected virtual void OnTestRunTimeout(SerialDeadlineInfo deadline)
    {
        Factory.Logger.Log("Device self test timed out.", LogLevel.Error);
    }
    
    /// <summary>
    /// The base ignores test error replies.
    /// </summary>
    protected virtual void OnTestErrorResponse(ICommsData message)
    {
    }
    
    #endregion Self Test

    #region Overrides
    
    /// <summary>
    /// A definition that failed to load stops here. Otherwise detection is paused, the queue length
    /// is raised, and once comms connect the download chain starts with the runtime ID lists.
    /// </summary>
    protected override void OnFirmwareDefinitionLoaded(bool loadedOk)
    {
        base.OnFirmwareDefinitionLoaded(loadedOk);
        if (!loadedOk)
        {
            return;
        }

        pPauseDetection = true;
        Comms.SetMaxQueueLength(-1, COMMS_QUEUE_LENGTH);
        if (ConnectComms()) 
        {
            Factory.Logger.Log("Downloading Cal & Channel Information.", LogLevel.Warning);
            RequestRuntimeIdLists();
        }
    }
    
    /// <summary>
    /// Returns false for non-serial messages and unknown types. A bad checksum still returns true,
    /// so that message is consumed but dropped. Only checksum-valid messages refresh the receive
    /// timestamp. Bootloader traffic returns whatever the bootloader handler reports.
    /// </summary>
    public override bool OnNewCommsMessageReceived(ICommsData message)
    {
        if (message is not SerialCommsData data)
        {
            return false;
        }

        if (!data.ValidateChecksum())
        {
            Factory.Logger.Log("Comms data has invalid checksum!", LogLevel.Informative);
            return true;
        }
        
        _lastRxTimeStamp = Factory.AppController.ElapsedMilliseconds;
        switch (data.HeaderInfo.MessageType)
        {
            case CommsMessageType.cmtDebug :
                OnDebugMessageReceived(message);
                return true;
            
            case CommsMessageType.cmtDetect :
                if (data.HeaderInfo.Command == CommsCommand.ccDetect)
                {
                    OnPingResponse(message);
                }
                return true;
            
            // Command, read, test and write replies share one dispatcher, which routes them by
            // Command.
            case CommsMessageType.cmtConfigCmd     :
            case CommsMessageType.cmtConfigRead :
            case CommsMessageType.cmtTest:
            case CommsMessageType.cmtConfigWrite :
                OnConfigMessageReceived(message);
                return true;
            
            case CommsMessageType.cmtLogging :
                OnLoggingMessageReceived(message);
                return true;
            
            case CommsMessageType.cmtStreamRead :
                OnStreamMessageReceived(message);
                return true;

            case CommsMessageType.cmtBootloader :
                return Bootloader.OnNewCommsMessageReceived(message);
            
            default:
                return false;
        }
    }

    /// <summary>
    /// Does not wait for this ping's reply; it judges the traffic received before now. While cal
    /// data is being imported, the current state is returned unchanged.
    /// </summary>
    public override bool DetectDevice()
    {
        if (_importingCalData)
        {
            return Discovered;
        }

        var now = Factory.AppController.ElapsedMilliseconds;
        var lastPing = _lastPingTimeStamp;
        var pingSent = PingDevice();
        // Only a ping that was neither skipped nor suppressed and then failed to queue reaches
        // here; it marks the device lost at once.
        if (!pingSent)
        {
            if (Discovered)
            {
                Factory.Logger.Log("Device ping not sent!", LogLevel.Error);
            }
            Discovered = false;
            return Discovered;
        }
        var delta = now - _lastRxTimeStamp;
        // For example, with a 1000 ms window and the last message 1500 ms ago, the device is
        // marked lost even though a new ping was just sent.
        if (delta > DiscoveryTimeout)
        {
            if (Discovered)
            {
                var pingDelta = now - lastPing;
                Factory.Logger.Log($"Device detection timed out: {delta}ms. Last Ping was {pingDelta}ms ago.", LogLevel.Error);
            }
            Discovered = false;
            return Discovered;
        }

        return Discovered;
    }
    
    /// <summary>
    /// Stops any stream first. A detected firmware version that FirmwareVersionIsValid rejects
    /// raises a device message and stops; otherwise the definition for the detected Major and Minor
    /// is loaded.
    /// </summary>
    protected override void OpenDevice()
    {
        StopStream();
        if (!FirmwareVersionIsValid(_detectedFirmware))
        {
            RaiseDeviceMessageEvent(StringsGeneral.DeviceDetectedFirmwareInvalid, "White");
            Factory.Logger.Log(StringsGeneral.DeviceDetectedFirmwareInvalid, LogLevel.Error);
            return;
        }

        LoadFirmwareDefinition(_detectedFirmware.Major, _detectedFirmware.Minor);
    }

    /// <summary>
    /// Besides disconnecting, it lowers the queue length to 1, un-pauses detection, skips the next
    /// two pings and zeroes the detected firmware version.
    /// </summary>
    protected override void CloseDevice()
    {
        StopStream();
        Comms.FlushMessageQueues();
        Comms.DisconnectFromDevice();
        Comms.SetMaxQueueLength(-1, 1);
        pPauseDetection = false;
        pSkipPing = 2;
        _detectedFirmware = new(0, 0, 0, 0);
    }
    
    /// <summary>
    /// Always reports success once the connect call returns.
    /// </summary>
    protected override bool ConnectComms()
    {
        Comms.SetMaxQueueLength(-1, COMMS_QUEUE_LENGTH);
        Comms.ConnectToDevice();
        return true;
    }

    /// <summary>
    /// Queues are flushed before disconnecting.
    /// </summary>
    protected override bool DisconnectComms()
    {
        Comms.FlushMessageQueues();
        Comms.DisconnectFromDevice();
        return true;
    }
    
    /// <summary>
    /// Stops the stream and restores the queue length before the base lost-device handling.
    /// </summary>
    protected override void OnDeviceLost()
    {
        StopStream();
        Comms.SetMaxQueueLength(-1, COMMS_QUEUE_LENGTH);
        base.OnDeviceLost();
    }

    /// <summary>
    /// A reconnect flushes stale traffic and then runs a full cal download, not just a stream
    /// restart.
    /// </summary>
    protected override void OnDeviceReconnected()
    {
        Comms.FlushMessageQueues();
        Comms.SetMaxQueueLength(-1, COMMS_QUEUE_LENGTH);
        DownloadCalData();
    }
    
    public override void PauseUpdates(bool isMassUpdate = false)
    {
        base.PauseUpdates(isMassUpdate);
    }

    /// <summary>
    /// Only clears the paused flag; the base ResumeUpdates is not called.
    /// </summary>
    public override void ResumeUpdates()
    {
        pUpdatesPaused = false;
    }

    /// <summary>
    /// Left empty, so a finished update queue triggers nothing here.
    /// </summary>
    protected override void OnUpdateQueueComplete()
    {
    }

    #endregion
}
