/*
 * Tracks which devices are reachable. A half-second timer probes either the current device or
 * every discoverable device, and device objects report discovery and loss through static events.
 * Those events only queue devices in pending found and lost lists under a plain lock. Each timer
 * tick with the application in the AllClosed state folds those lists into the available list and
 * raises AvailableDevicesListChanged when it changed. Incoming messages are routed to available
 * devices first, then to discoverable ones, and finally checked for a new signature that adds a
 * discoverable device.
 */
using Valvario.CAN;
using Valvario.Common;
using CyreZa.Core.Resources;
using Prism.Mvvm;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;

namespace CyreZa.Core
{
    public class CommunicationsManager
    {
        /// <summary>
        /// Static buffer shared by every SendCanPingMessage call and rewritten on each one; byte 7
        /// is never written, so it stays zero.
        /// </summary>
        private static byte[] _canPingData = new byte[8];

        public const int DetectionInterval = 500;
        private const int CanPingAddress = 16368; // hex: 0x3FF0

        /// <summary>
        /// Created disabled, with due time and period both -1, so no probing happens until Start is
        /// called.
        /// </summary>
        private readonly System.Threading.Timer _commsTimer;

        public event EventHandler AvailableDevicesListChanged;

        public IReadOnlyCollection<IValvarioDevice> AvailableDevices => _availableDevices.AsReadOnly();
        private readonly List<IValvarioDevice> _availableDevices = new List<IValvarioDevice>();
        public IReadOnlyCollection<IValvarioDevice> DiscoverableDevices => _discoverableDevices.AsReadOnly();
        private readonly List<IValvarioDevice> _discoverableDevices = new List<IValvarioDevice>();

        /// <summary>
        /// Returns the most recently appended available device under the read lock, or null when
        /// the list is empty.
        /// </summary>
        public IDevice LastDiscoveredDevice
        {
            get
            {
                IDevice device = null;
                AvailableDevicesLock.EnterReadLock();
                if (AvailableDevices.Count > 0)
                {
                    device = _availableDevices[_availableDevices.Count - 1];
                }
                AvailableDevicesLock.ExitReadLock();
                return device;
            }
        }

        private readonly List<IValvarioDevice> _lostDevices = new List<IValvarioDevice>();
        private readonly List<IValvarioDevice> _foundDevices = new List<IValvarioDevice>();
        /// <summary>
        /// Guards only _foundDevices and _lostDevices, which the device event handlers fill from
        /// other threads.
        /// </summary>
        private readonly object _pendingDevicesLock = new object();

        /// <summary>
        /// Both locks allow recursion, so LoadDevices can hold the discoverable write lock while
        /// AddDiscoverableDevice takes it again.
        /// </summary>
        public readonly ReaderWriterLockSlim AvailableDevicesLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        public readonly ReaderWriterLockSlim DiscoverableDevicesLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        // This class is a singleton.  Construction is not exposed to outside callers!
        private static readonly CommunicationsManager _instance = new CommunicationsManager();

        private CommunicationsManager()
        {
            _commsTimer = new System.Threading.Timer(OnDetectionInterval, null, -1, -1);

            ValvarioDeviceBase.DeviceDiscovered += OnDeviceDiscovered;
            ValvarioDeviceBase.DeviceLost += OnDeviceLost;
        }

        public static CommunicationsManager GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Rebuilds the discoverable list from the device signature list, skipping signatures
        /// without a device and devices already present.
        /// </summary>
        public void LoadDevices()
        {
            DiscoverableDevicesLock.EnterWriteLock();
            _discoverableDevices.Clear();
            foreach (var devSig in CyreZa.Core.Devices.DeviceSignatureList)
            {
                AddDiscoverableDevice(devSig);
            }
            DiscoverableDevicesLock.ExitWriteLock();
        }

        /// <summary>
        /// Returns true only when the signature's device was newly added, which lets
        /// OnNewCommsMessageReceived report the triggering message as used.
        /// </summary>
        private bool AddDiscoverableDevice(IDeviceSignature devSig)
        {
            var added = false;
            DiscoverableDevicesLock.EnterWriteLock();
            if (devSig.Device != null && !_discoverableDevices.Contains(devSig.Device))
            {
                _discoverableDevices.Add(devSig?.Device);
                added = true;
            }
            DiscoverableDevicesLock.ExitWriteLock();
            return added;

        }

        public void Start()
        {
            // Enables the timer with a 500 ms first delay and a 500 ms period.
            _commsTimer.Change(CommunicationsManager.DetectionInterval, CommunicationsManager.DetectionInterval);
        }

        public void Stop()
        {
            _commsTimer?.Change(-1, -1);
        }

        private void DeviceDiscovered(IValvarioDevice device)
        {
            lock (_pendingDevicesLock)
            {
                _foundDevices.Add(device);
            }
        }

        /// <summary>
        /// Merges the pending lists into the available list. For example, with available [A, B],
        /// B.Discovered false and found [B, C], B moves to lost and leaves found; then available
        /// becomes [A, C] and the event fires.
        /// </summary>
        private void UpdateAvailableDeviceList()
        {
            bool listDidUpdate = false;
            AvailableDevicesLock.EnterWriteLock();
            // Lock order is always the available write lock, then the pending lock; the event
            // handlers take only the pending lock.
            Monitor.Enter(_pendingDevicesLock);

            foreach (var d in _availableDevices)
            {
                // A device whose Discovered flag dropped counts as lost even without a DeviceLost
                // event, and any pending "found" entry for it is cancelled.
                if (!d.Discovered && !_lostDevices.Contains(d))
                {
                    _lostDevices.Add(d);
                    if (_foundDevices.Contains(d))
                    {
                        _foundDevices.Remove(d);
                    }
                }
            }

            foreach (var d in _lostDevices)
            {
                if (_availableDevices.Contains(d))
                {
                    _availableDevices.Remove(d);
                    listDidUpdate = true;
                }
            }
            _lostDevices.Clear();

            foreach (var d in _foundDevices)
            {
                if (!_availableDevices.Contains(d))
                {
                    _availableDevices.Add(d);
                    listDidUpdate = true;
                }
            }
            _foundDevices.Clear();

            Monitor.Exit(_pendingDevicesLock);
            AvailableDevicesLock.ExitWriteLock();

            // Raised after both locks are released, so handlers run without holding them.
            if (listDidUpdate)
            {
                AvailableDevicesListChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Marks every available CAN device as undiscovered; the next UpdateAvailableDeviceList
        /// then moves them out of the available list.
        /// </summary>
        public void ClearConnectedCanDevices()
        {
            var canCleanup = new List<IValvarioDevice>();
            AvailableDevicesLock.EnterReadLock();
            foreach (var d in AvailableDevices)
            {
                if (d.ConnectionType == ConnectionTypes.CAN)
                {
                    canCleanup.Add(d);
                }
            }
            // The flags are changed after the read lock is released.
            AvailableDevicesLock.ExitReadLock();

            foreach (var dev in canCleanup)
            {
                dev.Discovered = false;
            }
            canCleanup.Clear();


        }
        /// <summary>
        /// Does nothing without a CAN interface. Otherwise it sends an 8-byte frame to
        /// CanPingAddress: byte 0 fixed, byte 1 device type, bytes 2–5 the serial in machine byte
        /// order, byte 6 the data request.
        /// </summary>
        public static void SendCanPingMessage(DeviceTypes deviceType = DeviceTypes.None, uint serial = 0, int dataRequest = 0)
        {
            if (Factory.AppController?.CanInterface == null)
            {
                return;
            }

            _canPingData[0] = 0xDE;
            _canPingData[1] = (byte)deviceType;
            BitConverter.TryWriteBytes(new Span<byte>(_canPingData, 2, 4), serial);
            _canPingData[6] = (byte)dataRequest;
            // The rented frame goes back to the pool right after sending.
            var ping = CanDataStd.RentAndFill(CommunicationsManager.CanPingAddress, _canPingData.Length, _canPingData, true);
            Factory.AppController?.CanInterface?.SendCanMessage(ping);
            CanDataStd.Return(ping);
        }

        // Callback for the detection timer.  For each possible device connection type, query the
        // command that the device uses to identify itself and its firmware version.  If the
        // response is from one of the unique device signatures, instantiate the appropriate object
        // type for that device and add it to the available devices list.
        private void OnDetectionInterval(object statInfo)
        {
            // If we have a device connected, just ask it whether or not it is available.
            // Otherwise, ask each discoverable device to interrogate its connection type.
            if (Factory.AppController.CurrentDevice != null)
            {
                // With a current device, only that device is probed, and the available list is
                // only refreshed in the AllClosed state.
                Factory.AppController.CurrentDevice?.DetectDevice();
                if (Factory.AppController.CurrentAppState == ApplicationStates.AllClosed)
                {
                    UpdateAvailableDeviceList();
                }
            }
            else if (Factory.AppController.CurrentAppState == ApplicationStates.AllClosed)
            {
                DiscoverableDevicesLock.EnterReadLock();
                foreach (var d in DiscoverableDevices)
                {
                    d.DetectDevice();
                }
                DiscoverableDevicesLock.ExitReadLock();
                
                UpdateAvailableDeviceList();
            }
        }


        private void OnDeviceLost(object sender, DeviceEventArgs e)
        {
            lock (_pendingDevicesLock)
            {
                _lostDevices.Add(e.ValvarioDevice);
            }
        }

        private void OnDeviceDiscovered(object sender, DeviceEventArgs e)
        {
            lock (_pendingDevicesLock)
            {
                _foundDevices.Add(e.ValvarioDevice);
            }
        }

        /// <summary>
        /// A caller passing used as true skips all routing and gets true back. Within each list,
        /// only the first device with a matching connection type that accepts the message gets it.
        /// </summary>
        public bool OnNewCommsMessageReceived(ICommsData message, bool used)
        {
            if (!used && AvailableDevices.Count > 0)
            {
                // allow available devices to look first
                AvailableDevicesLock.EnterReadLock();
                foreach (var d in AvailableDevices)
                {
                    if (d.ConnectionType == message.CommsType)
                    {
                        // The first device of the same type that accepts the message ends the loop.
                        used = d.OnNewCommsMessageReceived(message);
                        if (used) break; // only one device can use a read message.
                    }
                }
                AvailableDevicesLock.ExitReadLock();
            }
            if (!used && DiscoverableDevices.Count > 0)
            {
                // then try all discovered devices. they may hold the lock for a while, thus loosing messages...
                foreach (var d in DiscoverableDevices)
                {
                    if (d.ConnectionType == message.CommsType)
                    {
                        used = d.OnNewCommsMessageReceived(message);
                        if (used) break; // only one device can use a read message.
                    }
                }
            }

            if (!used)
            {
                // the available devices didn't like it... must be new!
                IDeviceSignature devSig = Core.uPDM4.DetectAdditionalSignatures(message);
                if (devSig != null)
                {
                    used = AddDiscoverableDevice(devSig);
                }
            }
            return used;
        }
    }
}
