/*
 * Holds the set of user devices behind a single lock, loads one device per matching file from the
 * configured user device directory, and saves them all back to it. Every access to the list is
 * made under _devicesLock, and callers that enumerate get a copy. Duplicates are detected through
 * UserDevice.Equals, so a second device with an existing name is not added.
 */
using System.Collections.Generic;
using System.Linq;
using Valvario.Common;

namespace CyreZa.Core
{
    public class UserDeviceCollection
    {
        #region Properties

        /// <summary>
        /// A copy taken under the lock, so enumerating it while another thread adds or removes
        /// devices cannot throw.
        /// </summary>
        public IReadOnlyCollection<UserDevice> UserDevices { get { lock (_devicesLock) return _userDevices.ToArray(); } }

        #endregion // Properties

        #region Fields

        private readonly object _devicesLock = new object();
        private readonly List<UserDevice> _userDevices = new List<UserDevice>();

        #endregion // Fields

        #region Constructors

        #endregion // Constructors

        #region Public Methods
        public bool AddUserDevice(UserDevice device)
        {
            lock (_devicesLock)
            {
                bool result = false;

                // Contains compares by Name, so adding a device whose name is already present
                // returns false and leaves the existing one in place.
                if (!_userDevices.Contains(device))
                {
                    _userDevices.Add(device);
                    result = true;
                }

                return result;
            }
        }

        public bool DeleteUserDevice(UserDevice device)
        {
            lock (_devicesLock)
            {
                bool result;

                result = _userDevices.Remove(device);
                return result;
            }
        }

        public UserDevice FindUserDevice(string name)
        {
            lock (_devicesLock)
            {
                UserDevice result = null;
                // Returns the first exact, case-sensitive name match, or null when none exists.
                result = _userDevices.Find((UserDevice d) => { return d.Name == name; });
                return result;
            }
        }

        public string[] GetUserDeviceList()
        {
            string[] result;

            lock (_devicesLock)
            {
                result = new string[_userDevices.Count];
                for (int i = 0; i < result.Length; i++)
                    result[i] = _userDevices[i].Name;
            }
            // Sorting happens on the private copy after the lock is released, so the stored order
            // is unchanged.
            System.Array.Sort(result);
            return result;
        }

        public void LoadDevices()
        {
            Factory.Logger.Log("Loading user devices...", LogLevel.Informative);

            var fileHandler = Factory.Files;
            var userDeviceFile = fileHandler.UserDeviceFile;

            string directory = fileHandler.UserDeviceFile.InitialDirectory;

            if (!System.IO.Directory.Exists(directory))
            {
                Factory.Logger.Log("User devices directory does not exist.", LogLevel.Error);
                return;
            }

            foreach (string path in System.IO.Directory.GetFiles(directory))
            {
                string filepath = fileHandler.NormalisePath(path);

                // The extension check is an exact, case-sensitive string match against the
                // configured extension with a leading dot.
                if (System.IO.Path.GetExtension(filepath) == "." + userDeviceFile.ExtensionWithoutDot)
                {
                    string deviceName = System.IO.Path.GetFileNameWithoutExtension(filepath);
                    // The file name without extension becomes the device name, and the constructor
                    // loads its runtimes; load errors are logged inside UserDevice, so a bad file
                    // still yields a device.
                    var newDevice = new UserDevice(deviceName, filepath);

                    if (newDevice != null)
                        AddUserDevice(newDevice);
                }
            }

            Factory.Logger.Log("User devices loaded.", LogLevel.Debug);
        }

        public void SaveDevices()
        {
            var fileHandler = Factory.Files;
            var userDeviceFile = fileHandler.UserDeviceFile;

            string directory = fileHandler.NormalisePath(fileHandler.UserDeviceFile.InitialDirectory);

            UserDevice[] devices;
            // Devices are copied under the lock and saved outside it, so file writes never hold
            // the lock.
            lock (_devicesLock)
                devices = _userDevices.ToArray();

            foreach (var device in devices)
                device.SaveDeviceToFile(directory);
        }

        #endregion
    }
}
