/*
 * Default behaviour shared by the application states. Every capability flag is false except the
 * log-file ones, and every action returns false unless a state overrides it. The log-file actions
 * are implemented here and each is guarded by its matching Can property, so a subclass that
 * overrides a flag also changes that action's result. States hold no fields of their own and reach
 * shared data only through the static Factory components.
 */
namespace CyreZa.Core.AppStates
{
    /// <summary>
    /// Base application state class
    /// </summary>
    public abstract class AppStateBase : IApplicationState
    {
        #region Implemented properties
        /// <inheritdoc />
        public virtual bool CanOpenDevice => false;

        /// <inheritdoc />
        public virtual bool CanStoreCalToDevice => false;

        /// <inheritdoc />
        public virtual bool CanCloseDevice => false;

        /// <inheritdoc />
        public virtual bool CanUpdateDeviceFirmware => false;

        /// <inheritdoc />
        public virtual bool CanOpenCalFile => false;

        /// <inheritdoc />
        public virtual bool CanSaveCalFile => false;

        /// <inheritdoc />
        public virtual bool CanUploadCalFileToDevice => false;

        /// <inheritdoc />
        public virtual bool CanImportCalModule => false;

        /// <inheritdoc />
        public virtual bool CanCloseCalFile => false;

        /// <inheritdoc />
        public virtual bool CanOpenLogFile => true;

        /// <inheritdoc />
        public virtual bool CanSaveLogFile 
        {
            get
            {
                // Saving is refused while the logger is in any status other than Stopped, such as
                // Recording, Saving or Opening.
                if (Factory.DataLogger.Status != DataLoggingStatus.Stopped)
                {
                    return false;
                }

                // A session that has run for some time can be saved even with no file loaded. For
                // example, SessionCounter 1 and Seconds 12 gives true.
                if (Factory.DataLogger.SessionCounter > 0 && 
                    Factory.DataLogger.Seconds > 0)
                {
                    return true;
                }

                // Otherwise saving needs a loaded log file, so a logger with no session time and
                // nothing loaded gives false.
                return Factory.DataLogger.LoadedLogFile != null;
            }
        }

        /// <inheritdoc />
        public virtual bool CanCloseLogFile => Factory.DataLogger.LoadedLogFile != null;

        /// <inheritdoc />
        public virtual bool CanOpenCanStudio => false;
        
        /// <inheritdoc />
        public virtual bool CanCloseCanStudio => false;

        /// <inheritdoc />
        public virtual bool CanOpenScripting => false;

        /// <inheritdoc />
        public virtual bool CanCloseScripting => false;
        #endregion

        #region Implemented methods
        /// <inheritdoc />
        public virtual bool OpenDevice()
        {
            // The rest are optional
            return false;
        }

        /// <inheritdoc />
        public virtual bool StoreCalToDevice()
        {
            return false;
        }

        /// <inheritdoc />
        public virtual bool CloseDevice(ClosingOptions closingOptions = ClosingOptions.None)
        {
            // Returning false means the action is not available in this state. States that support
            // it override this method.
            return false;
        }

        /// <inheritdoc />
        public virtual bool UpdateDeviceFirmware()
        {
            return false;
        }

        /// <inheritdoc />
        public virtual bool OpenCalFile(string? filePath = null)
        {
            return false;
        }

        /// <inheritdoc />
        public virtual bool SaveCalFile(bool saveAs = false,
            ClosingOptions closingOptions = ClosingOptions.None)
        {
            return false;
        }

        /// <inheritdoc />
        public virtual bool UploadCalFileToDevice(string? filePath = null)
        {
            return false;
        }

        /// <inheritdoc />
        public virtual bool ImportCalModule()
        {
            return false;
        }

        /// <inheritdoc />
        public virtual bool CloseCalFile(ClosingOptions closingOptions = ClosingOptions.None)
        {
            return false;
        }

        /// <inheritdoc />
        public virtual bool OpenLogFile()
        {
            // The check goes through the virtual flag, so a subclass override decides whether the
            // logger is asked to open a file.
            if (!CanOpenLogFile)
            {
                return false;
            }

            Factory.DataLogger.OpenLogFile();
            return true;
        }

        /// <inheritdoc />
        public virtual bool SaveLogFileAs()
        {
            // Uses the same three-way rule as CanSaveLogFile, unless a subclass overrides it:
            // stopped, then either a timed session or a loaded file.
            if (!CanSaveLogFile)
            {
                return false;
            }

            Factory.DataLogger.SaveLogFileAs();
            return true;
        }

        /// <inheritdoc />
        public virtual bool CloseLogFile()
        {
            if (!CanCloseLogFile)
            {
                return false;
            }

            // In this class, the CanCloseLogFile check above has already required LoadedLogFile to
            // be non-null, which is what the null-forgiving operator relies on.
            Factory.DataLogger.CloseLogFile(Factory.DataLogger.LoadedLogFile!);
            return true;
        }

        /// <inheritdoc />
        public virtual bool OpenCanStudio()
        {
            return false;
        }

        /// <inheritdoc />
        public virtual bool CloseCanStudio()
        {
            return false;
        }

        /// <inheritdoc />
        public virtual bool OpenScripting()
        {
            return false;
        }

        /// <inheritdoc />
        public virtual bool CloseScripting()
        {
            return false;
        }
        #endregion
    }
}
