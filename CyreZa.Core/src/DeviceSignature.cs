/*
 * Ties a device type to its constants, a description, a connection type and a device instance.
 * GetFirmwareFiles lists firmware files for the device by scanning the firmware folder under the
 * device's root path for the firmware extension and wrapping each match in a FirmwareFile.
 */
using Valvario.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyreZa.Core
{
    public class DeviceSignature : IDeviceSignature
    {
        public DeviceTypes DeviceType { get; set; }
        public DeviceConstants? Constants { get; set; }
        /// <summary>
        /// Constants must be set before this is read.
        /// </summary>
        public string? Name => Constants!.Name;
        public string? Description { get; set; }

        public ConnectionTypes ConnectionType { get; set; }

        public IValvarioDevice? Device { get; set; }

        public DeviceSignature()
        {
        }

        public List<IFirmwareFile> GetFirmwareFiles()
        {
            var files = new List<IFirmwareFile>();

            // Built from the application base directory and the root path, for example
            // <base>\device\abc\firmware for RootPath "abc".
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\device\\" + Constants!.RootPath + "\\firmware";
            string ext = "." + Constants.FirmwareExtension;

            // A missing folder yields an empty list rather than an error.
            if (!Directory.Exists(path))
                return files;

            foreach (string file in Directory.GetFiles(path))
            {
                // Matches the extension anywhere in the full path, not only at its end; only the
                // folder's top level is scanned.
                if (file.Contains(ext))
                {
                    var firmareFile = new FirmwareFile(Constants.Name, Constants.Abbreviation, Constants.FirmwareExtension, file);
                    files.Add(firmareFile);
                }
            }
            return files;
        }
    }
}
