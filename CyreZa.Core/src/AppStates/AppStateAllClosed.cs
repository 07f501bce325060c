/*
 * State used when nothing is open. It allows opening a device, a cal file, a log file or CAN
 * Studio, and allows scripting only when AppConfig.ScriptingEnabled is set. Its open methods pass
 * the work to Factory components or ask the controller to switch to the ScriptingOpen state.
 */
namespace CyreZa.Core.AppStates
{
    /// <summary>
    /// State when nothing has been opened
    /// </summary>
    public class AppStateAllClosed : AppStateBase
    {
        #region Overridden properties
        /// <inheritdoc/>
        public override bool CanOpenDevice => true;

        /// <inheritdoc/>
        public override bool CanOpenCalFile => true;

        /// <inheritdoc/>
        public override bool CanOpenLogFile => true;

        /// <inheritdoc/>
        public override bool CanOpenCanStudio => true;

        /// <inheritdoc/>
        public override bool CanOpenScripting => AppConfig.ScriptingEnabled;

        /// <inheritdoc/>
        public override bool CanUploadCalFileToDevice => true;
        #endregion

        /// <inheritdoc/>
        public override bool OpenCalFile(string filePath = null)
        {
            // The file path may be null. It is passed on unchanged, and this method reports true
            // whatever the file component does.
            Factory.Files.OpenCalFile(filePath);
            return true;
        }

        /// <inheritdoc/>
        public override bool OpenDevice()
        {
            return true;
        }
        
        /// <inheritdoc/>
        public override bool OpenCanStudio()
        {
            // The result comes from CAN Studio's own open call, so a failed open reports false.
            return Factory.CanStudio.Open();
        }

        /// <inheritdoc/>
        public override bool OpenScripting()
        {
            // Asks the controller to move to the ScriptingOpen state. The true result is returned
            // without checking that change.
            Factory.AppController.SetAppState(ApplicationStates.ScriptingOpen);
            return true;
        }
    }
}
