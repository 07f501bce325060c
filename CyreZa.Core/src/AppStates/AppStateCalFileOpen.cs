/*
 * State used when a cal file is open without a device. It allows opening another cal file, saving,
 * closing and importing a cal module, and passes each of these to Factory.Files. Open, save and
 * close report true whatever Factory.Files does, while import returns the file component's own
 * result.
 */
namespace CyreZa.Core.AppStates
{
    /// <summary>
    /// State when a cal file is open (not connected to a device)
    /// </summary>
    public class AppStateCalFileOpen : AppStateBase
    {
        /// <inheritdoc/>
        public override bool CanOpenCalFile => true;

        /// <inheritdoc/>
        public override bool CanSaveCalFile => true;

        /// <inheritdoc/>
        public override bool CanCloseCalFile => true;

        /// <inheritdoc/>
        public override bool CanImportCalModule => true;

        /// <inheritdoc/>
        public override bool OpenCalFile(string? filePath = null)
        {
            Factory.Files.OpenCalFile(filePath);
            return true;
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
        public override bool CloseCalFile(ClosingOptions closingOptions = ClosingOptions.None)
        {
            // Closing options pass through unchanged, so flags such as SkipSave or CloseApp reach
            // the file component.
            Factory.Files.CloseCalFile(closingOptions);
            return true;
        }
    }
}
