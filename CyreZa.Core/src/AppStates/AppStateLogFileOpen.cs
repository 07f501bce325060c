namespace CyreZa.Core.AppStates
{
    /// <summary>
    /// State when a log file is open
    /// </summary>
    public class AppStateLogFileOpen : AppStateBase
    {
        /// <inheritdoc/>
        public override bool CanOpenLogFile => true;
    }
}
