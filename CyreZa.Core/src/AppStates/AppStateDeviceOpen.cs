namespace CyreZa.Core.AppStates
{
    /// <summary>
    /// State when a device is open, either online or offline
    /// </summary>
    public class AppStateDeviceOpen : AppStateBase
    {
        #region Overridden properties
        /// <inheritdoc/>
        public override bool CanOpenDevice => false;

        /// <inheritdoc/>
        public override bool CanCloseDevice => true;

        /// <inheritdoc/>
        public override bool CanSaveCalFile => true;

        /// <inheritdoc/>
        public override bool CanOpenCalFile => false;

        /// <inheritdoc/>
        public override bool CanUploadCalFileToDevice => Factory.AppController.DeviceIsOnline;

        /// <inheritdoc/>
        public override bool CanImportCalModule => true;
        #endregion

        #region Overridden methods
        /// <inheritdoc/>
        public override bool StoreCalToDevice()
        {
            // Storing needs a live connection; in the offline state the call is refused.
            if (!Factory.AppController.DeviceIsOnline)
            {
                return false;
            }

            // If no current device is set, nothing is stored, yet the method still returns true.
            Factory.AppController.CurrentDevice?.Store();
            return true;
        }

        /// <inheritdoc/>
        public override bool CloseDevice(ClosingOptions closingOptions = ClosingOptions.None)
        {
            // No need to do specific actions per device here, main device code handles it
            Factory.Files.CloseCalFile(closingOptions);
            return true;
        }

        /// <inheritdoc/>
        public override bool OpenCalFile(string? filePath = null)
        {
            // Cannot open cal file while device is open! Must be offline.
            return false;
        }
        
        /// <inheritdoc/>
        public override bool ImportCalModule()
        {
            return Factory.Files.ImportCalModuleFile();
        }

        /// <inheritdoc/>
        public override bool SaveCalFile(bool saveAs = false,
            ClosingOptions closingOptions = ClosingOptions.None)
        {
            Factory.Files.SaveCalFile(saveAs, closingOptions);
            return true;
        }

        /// <inheritdoc/>
        public override bool UploadCalFileToDevice(string? filePath = null)
        {
            // Uploading needs the device to be online, as enforced by CanUploadCalFileToDevice.
            if (!CanUploadCalFileToDevice)
            {
                return false;
            }

            Factory.Files.UploadCalFile(filePath);
            return true;
        }
        #endregion Overridden methods
    }
}
