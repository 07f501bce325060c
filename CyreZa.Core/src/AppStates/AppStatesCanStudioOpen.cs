/*
 * State used while CAN Studio is open. Beyond the base log-file actions it allows only closing CAN
 * Studio, and that result comes from Factory.CanStudio.Close.
 */
namespace CyreZa.Core.AppStates
{
    /// <summary>
    /// State when CAN Studio is open
    /// </summary>
    public class AppStatesCanStudioOpen : AppStateBase
    {
        #region Overridden properties
        /// <inheritdoc/>
        public override bool CanOpenCalFile => false;

        /// <inheritdoc/>
        public override bool CanOpenCanStudio => false;

        /// <inheritdoc/>
        public override bool CanCloseCanStudio => true;
        #endregion

        #region Overridden methods
        /// <inheritdoc/>
        public override bool CloseCanStudio()
        {
            return Factory.CanStudio.Close();
        }
        #endregion
    }
}
