/*
 * Drives a Kvaser adapter through the CANlib API as a single shared instance. Init loads the
 * library and starts a hardware scan whose timer ticks call CheckInterfaceIsAvailable, which
 * counts channels and raises found, lost and status events. Connect stops that scan, opens one
 * channel, sets the nominal bit rate, registers the notify callback and goes bus on. Each calling
 * thread gets its own CANlib handle for that channel, kept in a dictionary keyed by managed thread
 * id, and Disconnect closes every one of them. Received frames arrive through the notify callback,
 * which drains the receive queue into pooled message objects.
 */
using Kvaser.CanLib;

using Valvario.Common;
using System;
using System.Collections.Concurrent;
using System.Threading;
using static Kvaser.CanLib.Canlib;

namespace Valvario.CAN
{
    public class KvaserCan : CanInterfaceBase
    {
        #region Singleton
        /// <summary>
        /// Created once when the type is first used, and the constructor is private, so GetInstance
        /// always hands back this same object.
        /// </summary>
        private static readonly KvaserCan _instance = new();
        /// <summary>
        /// Maps a managed thread id to the CANlib handle that thread uses. OpenChannel adds the
        /// first entry and GetThreadHandle adds the rest, and CloseChannel empties it.
        /// </summary>
        private readonly ConcurrentDictionary<int, int> _threadHandles;

        public static KvaserCan GetInstance()
        {
            return _instance;
        }

        private KvaserCan()
        {
            _threadHandles = new ConcurrentDictionary<int, int>();
            // Holding the delegate in a readonly field keeps it reachable for as long as the
            // instance lives, because the native library keeps calling it after registration.
            _canNotifyCallback = OnCanNotifyCallback;
        }
        #endregion        

        public override CanInterfaceTypes InterfaceType => CanInterfaceTypes.Kvaser;

        public override CanDriverStatus DriverStatus => DriversOk ? CanDriverStatus.DriverOK : CanDriverStatus.DriverError;
        private bool _driversOk = false;

        public override bool SupportsCanFd => false;
        public bool DriversOk => _driversOk;

        private int _availableChannels = 0;

        /// <summary>
        /// Holds the physical channel index that was opened, not a handle; -1 means no channel is
        /// open.
        /// </summary>
        private int _openChannel = -1;

        private readonly kvCallbackDelegate _canNotifyCallback;

        protected override void OnHardwareScanInterval(object? sender, System.Timers.ElapsedEventArgs e)
        {           
            // The timer is stopped while the check runs, so a slow check cannot overlap the next
            // tick.
            pCanCheckTimer?.Stop();
            CheckInterfaceIsAvailable();
            // A connect made from this scan's events has stopped the scan, which stays stopped
            // while connected (as StartScanningForHardware does).
            if (Status != CanInterfaceStatus.Connected) pCanCheckTimer?.Start();
        }

        /// <summary>
        /// Returns the calling thread's cached handle, or opens a new one on the already open
        /// channel. It returns -1 when no channel is open, and a failed open is not cached, so the
        /// next call tries again.
        /// </summary>
        private int GetThreadHandle()
        {
            int handle = -1;
            if (_openChannel < 0) return handle;
            int threadId = Thread.CurrentThread.ManagedThreadId;
            // Later handles ask for no init access, because the handle opened by OpenChannel
            // already holds exclusive init access.
            int canOpenFlags = canOPEN_NO_INIT_ACCESS;

            if (!_threadHandles.TryGetValue(threadId, out handle))
            {
                handle = (int)canOpenChannel(_openChannel, canOpenFlags);

                if (handle >= 0)
                {
                    _ = _threadHandles.TryAdd(threadId, handle);
                    // Each extra handle is registered for receive notifications only, with its own
                    // handle value passed as the context pointer.
                    var status = kvSetNotifyCallback(handle, _canNotifyCallback, new IntPtr(handle), canNOTIFY_RX);
                }
            }
            return handle;
        }

        /// <inheritdoc />
        public override bool Init()
        {
            // Cleared first so a failed initialisation leaves the drivers marked as unusable.
            _driversOk = false;

            try
            {
                canInitializeLibrary();
                _driversOk = true;
            }
            catch (Exception ex)
            {
                Logger?.Log(ex, "Error initialising Kvaser CAN interface. Check driver installation.", LogLevel.Error);
                _driversOk = false;
            }
                   
            if (_driversOk)
            {
                // Scanning starts only after the library has loaded.
                StartScanningForHardware(1000);
            }
            return _driversOk;
        }

        /// <inheritdoc />
        public override int CheckInterfaceIsAvailable()
        {
            // Without working drivers it reports zero channels and does not scan.
            if (!_driversOk)
            {
                Logger?.Log("Error initialising Kvaser CAN Interface. Check driver installation.", LogLevel.Error);
                return 0;
            }

            var previousStatus = Status;

            int previousAvailableChannels = _availableChannels;
            int availableChannels = 0;
            int currentAvailableChannels = 0;

            // The library is initialised again and the hardware list is re-enumerated on each
            // scan, so adapters plugged in since the last scan are seen. The count from the
            // enumeration is overwritten by the next call.
            canInitializeLibrary();

            _ = canEnumHardwareEx(out availableChannels);

            var status = canGetNumberOfChannels(out availableChannels);
            if (status == canStatus.canOK && availableChannels > 0)
            {
                for (int i = 0; i < availableChannels; i++)
                {
                    // A channel counts only when its card serial number comes back as a long
                    // greater than zero. For example, three reported channels with serials 0, a
                    // positive value and a positive value give a count of 2.
                    status = canGetChannelData(i, canCHANNELDATA_CARD_SERIAL_NO, out object chData);
                    if (chData is long lChData && lChData > 0)
                    {
                        currentAvailableChannels++;
                    }
                }
            }

            _availableChannels = currentAvailableChannels;

            // Status is raised to DeviceFound only when channels exist. A zero count leaves Status
            // as it was.
            if (_availableChannels > 0)
            {
                Status = CanInterfaceStatus.DeviceFound;
            }
                     
                     
            // A change in the count raises InterfaceFound or InterfaceLost, then StatusChanged.
            // For example, 0 to 2 channels raises found and then status changed. An unchanged
            // count raises StatusChanged only if Status itself moved.
            if (previousAvailableChannels != _availableChannels)
            {
                // Number of available channels has changed
                if (_availableChannels > 0)
                {
                    RaiseInterfaceFound();
                }
                else
                {
                    RaiseInterfaceLost();
                }
                RaiseStatusChanged();
            }
            else if (Status != previousStatus) RaiseStatusChanged();

            return _availableChannels;
        }

        /// <inheritdoc />
        public override bool Connect(int channel = -1, bool useFd = false)
        {
            if (!_driversOk) return false;

            if (Status == CanInterfaceStatus.Connected)
            {
                return true;
            }

            // The scan is stopped so its timer cannot re-enumerate or change Status while the
            // channel is being opened.
            StopScanningForHardware();
            ResetCounters();

            int availableChannels = CheckInterfaceIsAvailable();
            if (availableChannels < 1)
            {
                Logger?.Log("No CAN channels found.", LogLevel.Informative);
            }

            // The first handle is opened exclusively and with init access, which lets it set bus
            // parameters. The CAN FD flag is added only on request.
            int canOpenFlags = canOPEN_EXCLUSIVE;
            canOpenFlags |= canOPEN_REQUIRE_INIT_ACCESS;
            if (useFd)
            {
                canOpenFlags |= canOPEN_CAN_FD;
            }
           
            int openPhysicalChannel = -1;       // 0-7
            if (availableChannels > 0)        // Make sure we know about the device first
            {
                Logger?.Log($"Kvaser CAN Interface available with {availableChannels} physical channels.", LogLevel.Informative);
                // With channel -1, each index is tried from 0 upward until one opens. OpenChannel
                // returns the index once _openChannel is set, so the loop stops at the first
                // success.
                if (channel == -1)
                {
                    for (int i = 0; i < availableChannels; i++)
                    {                       
                        openPhysicalChannel = OpenChannel(i, canOpenFlags);
                        if (openPhysicalChannel >= 0) break;                      
                    }
                }
                else
                {
                    openPhysicalChannel = OpenChannel(channel, canOpenFlags);
                }

                // Any negative result is normalised to -1.
                if (openPhysicalChannel < 0) openPhysicalChannel = -1;
            }

            _openChannel = openPhysicalChannel;

            // Check return value of c api calls and return a failure if necessary
            if (_openChannel < 0)
            {
                Logger?.Log("Kvaser CAN: Failed to connect.", LogLevel.Error);
                StartScanningForHardware(1000);
                return false;
            }


            #region Set up a notification of events occurring
            int canNotifyFlags = canNOTIFY_RX;
            canNotifyFlags |= canNOTIFY_TX;
            canNotifyFlags |= canNOTIFY_ERROR;
            canNotifyFlags |= canNOTIFY_STATUS;
            canNotifyFlags |= canNOTIFY_REMOVED;

            // The stored nominal rate must be one of the four presets or this fails. This happens
            // after _openChannel is set, because SetNominalBitRate needs it.
            if (!SetNominalBitRate(BitRateNominal))
            {
                Logger?.Log("Kvaser CAN: Failed to connect.", LogLevel.Error);
                return false;
            }

            // On the thread that called OpenChannel, this returns that exclusive init-access
            // handle from the dictionary.
            int mainHandle = GetThreadHandle();
            // The main handle gets the full set of notification flags, which OnCanNotifyCallback
            // dispatches.
            canStatus status = kvSetNotifyCallback(mainHandle, _canNotifyCallback, new IntPtr(mainHandle), canNotifyFlags);

            if (status != canStatus.canOK)
            {
                Logger?.Log("Kvaser CAN: Failed to set callbacks.", LogLevel.Warning);
                return false;
            }
            #endregion

            // A bus-on failure is only logged. Whether Connected is reached below depends only on
            // _openChannel.
            status = canBusOn(mainHandle);

            if (status == canStatus.canOK)
            {
                Logger?.Log("Kvaser CAN: CAN Bus On.", LogLevel.Success);
            }
            else
            {
                Logger?.Log("Kvaser CAN: Failed to go on bus.", LogLevel.Error);
            }

            if (_openChannel >= 0)
            {
                Status = CanInterfaceStatus.Connected;
                Logger?.Log("Kvaser CAN: Connected.", LogLevel.Success);
                RaiseInterfaceConnected();
                return true;
            }
            StartScanningForHardware(1000);

            return false;

        }

        /// <inheritdoc />
        public override bool Disconnect()
        {
            if (!_driversOk) return false;
            bool disconnected = false;
            // The close result is returned, but Status and the disconnected event are updated
            // whatever it is.
            disconnected = CloseChannel();

            Logger?.Log("Kvaser CAN: Disconnected.", LogLevel.Informative);            
            Status = CanInterfaceStatus.Disconnected;
            RaiseInterfaceDisconnected();
            return disconnected;           
        }


        /// <summary>
        /// CanOpenChannel creates either new channel handle or return existing current one.
        /// </summary>
        private int OpenChannel(int channel, int flags)
        {
            // Once a channel is open, its index is returned without opening anything, so only the
            // first successful call opens a handle.
            if (_openChannel >= 0)
            {
                return _openChannel;
            }

            int canOpenHandle = -1;

            canOpenHandle = (int)canOpenChannel(channel, flags);

            if (canOpenHandle >= 0)
            {
                Logger?.Log($"Kvaser CAN: Channel {channel} opened.", LogLevel.Success);
                // The new handle is cached for the opening thread, so GetThreadHandle on that
                // thread reuses this init-access handle.
                _ = _threadHandles.TryAdd(Thread.CurrentThread.ManagedThreadId, canOpenHandle);
                _openChannel = channel;
            }
            else
            {
                Logger?.Log($"Kvaser CAN: Failed to open channel {channel}.", LogLevel.Error);
            }
            
            return _openChannel;
        }

        /// <summary>
        /// Close Kvaser channels
        /// </summary>
        private bool CloseChannel()
        {
            if (_openChannel < 0) return false;

            var status = canStatus.canOK;
            // For each thread's handle, the callback is cleared, the bus is taken off and the
            // handle is closed. Only the last close status decides the result: with two handles, a
            // failed first close followed by a good second one still counts as closed.
            foreach (var handle in _threadHandles.Values)
            {
                status = kvSetNotifyCallback(handle, null, new IntPtr(handle), 0);
                _ = canBusOff(handle);
                status = canClose(handle);
            }

            bool channelClosed = status == canStatus.canOK;
            
            if (channelClosed)
            {
                Logger?.Log($"Kvaser CAN: Channel {_openChannel} closed.", LogLevel.Informative);
                // On failure the handles and _openChannel are kept, so a later call tries all of
                // them again.
                _threadHandles.Clear();
                _openChannel = -1;
            }
            else
            {
                Logger?.Log($"Kvaser CAN: Failed to close channel {_openChannel}.", LogLevel.Error);
            }
            return channelClosed;
        }

        /// <summary>
        /// Gets the pre-defined canSetBusparams bit rate values
        /// </summary>
        private static int GetPresetBitRate(CanBitRatesNominal bitRate)
        {
            // Only these four rates map to presets. Any other rate returns 0, which
            // SetNominalBitRate treats as failure.
            if (bitRate == CanBitRatesNominal.CAN_125K) return (int)canBITRATE_125K;       //-4
            if (bitRate == CanBitRatesNominal.CAN_250K) return (int)canBITRATE_250K;       //-3
            if (bitRate == CanBitRatesNominal.CAN_500K) return (int)canBITRATE_500K;       //-2
            if (bitRate == CanBitRatesNominal.CAN_1M) return (int)canBITRATE_1M;           //-1

            return 0;
        }

        public bool SetNominalBitRate(CanBitRatesNominal bitRate)
        {
            if (!_driversOk || _openChannel < 0) return false;

            canStatus status;
            int handle = GetThreadHandle();
            int presetBitRate = GetPresetBitRate(bitRate);
            if (presetBitRate == 0) return false;       
            // Config.BitRateNominal is updated below only when the driver accepts the rate, so the
            // config never names a rate the bus did not take.
            status = canSetBusParams(handle, presetBitRate, 0, 0, 0, 0);
            
            if (status == canStatus.canOK)
            {
                Config.BitRateNominal = bitRate;
                Logger?.Log("Kvaser CAN: Set nominal bit rate: " + bitRate.GetDescription(), LogLevel.Success);
            }
            else
            {
                Logger?.Log("Kvaser CAN: Error setting nominal bit rate: " + status.ToString(), LogLevel.Error);
            }
            return status == canStatus.canOK;           
        }

        /// <summary>
        /// Always returns false, whether or not a channel is open.
        /// </summary>
        public bool SetFastBitRate(CanBitRatesFast bitRate)
        {
            if (_driversOk && _openChannel >= 0)
            {
                // dummy callout - Kvaser does not implement FD
            }
            return false;
        }

        /// <inheritdoc />
        public override bool SetConfig(CanInterfaceConfig config)
        {
            if (!_driversOk) return false;
            // A connection is dropped only when the nominal rate changes, because the rate cannot
            // change on an active bus. If the rate is unchanged and the bus was on, Status is
            // still Connected, so Connect returns true at once and nothing is re-applied to the
            // hardware.
            bool busWasOn = Status == CanInterfaceStatus.Connected;

            // Can't change bit rates whilst BusOn
            if (config.BitRateNominal != Config.BitRateNominal)
            {
                _ = Disconnect();
            }

            Config = config;

            if (busWasOn)
            {
                _ = Connect();
                // Config properties for connection know to use config again
            }

            RaiseConfigChanged();
            return true;
        }
      
        public override bool SendCanMessage(ICanData? message)
        {
            if (!_driversOk || _openChannel < 0) return false;
            if (Status != CanInterfaceStatus.Connected) return false;
            if (message == null) return false;

            // The caller's message object is marked as transmitted before the write is tried, even
            // if the write then fails.
            message.Direction = MessageDirections.Transmit;

            int messageFlags = 0;

            if ((message.Type & CanMessageTypeFlags.CanMsgFlexibleDataRate) == CanMessageTypeFlags.CanMsgFlexibleDataRate)
            {
                messageFlags |= canFDMSG_FDF;
            }

            if ((message.Type & CanMessageTypeFlags.CanMsgExtended) == CanMessageTypeFlags.CanMsgExtended)
            {
                messageFlags |= canMSG_EXT;
            }

            // A thread other than the one that connected gets its own handle without init access,
            // opened on first use.
            int mainHandle = GetThreadHandle();

            var status = canWrite(
                 mainHandle,                // hnd - The handle received by canOpenChannel().
                 message.Id,                // id -  The CAN message identifier.
                 message.Bytes,             // msg - A pointer to an array of bytes containing the message.
                 (int)message.Dlc,          // dlc - The length, in bytes, of the message.
                 messageFlags);             // flag - Message flags.

            if (status == canStatus.canOK)
            {
                // The transmit count and event follow only when canWrite reports success.
                TxCount++;
                RaiseNewCanMessageTransmitted(message);                
                return true;
            }
            else
            {
                return false;
            }
        }

        #region Can Notify Callback Handling

        /// <summary>
        /// Each notification bit is checked on its own, so one call can handle several events. The
        /// handle is the one that raised the event, and receives are read from it.
        /// </summary>
        private void OnCanNotifyCallback(int hnd, IntPtr wndHandle, int notify)
        {
            if ((notify & canNOTIFY_RX) == canNOTIFY_RX)
            {
                OnNewCanMessageReceived(hnd);
            }
            if ((notify & canNOTIFY_TX) == canNOTIFY_TX)
            {
                OnNewCanMessageTransmitted();
            }
            if ((notify & canNOTIFY_ERROR) == canNOTIFY_ERROR)
            {
                OnCanError();
            }
            if ((notify & canNOTIFY_STATUS) == canNOTIFY_STATUS)
            {
                OnInterfaceStatusChanged();
            }
            if ((notify & canNOTIFY_ENVVAR) == canNOTIFY_ENVVAR)
            {
                OnEnvironmentVariableChanged();
            }
            if ((notify & canNOTIFY_BUSONOFF) == canNOTIFY_BUSONOFF)
            {
                OnBusOnOff();
            }
            if ((notify & canNOTIFY_REMOVED) == canNOTIFY_REMOVED)
            {
                OnInterfaceRemoved();
            }
        }

        private void OnNewCanMessageReceived(int handle)
        {
            // multiple messages to be received if available
            var status = canStatus.canOK;
            // Reading repeats until canRead returns anything other than canOK, which empties every
            // frame queued on the handle. The 64-byte buffer fits the largest CAN FD payload.
            while (status == canStatus.canOK)
            {
                byte[] bMsg = new byte[64];

                status = canRead(handle, out int id, bMsg, out int DLC, out int flag, out long time);
                if (status == canStatus.canOK)
                {
                    RxCount++;
                    // The DLC is converted to a byte count, which limits how many bytes are copied
                    // out of the buffer.
                    int nOfBytes = CANTools.GetLengthFromDLC(DLC);

                    if ((flag & canFDMSG_FDF) > 0)
                    {
                        if (pCanPoolFd.Rent(out CanDataFd canData))
                        {
                            canData.Id = id;
                            canData.Direction = MessageDirections.Receive;
                            canData.Type |= CanMessageTypeFlags.CanMsgFlexibleDataRate;
                            canData.Dlc = (byte)DLC;
                            // The hardware timestamp is read as milliseconds.
                            canData.TimeStamp = TimeSpan.FromMilliseconds(time);
                            for (int i = 0; i < nOfBytes; i++)
                            {
                                canData.Bytes[i] = bMsg[i];
                            }
                            RaiseNewCanMessageReceived(canData);
                            // The object goes back to the pool as soon as the handlers return, so
                            // a handler that keeps the message must copy it.
                            pCanPoolFd.Return(canData);                           
                        }
                    }
                    else
                    {
                        // If no pooled object can be rented, the frame is dropped, though RxCount
                        // has already counted it.
                        if (pCanPoolStd.Rent(out CanDataStd canData))
                        {
                            canData.Id = id;
                            canData.Direction = MessageDirections.Receive;
                            canData.Dlc = (byte)DLC;
                            canData.TimeStamp = TimeSpan.FromMilliseconds(time);

                            for (int i = 0; i < nOfBytes; i++)
                            {
                                canData.Bytes[i] = bMsg[i];
                            }
                            RaiseNewCanMessageReceived(canData);
                            pCanPoolStd.Return(canData);                          
                        }
                    }
                }
            }
        }

        private void OnNewCanMessageTransmitted()
        { }

        private void OnCanError()
        { }

        private void OnInterfaceStatusChanged()
        { }

        private void OnEnvironmentVariableChanged()
        { }

        private void OnBusOnOff()
        { }

        /// <summary>
        /// Removal is the only notification acted on here; the other handlers are empty.
        /// </summary>
        private void OnInterfaceRemoved()
        {
            RaiseInterfaceLost();
        }
        #endregion
    }
}
