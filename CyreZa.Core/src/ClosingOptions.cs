namespace CyreZa.Core
{
    /// <summary>
    /// Calibration file closing options
    /// </summary>
    [Flags]
    public enum ClosingOptions
    {
        /// <summary>
        /// No option, normal close
        /// </summary>
        None = 0,

        /// <summary>
        /// Skip save step
        /// </summary>
        SkipSave = 1,

        /// <summary>
        /// Only close file, nothing to do with app
        /// </summary>
        CloseFile = 2,

        /// <summary>
        /// Close the whole app
        /// </summary>
        CloseApp = 4
    }
}
