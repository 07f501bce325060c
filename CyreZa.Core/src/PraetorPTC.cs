/*
 * Runs a device reached over Ethernet on three ports: config, stream and logging. Detection reads
 * the device configuration to learn the firmware version. Opening checks that version and loads a
 * firmware definition. The device then connects and pages through the variable ID list, and the
 * last page starts a calibration download. That download queues every firmware variable and asks
 * for the queue head one request at a time, moving on as replies dequeue it, until the queue
 * empties or the user cancels. Variable writes and the store command also use the config port,
 * whose queue length is kept at zero while connected.
 */
using Valvario.Common;
using CyreZa.Core.Languages;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Schema;

namespace CyreZa.Core
{
    public class PraetorPTC : ValvarioDeviceBase
    {
        /// <summary>
        /// Timeouts here are in milliseconds, since DownloadTimeout is assigned directly to the
        /// download timer's Interval.
        /// </summary>
        private const int DISCOVERY_TIMEOUT = 1500;

        public const string IpAddress = "192.168.1.197";

        public const int PortConfig = 2222;
        public const int PortStream = 3333;
        public const int PortLogging = 4444;

        /// <summary>
        /// MaxCommsDataLength subtracts the header and a four-byte checksum from this, so with a
        /// header of H bytes each message carries at most 1396 - H payload bytes.
        /// </summary>
        public const int CommsBufferSize = 1400;
        private const int StoreTimeout = 6000;
        private const int ReadTimeout = 1000;
        private const int DownloadTimeout = 10000;
        private const int StreamRecoveryTimeout = 100;

        private readonly ValvarioDeviceConfig _deviceConfig;
        private bool _storePending;
        private bool _streamEnabled;

        /// <summary>
        /// Checked in order: while a store is outstanding this gives 6000 + 1000 + 500 = 7500,
        /// while the download queue holds variables 10000 + 1500 = 11500, otherwise 1500. The store
        /// case wins when both apply.
        /// </summary>
        public override int DiscoveryTimeout
        {
            get
            {
                if (_storePending)
                    return StoreTimeout + ReadTimeout + 500;
                if (!_downloadQueue.IsEmpty)
                    return DownloadTimeout + DISCOVERY_TIMEOUT;
                return DISCOVERY_TIMEOUT;
            }
        }

        /// <summary>
        /// Reflects whatever the last successful config read deserialised into _deviceConfig.
        /// </summary>
        public override string FirmwareString => _deviceConfig?.Config.FirmwareVersion.VersionString;

        /// <summary>
        /// Max comms message load.
        /// </summary>
        public override int MaxCommsBufferSize => CommsBufferSize;

        /// <summary>
        /// Normal/Read CommsData header length.
        /// </summary>
        public override int CommsHeaderSize => CommsData<CommsHeaderInfo>.HeaderSize;

        /// <summary>
        /// Load in comms packets that is free from CommsHeader and CRC checksum.
        /// </summary>
        public override int MaxCommsDataLength => (MaxCommsBufferSize - CommsHeaderSize - 4);

        public override IBootloader Bootloader => null; /// no bootloader

        /// <summary>
        /// Fixed at 64 KiB (65536 bytes); the setter discards any value assigned.
        /// </summary>
        public override int ScriptMemorySize
        {
            get => 64 * 1024;
            protected set { }
        }

        /// <summary>
        /// The detection port is set to the config port, and InitComms must run after Comms is
        /// assigned because it registers ports on that object.
        /// </summary>
        public PraetorPTC(int id, string name, string abbreviation, string rootPath, string fwExtension, int revision = 1) 
            : base(id, name, abbreviation, DeviceTypes.PraetorPTC, ConnectionTypes.Ethernet, rootPath, fwExtension)
        {
            Revision    = revision;
            _detectionPortOrId = PortConfig;
            _deviceConfig = new ValvarioDeviceConfig();
            Comms = new CommsEthernet(this);
            InitComms();
        }

        /// <summary>
        /// All three ports share one address; if Comms is not a CommsEthernet no port is
        /// registered.
        /// </summary>
        protected void InitComms()
        {
            if (Comms is CommsEthernet e)
            {
                e.AddPort(IpAddress, PortConfig, Name, "Config");
                e.AddPort(IpAddress, PortStream, Name, "Stream");
                e.AddPort(IpAddress, PortLogging, Name, "Logging");
            }
        }

        /// <summary>
        /// The result is whatever Discovered holds once the config request has been queued; that
        /// flag is set by OnDeviceConfigReceived when the reply is handled.
        /// </summary>
        public override bool DetectDevice()
        {
            ReadDeviceConfig();
            return Discovered;
        }

        protected override void OpenDevice()
        {
            // Streaming is stopped first. An invalid detected firmware version raises a message
            // and returns before the definition loads, so OnFirmwareDefinitionLoaded and the ID
            // list requests are not reached from here.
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
        /// Rents a pooled message, serialises the header into it and queues it on the given port,
        /// returning true once it is queued. A message the queue refuses goes straight back to the
        /// pool, and false is also returned when the pool has nothing to rent.
        /// </summary>
        protected bool SendRequest(string label, int port, ref CommsHeaderInfo headerInfo, Action<ICommsData> callback = null, int replyLength = -1, int timeout = 100)
        {
            if (PraetorCommsData.Pool.Rent(out PraetorCommsData message))
            {
                message.Port = port;
                message.Direction = MessageDirections.Transmit;

                message.Serialise(ref headerInfo);

                if (Comms.EnqueueMessage(label, message.Port, message))
                    return true;

                //Avoid holding up any other message queues unnecessarily
                PraetorCommsData.Return(message);
            }
            return false;
        }

        /// <summary>
        /// The base store runs first, then a save command goes to the config port. Only when it was
        /// queued is _storePending raised, which stretches DiscoveryTimeout, and the waiting dialog
        /// shown.
        /// </summary>
        public override void Store()
        {
            base.Store();

            var headerInfo = new CommsHeaderInfo
            {
                MessageType = CommsMessageType.cmtConfigWrite,
                Command = (CommsCommand)PraetorCmd.DEVICE_CMD_VAR,
                SubCommandA = (byte)PraetorCmd.DEVICE_CMD_SAVE
            };
            if (SendRequest("Store", PortConfig, ref headerInfo, OnStoreResponse, timeout: StoreTimeout))
            {
                _storePending = true;
                Factory.Dialogs.ShowWaitingDialog(StringsGeneral.StoreRequested, WaitingDialogTypes.Store.ToString());
            }
        }

        /// <summary>
        /// Success needs a valid header, the save-complete status in SubCommandA and a non-negative
        /// changed-variable count in SubCommandB. A wrong status or a negative count passes the
        /// count to OnStoreFailed, and a message of another type or with an invalid header calls it
        /// with no argument. _storePending is cleared on every path, so DiscoveryTimeout drops back
        /// afterwards.
        /// </summary>
        private void OnStoreResponse(ICommsData msg)
        {
            if (msg is SerialCommsData data && data.HeaderIsValid)
            {
                var headerInfo = data.HeaderInfo;

                var Status = headerInfo.SubCommandA;
                var Count = headerInfo.SubCommandB.s32;

                if (Status == (byte)PraetorCmd.DEV_CONF_SAVE_COMPLETE
                    && Count >= 0)
                {
                    Factory.Logger.Log($"Stored Completed. {Count} Variables changed.");
                    OnStoreComplete();
                }
                else
                {
                    OnStoreFailed(Count);
                }
            }
            else
            {
                OnStoreFailed();
            }

            _storePending = false;
        }

        /// <summary>
        /// The ConnectComms override below returns true, so after any definition load the variable
        /// ID list is cleared and paging restarts from ID 0.
        /// </summary>
        protected override void OnFirmwareDefinitionLoaded(bool loadedOk)
        {
            base.OnFirmwareDefinitionLoaded(loadedOk);

            //prevent buffering of any commands as this will cause responses to get out of sync.
            Comms.SetMaxQueueLength(PortConfig, 0);

            if (ConnectComms())
            {
                //from v1.3 firmware, it we are required to request list size to get data size to parse the variable definition
                //and get the list of IDs to download
                RequestRuntimeIdLists();
                // Each page reply appends IDs, so without this clear a reload would duplicate
                // entries.
                ClearVariableIdList();
                RequestVariableIdsList(0);             
            }
        }

        /// <summary>
        /// Streaming stops and queues are emptied before disconnecting. The config queue length is
        /// then set to 1, not the 0 used while connected.
        /// </summary>
        protected override void CloseDevice()
        {
            StopStream();
            Comms.FlushMessageQueues();
            Comms.DisconnectFromDevice();

            //prevent buffering of any commands as this will cause responses to get out of sync.
            Comms.SetMaxQueueLength(PortConfig, 1);
        }

        /// <summary>
        /// Unlike CloseDevice, queues are not flushed and the connection is left as it is.
        /// </summary>
        protected override void OnDeviceLost()
        {
            StopStream();
            //prevent buffering of any commands as this will cause responses to get out of sync.
            Comms.SetMaxQueueLength(PortConfig, 1);
        }

        /// <summary>
        /// Stale messages are discarded before the config queue returns to 0, then a full
        /// calibration download restarts, which stops the stream itself.
        /// </summary>
        protected override void OnDeviceReconnected()
        {
            Comms.FlushMessageQueues();
            //prevent buffering of any commands as this will cause responses to get out of sync.
            Comms.SetMaxQueueLength(PortConfig, 0);
            DownloadCalData();  //important to re-download cal incase something in the current setup has changed
        }

        public override bool OnNewCommsMessageReceived(ICommsData message)
        {
            return false;
        }

        /// <summary>
        /// Skipped while the download queue holds variables, so config reads do not interleave with
        /// variable reads on the config port. The timeout passed is the current DiscoveryTimeout,
        /// for example 7500 while a store is pending.
        /// </summary>
        private void ReadDeviceConfig()
        {
            if (!_downloadQueue.IsEmpty) // i.e. definitely not in order here (although it shouldn't get here anyway if DownloadingCalData is true)
                return;

            var header = new CommsHeaderInfo
            {
                MessageType = CommsMessageType.cmtConfigRead,
                Command = (CommsCommand)PraetorCmd.DEVICE_CMD_READ_CONFIG
            };
            SendRequest("Read Device Config", PortConfig, ref header, OnDeviceConfigReceived, timeout: DiscoveryTimeout);
        }

        /// <summary>
        /// Only a message of another type or with an invalid header sets Discovered false. A valid
        /// reply that fails to deserialise leaves it unchanged. On success the four firmware
        /// version parts feed OpenDevice's validity check, and the stream restarts when connected
        /// and no stream data has arrived for more than 100 ms.
        /// </summary>
        private void OnDeviceConfigReceived(ICommsData msg)
        {
            if (msg is PraetorCommsData message && message.HeaderIsValid)
            {
                if (_deviceConfig.Deserialise(message.Bytes))
                {
                    MetaData.FirmwareVersionString = _deviceConfig.Config.FirmwareVersion.VersionString;
                    _detectedFirmware.Major     = _deviceConfig.Config.FirmwareVersion.Major;
                    _detectedFirmware.Minor     = _deviceConfig.Config.FirmwareVersion.Minor;
                    _detectedFirmware.Revision  = _deviceConfig.Config.FirmwareVersion.Revision;
                    _detectedFirmware.Build     = _deviceConfig.Config.FirmwareVersion.Build;
                    Discovered = true;

                    if (IsConnected && Factory.AppController.ElapsedMilliseconds - _lastStreamRxTime > StreamRecoveryTimeout)
                        StartStream();
                }
            }
            else
            {
                Discovered = false;
            }
        }

        void ClearRuntimeIdLists()
        {
            ValvarioFirmware?.RuntimeIds?.Clear();
        }

        void RequestRuntimeIdLists()
        { 
        }

        /// <summary>
        /// List number and size are cast to ushort, so values above 65535 wrap.
        /// </summary>
        void RequestRuntimeIdsList(int listNum, int listSize)
        {
            var header = new CommsHeaderInfo
            {
                MessageType = CommsMessageType.cmtConfigRead,
                Command = (CommsCommand)PraetorCmd.DEVICE_CMD_RUNTIME,
                SubCommandA = (int)PraetorCmd.DEVICE_CMD_VAR_RUNTIME_LIST,
                SubCommandB = new MixedVar32((ushort)listNum),
                SubCommandC = new MixedVar32((ushort)listSize)
            };
            SendRequest("Read Runtime List", PortConfig, ref header, OnRuntimeListReceived, timeout: 2000);
        }

        void ClearVariableIdList()
        {
            ValvarioFirmware?.VariableIds?.Clear();
        }

        /// <summary>
        /// Requests the page of variable IDs starting at nextId. The start is cast to ushort, so an
        /// ID above 65535 wraps.
        /// </summary>
        void RequestVariableIdsList(int nextId)
        {
            var header = new CommsHeaderInfo
            {
                MessageType = CommsMessageType.cmtConfigRead,
                Command = (CommsCommand)PraetorCmd.DEVICE_CMD_VAR,
                SubCommandA = (int)PraetorCmd.DEVICE_CMD_VAR_LIST,
                SubCommandB = new MixedVar32((ushort)nextId),
                SubCommandC = new MixedVar32()
            };
            SendRequest($"Read Variables List from ID {nextId}", PortConfig, ref header, OnVariableListReceived, timeout: 2000);
        }

        /// <summary>
        /// Replies that are not a config-read variable list are dropped without logging. Every four
        /// payload bytes become one Int32 ID, so a 12-byte payload adds three IDs. A nextID of 0
        /// ends paging and starts the calibration download, and any other value requests the page
        /// from that ID. When the firmware cast yields null, the IDs are dropped and paging stops.
        /// </summary>
        private void OnVariableListReceived(ICommsData message)
        {
            if (message is PraetorCommsData data)
            {
                if (data.HeaderInfo.MessageType != CommsMessageType.cmtConfigRead
                    || data.HeaderInfo.Command != (CommsCommand)PraetorCmd.DEVICE_CMD_VAR
                    || data.HeaderInfo.SubCommandA != (int)PraetorCmd.DEVICE_CMD_VAR_LIST)
                {
                    return;
                }

                var startID     = data.HeaderInfo.SubCommandB.s32;
                var nextID      = data.HeaderInfo.SubCommandC.s32;
                var firmware    = Firmware as IValvarioFirmware;

                if (firmware != null)
                {
                    for (int i = 0; i < data.Length; i += 4)
                    {
                        var id = BitConverter.ToInt32(data.Bytes, i);
                        firmware.VariableIds.Add(id);
                    }

                    if (nextID == 0)
                    {
                        DownloadCalData();
                        return;
                    }
                    RequestVariableIdsList(nextID);
                }
            }
            else
            {
                Factory.Logger.Log("Variable list not received", LogLevel.Error);
            }
        }

        /// <summary>
        /// SubCommandB carries the variable ID, the u8_0 field of SubCommandC the type and its
        /// u16_1 field the payload length. That length must not exceed the bytes received, and only
        /// that slice is read.
        /// </summary>
        private void OnVariableDataReceived(ICommsData message)
        {
            if (message is PraetorCommsData data)
            {
                if (data.HeaderInfo.Command != (CommsCommand)PraetorCmd.DEVICE_CMD_VAR
                    || data.HeaderInfo.SubCommandA != (int)PraetorCmd.DEVICE_CMD_VAR_READ)
                    return;

                var messageData = data.MessageData;
                if (messageData.Length < 1)
                    return;

                if (((IVariablesHolder)pFirmware)?.Variables == null)
                    return;

                var id = data.HeaderInfo.SubCommandB.s32;
                var type = data.HeaderInfo.SubCommandC.u8_0;
                var dataLen = data.HeaderInfo.SubCommandC.u16_1;

                if (dataLen > messageData.Length)
                {
                    Factory.Logger.Log($"Variable data length {dataLen} exceeds received length {messageData.Length}.", LogLevel.Error);
                    return;
                }

                var uploadData = messageData.Slice(0, dataLen);
                var receivedType = (VariableTypes)type;
                IVariable variable = null;

                //Different to ValvarioIII variable download protocol: PraetorPTC may push unusolicited upload of variable values.
                //So do not stop message just because a different variable has been received to what was expected as a reply...
                //...as this could be an unsolicited upload...
                if (_downloadQueue.IsEmpty)
                {
                    Factory.Logger.Log($"Device pushed variable update: Type={receivedType} ID={id}", LogLevel.Warning);
                    variable = ((IVariablesHolder)pFirmware)?.FindVariableByID(id);
                }
                else if (_downloadQueue.TryPeek(out var expectedVariable))
                {
                    //Ensure is what was expected message actually was
                    if (!expectedVariable.FindID(id) || expectedVariable.DataType != receivedType)
                    {
                        Factory.Logger.Log($"Out of order data received: Expecting <{expectedVariable.DataType}>{expectedVariable.ID + expectedVariable.NextIDForTransfer}, Got <{receivedType}>{id}", LogLevel.Error);
                    }
                    else
                    {
                        variable = expectedVariable;
                    }
                }

                // The matched variable must also cover the ID last requested by
                // RequestNextVariable. A pushed update for any other variable therefore falls to
                // the else branch and counts as a retry.
                if (variable != null && variable.FindID(_currentVariableDownloadID) && variable.DataType == receivedType)
                {
                    if (variable.DownloadRequired)
                    {
                        var readResult = variable.ReadFromBuffer(uploadData.ToArray(), id);
                        // Results below Error restart the download timer, but only Ok dequeues the
                        // head. Any other such result leaves the head queued, so the next request
                        // re-peeks it and uses its NextIDForTransfer offset.
                        if (readResult < DataTransferResult.Error)
                        {
                            _downloadTimer?.Stop();
                            _downloadTimer?.Start();

                            if (readResult== DataTransferResult.Ok && _downloadQueue.TryDequeue(out var _))
                                Factory.Logger.Log($"Downloaded variable <{variable.DataType}>{variable.ID}: {variable.Label}", LogLevel.Debug);
                        }
                    }
                }
                else
                {
                    // The head is dequeued and marked as needing no download and holding no data,
                    // so the sequence moves past it instead of re-requesting it.
                    if (type == 255) //variable not found on device (wrong version)
                    {
                        _downloadTimer?.Stop();
                        _downloadTimer?.Start();

                        if (_downloadQueue.TryDequeue(out var failedVariable))
                        {
                            failedVariable.DownloadRequired = false;
                            failedVariable.HasData = false;
                            Factory.Logger.Log($"Variable ID: {failedVariable.ID} not found on device.", LogLevel.Error);
                        }
                    }
                    else
                    {
                        //something went  wrong, skipping a packet and getting out of order
                        Factory.Logger.Log($"Unexpected variable data received. Expecting {receivedType} {_currentVariableDownloadID}. Received {variable?.DataType} {variable?.ID}.", LogLevel.Error);
                    }
                    _downloadRetryCount++;
                }

                // Progress is done over total: 40 queued with 10 left shows 30 of 40. The next
                // request follows every handled reply, including mismatches, so an unmatched head
                // is asked for again.
                _progressDialog?.UpdateProgress(_downloadCount - _downloadQueue.Count, _downloadCount);
                RequestNextVariable();
            }
            else
            {
                Factory.Logger.Log("Variable data not received", LogLevel.Error);
            }
        }

        private void OnRuntimeListReceived(ICommsData message)
        {
        }

        /// <summary>
        /// Returns without touching the stream when there is no firmware or no variables. Otherwise
        /// it stops streaming, shows the progress dialog, queues every variable with
        /// DownloadRequired set, resets position and retry count, starts the timer and issues the
        /// first request.
        /// </summary>
        public override void DownloadCalData()
        {   
            if (pFirmware == null)
                return;

            if (((IVariablesHolder)pFirmware).Variables == null)
                return;

            if (((IVariablesHolder)pFirmware).Variables.Count < 1)
                return;

            StopStream();

            _downloadTimer.Interval = DownloadTimeout;

            // Waiting on the dispatcher means _progressDialog exists before RequestNextVariable
            // reads its cancel flag.
            Factory.RunDispatcherActionAndWait(() =>
            {
                //this function is called on app thread NOT UI thread
                _progressDialog = Factory.Dialogs.CreateProgressDialog(StringsGeneral.ProgDownloadingFromDevice);
                _progressDialog.CloseOnComplete = true;
                _progressDialog.Show();
                _progressDialog.UpdateProgress(0);
            });

            _downloadQueue.Clear();

            foreach (var variable in ((IVariablesHolder)pFirmware).Variables)
            {
                variable.DownloadRequired = true;
                _downloadQueue.Enqueue(variable);
            }

            // _downloadCount fixes the progress total, and -1 marks that no variable has been
            // requested yet.
            _downloadCount = _downloadQueue.Count;
            _currentVariableDownloadID = -1;
            _downloadRetryCount = 0;
            _downloadTimer?.Start();

            RequestNextVariable();
        }

        /// <summary>
        /// Cancellation is checked before emptiness, so a cancel on the last reply reports failure
        /// rather than success. The requested ID is the head's ID plus NextIDForTransfer when that
        /// is non-negative: ID 100 with offset 2 requests 102.
        /// </summary>
        public void RequestNextVariable()
        {
            if (_progressDialog?.IsCancelRequested ?? false)
            {
                OnCalDataDownloadFailed();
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

            if (variable.NextIDForTransfer >= 0)
                _currentVariableDownloadID += variable.NextIDForTransfer;

            //NOTE limiting read-back length to max comms allowed to get variable value.
            //Was downloading the max size for the data type, specifically for non-adjacent lists (which also includes the first list)
            var dataLen = Math.Min(variable.DataSize, MaxCommsDataLength);

            // If no message can be rented, nothing is sent and this method issues no further
            // request.
            if (PraetorCommsData.Pool.Rent(out PraetorCommsData message))
            {
                var headerInfo = new CommsHeaderInfo
                {
                    MessageType = CommsMessageType.cmtConfigRead,
                    Command = (CommsCommand)PraetorCmd.DEVICE_CMD_VAR,
                    SubCommandA = (int)PraetorCmd.DEVICE_CMD_VAR_READ,
                    SubCommandB = new MixedVar32(_currentVariableDownloadID),
                    SubCommandC = new MixedVar32()
                    {
                        u8_0 = (byte)variable.DataType,
                        u16_1 = (ushort)dataLen
                    }
                };

                message.Serialise(ref headerInfo);

                Comms.EnqueueMessage($"Read Variable ID: {_currentVariableDownloadID}", PortConfig, message);
            }
        }

        /// <summary>
        /// Major and minor come from the downloaded firmware data, while revision and build come
        /// from the detected config. Serial number, boot code version and streaming follow.
        /// </summary>
        public override void OnCalDataDownloaded()
        {
            base.OnCalDataDownloaded();

            if (Firmware != null)
            {
                //construct version from major.minor from var and revision, build from config
                Firmware.Version = new VersionInfo(Firmware.Version.Major, Firmware.Version.Minor, _detectedFirmware.Revision, _detectedFirmware.Build);
            }

            RequestSerialNumber();
            RequestBootCodeVersion();
            StartStream();
        }

        protected override void OnCalDataDownloadTimedOut(object sender, System.Timers.ElapsedEventArgs e)
        {
            base.OnCalDataDownloadTimedOut(sender, e);
        }

        /// <summary>
        /// The stream stays stopped after a failed or cancelled download, as DownloadCalData left
        /// it.
        /// </summary>
        protected override void OnCalDataDownloadFailed(string message = null)
        {
            base.OnCalDataDownloadFailed(message);
            StopStream();
        }

        #region SerialNumber

        public override void RequestSerialNumber()
        {
        }

        private void OnSerialNumberSet(uint serial)
        {
            SerialNumber = serial;
            var message = $"Serial Number Set: {SerialNumber}.";
            Factory.Logger.Log(message);
            RaiseDeviceMessageEvent(message);
        }

        private void OnSerialNumberReceived(uint serial)
        {
            SerialNumber = serial;
            Factory.Logger.Log($"{Name} #{SerialNumber}", LogLevel.Informative);
            RaiseDeviceMessageEvent($"Device Serial: {Name} #{SerialNumber}");
        }

        public override void SetSerialNumber(uint newSerial)
        {
            var connected = IsConnected;
        }

        #endregion

        /// <summary>
        /// Stream messages may queue up to 32, while config and logging hold none. The result is
        /// true on every path, so callers go straight on to send requests.
        /// </summary>
        protected override bool ConnectComms()
        {
            Comms.SetMaxQueueLength(PortConfig, 0); //no buffering
            Comms.SetMaxQueueLength(PortStream, 32);
            Comms.SetMaxQueueLength(PortLogging, 0); //no buffering
            Comms.ConnectToDevice(2000);

            return true;
        }

        protected override bool DisconnectComms()
        {
            Comms.FlushMessageQueues();
            Comms.DisconnectFromDevice();
            return true;
        }

        /// <summary>
        /// One write is in flight at a time. _variableBeingUpdated is only refilled when null, and
        /// OnVariableUpdated clears it on a matching echo, which sends the next one. Nothing is
        /// sent unless the connection is up.
        /// </summary>
        protected override void SendVariableUpdates()
        {
            if (Comms.ConnectionStatus != ConnectionStatuses.Connected)
                return;

            if (_variableBeingUpdated == null)
                _variableBeingUpdated = GetNextVariableForUpdate();

            var packet = _variableBeingUpdated;

            if (packet != null)
            {
                if (PraetorCommsData.Pool.Rent(out PraetorCommsData message))
                {
                    var headerInfo = new CommsHeaderInfo
                    {
                        MessageType = CommsMessageType.cmtConfigWrite,
                        Command = (CommsCommand)PraetorCmd.DEVICE_CMD_VAR,
                        SubCommandA = (int)PraetorCmd.DEVICE_CMD_VAR_WRITE,
                        SubCommandB = new MixedVar32(packet.ID),
                        SubCommandC = new MixedVar32((ushort)packet.DataType, (ushort)packet.Data.Length),
                        DataLength = (ushort)packet.Data.Length
                    };

                    message.Serialise(ref headerInfo);
                    message.DataLength = headerInfo.DataLength; // To allow Header Only sending check
                    packet.Data.CopyTo(message.Bytes, 0);

                    Comms.EnqueueMessage($"Write Variable ID: {packet.ID}", PortConfig, message);
                }
            }
        }

        /// <summary>
        /// The echoed payload is a four-byte type followed by the value, so fewer than five bytes
        /// is rejected. A DataLength of 8 gives a 4-byte value taken from offsets 4 to 7.
        /// </summary>
        private void OnVariableUpdated(ICommsData message)
        {
            if (message is PraetorCommsData data)
            {
                if (data.HeaderInfo.Command != (CommsCommand)PraetorCmd.DEVICE_CMD_VAR
                    || data.HeaderInfo.SubCommandA != (int)PraetorCmd.DEVICE_CMD_VAR_WRITE)
                {
                    return;
                }

                if (data.HeaderInfo.DataLength < 5 || data.HeaderInfo.DataLength > data.Bytes.Length)
                    return;

                var id = data.HeaderInfo.SubCommandB.s32;
                var packet = new VariableDataPacket(id)
                {
                    DataType = (int)BitConverter.ToUInt32(data.Bytes, 0),
                    DataOffset = 0,
                    Data = new byte[data.HeaderInfo.DataLength - 4]
                };

                //copy header content
                for (int i = 0; i < packet.Data.Length; i++)
                    packet.Data[i] = data.Bytes[i + 4];

                // Only an echo matching the packet in flight clears its upload flag, marks a store
                // as needed and moves to the next update. A non-matching echo leaves the packet in
                // flight and sends nothing.
                if (_variableBeingUpdated != null && _variableBeingUpdated.IsMatch(packet))
                {
                    var variable = ((IVariablesHolder)pFirmware)?.FindVariableByID(packet.ID);

                    if (variable != null)
                        variable.UploadPending = false;

                    StoreRequired = true;
                    _variableBeingUpdated = null;
                    SendVariableUpdates();
                    return;
                }
            }
            else
            {
                Factory.Logger.Log("Variable update reply not received", LogLevel.Error);
            }
        }

        /// <summary>
        /// The flag is set before requesting so that RequestStreams passes its guard. StopStream
        /// clears it and drops any queued stream-port messages.
        /// </summary>
        public void StartStream()
        {
            _streamEnabled = true;
            RequestStreams();
        }

        public void StopStream()
        {
            _streamEnabled = false;
            Comms.FlushMessageQueue(PortStream);
        }

        private void RequestStreams()
        {
            if (!_streamEnabled)
                return;
        }

        private bool RequestStream(int listNum)
        {
            return false;
        }

        private void OnStreamDataReceived(ICommsData message)
        {
        }

        protected override void OnDispose()
        {
        }
    }
}
