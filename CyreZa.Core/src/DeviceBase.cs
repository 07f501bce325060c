/*
 * Base class for a connected device. It keeps the device's identity (id, name, abbreviation, type,
 * connection type, serial number, root path), its optional comms link and firmware, and a metadata
 * record. Two devices count as equal when their device type and base address match. Status
 * messages go out through a per-instance event and a static event, which `RaiseDeviceMessageEvent`
 * raises together. `LoadLogData` and `GetLoggingDataSeriesCollection` move logged series into and
 * out of the firmware's runtimes. `Dispose` runs the subclass's `OnDispose` first, then
 * disconnects comms, then disposes the firmware; it does this at most once.
 */
using Valvario.Common;
using Prism.Mvvm;

namespace CyreZa.Core
{
    public abstract class DeviceBase : BindableBase, IDevice, IDataLoggable, IDisposable
    {
        #region Events 

        /// <summary>
        /// Raised only for messages from this instance; subscribers must attach to each device
        /// separately.
        /// </summary>
        public event EventHandler<DeviceMessageEventArgs> NewDeviceMessage;
        /// <summary>
        /// Static, so one subscription receives the messages of every device, with the sending
        /// device as `sender`.
        /// </summary>
        public static event EventHandler<DeviceMessageEventArgs> DeviceMessageEvent;

        #endregion

        #region Fields

        /// <summary>
        /// Shared by all instances and starts at 1, so the first device created gets id 1.
        /// </summary>
        private static long _nextUniqueId = 1;

        /// <summary>
        /// Unique identifier unique only to the device instance. Isn't generally useful but is good to have.
        /// </summary>
        private readonly long _uniqueID = NextUniqueId;

        private bool _disposed = false;
        private DeviceMetaData _metaData;
        protected readonly DeviceTypes pDeviceType;
        protected string pFirmwareExtension;

        #endregion

        #region Properties

        /// <summary>
        /// Gets a unique identifier (guaranteed unique per application instance) for the next new device.
        /// </summary>
        /// <remarks>
        /// It would be better for this to be thread-safe, but there are no devices that are accessed on more than one thread.
        /// </remarks>
        public static long NextUniqueId
        {
            // Post-increment returns the current value and then advances it, so every read of this
            // property uses up an id, not only the read made when a device is constructed.
            get { return _nextUniqueId++; }
        }

        /// <summary>
        /// Gets the unique identifier (guaranteed unique per application instance) for the device.
        /// </summary>
        public long UniqueID
        {
            get => _uniqueID;
        }

        public virtual int ID { get; protected set; }
        public virtual string Name { get; protected set; }
        public virtual string Abbreviation { get; protected set; }

        /// <summary>
        /// Gets the indie DeviceType of this actual device
        /// </summary>
        public DeviceTypes DeviceType => pDeviceType;

        public string RootPath { get; protected set; }

        /// <summary>
        /// Serial number of the device
        /// </summary>
        public virtual uint SerialNumber { get; set; }

        public virtual string Address { get; }
        public virtual int BaseAddress { get; }

        public virtual int AddressMaximum { get; }

        public virtual string FirmwareString
        {
            get
            {
                // Falls back to the metadata's version string when no firmware is loaded or the
                // loaded firmware reports a version of zero.
                if (Firmware != null && Firmware.Version.VersionAsLong > 0)
                {
                    return Firmware.VersionString;
                }
                else
                {
                    return MetaData.FirmwareVersionString;
                }
            }
        }

        public string FirmwareExtension => pFirmwareExtension;

        public IDeviceComms? Comms { get; set; }

        public ConnectionTypes ConnectionType { get; private set; }

        public virtual IFirmware? Firmware { get; set; }

        public DeviceMetaData MetaData
        {
            get { return _metaData; }
            set { _metaData = value; }
        }


        #endregion

        #region Constructors 

        /// <summary>
        /// `MetaData` always starts non-null here, seeded with the device type's enum name, so
        /// `FirmwareString` can use it before any firmware is loaded.
        /// </summary>
        protected DeviceBase(int id, string name, string abbreviation, DeviceTypes deviceType, ConnectionTypes connectionType, string rootPath, string fwExtension, uint serial = 0)
        {
            ID = id;
            Name = name;
            Abbreviation = abbreviation;
            this.pDeviceType = deviceType;
            ConnectionType = connectionType;
            RootPath = rootPath;
            SerialNumber = serial;
            pFirmwareExtension = fwExtension;
            _metaData = new DeviceMetaData
            {
                DeviceType = this.DeviceType.ToString()
            };
        }

        #endregion

        #region Protected Methods

        protected abstract void OnDispose();
        protected abstract void OnFirmwareDefinitionLoaded(bool loadedOK);
        #endregion

        #region Public Methods

        public abstract bool OnNewCommsMessageReceived(ICommsData message); //Device type specific, must be implemented.

        /// <summary>
        /// Equality ignores ID, name, serial number and `UniqueID`. Two instances of the same type
        /// are equal whenever their `BaseAddress` values match, which includes subclasses that
        /// leave the default of 0.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (!(obj is DeviceBase other))
            {
                return false;
            }

            if (other.DeviceType != this.DeviceType || other.BaseAddress != this.BaseAddress)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hashes exactly the two fields `Equals` compares, so equal devices land in the same
        /// bucket of a dictionary or set.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine((int)DeviceType, BaseAddress);

        /// <summary>
        /// A string representation of this instance.
        /// </summary>
        /// <returns>A string containing the device name.</returns>
        public override string ToString() => Name;

        public virtual void OnFirmwareVersionChanged(VersionInfo newVersion)
        {

        }

        public void RaiseDeviceMessageEvent(string message, string colour = "White")
        {
            // The constructor arguments are placeholders; the initializer replaces them with the
            // caller's message and colour. Instance subscribers are notified before static ones.
            DeviceMessageEventArgs args = new DeviceMessageEventArgs("", "White")
            {
                Message = message,
                Colour = colour,
            };
            NewDeviceMessage?.Invoke(this, args);
            DeviceMessageEvent?.Invoke(this, args);
        }

        public virtual bool LoadLogData(LogFileData logData)
        {
            // The log is rejected only when both the target name and the target id differ, so
            // matching either one is enough to load it.
            if (logData.MetaData.TargetDeviceName != Abbreviation && logData.MetaData.TargetDeviceId != ID)
            {
                return false;
            }

            // Without at least one runtime there is nowhere to put the logged series, so nothing
            // is cleared.
            if (Firmware == null || Firmware?.Runtimes == null || Firmware?.Runtimes?.Count < 1)
            {
                return false;
            }

            //Clear the data

            //BC-2917. Clearing all data points from one clears them from all of them because they are once instance of the class.
            Factory.Logger.Log("Loading logged data from file into target device: " + Name, LogLevel.Debug);

            // Time points are cleared once, through the first runtime, before each runtime's own
            // series data is cleared.
            Firmware?.Runtimes?.Runtimes?.First()?.LoggedSeries?.ClearAllTimePoints();

            foreach (var runtime in Firmware?.Runtimes?.Runtimes)
            {
                runtime?.LoggedSeries?.ClearData();
            }

            // Each logged series goes to the runtime found by its target id or abbreviation;
            // series with no matching runtime are dropped silently.
            foreach (ILoggingDataSeries logDataSeries in logData.DataSeriesCollection.Values)
            {
                IRuntime runtime = Firmware?.Runtimes?.FindRuntime(logDataSeries.TargetRuntimeId, logDataSeries.TargetRuntimeAbbreviation, false);
                if (runtime != null)
                {
                    runtime?.LoggedSeries?.Load(logDataSeries);
                }
            }

            return true;
        }


        /// <summary>
        /// Returns an empty list, never null, when there is no firmware or no runtimes; runtimes
        /// whose series is null are skipped.
        /// </summary>
        public virtual List<ILoggingDataSeries>? GetLoggingDataSeriesCollection()
        {
            Factory.Logger.Log("Retrieving logged data series collection from device: " + Name, LogLevel.Debug);

            List<ILoggingDataSeries> collection = new List<ILoggingDataSeries>();

            if (Firmware?.Runtimes?.Runtimes != null)
            {
                foreach (var runtime in Firmware?.Runtimes?.Runtimes)
                {
                    if (runtime.LoggedSeries != null)
                    {
                        collection.Add(runtime.LoggedSeries);
                    }
                }
            }

            Factory.Logger.Log($"Collection contains {collection.Count} items.", LogLevel.Debug);

            return collection;
        }

        public void Dispose()
        {
            // `_disposed` makes repeated calls do nothing. Firmware is set to null after disposal
            // so later code sees that it is gone.
            if (!_disposed)
            {
                Factory.Logger.Log("Disposing Device...");
                OnDispose();
                Comms?.DisconnectFromDevice();
                if (Firmware != null)
                {
                    Firmware.Dispose();
                    Firmware = null;
                }

                _disposed = true;
            }
        }

        #endregion
    }
}
