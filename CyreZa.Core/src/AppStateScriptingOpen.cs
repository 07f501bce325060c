/*
 * Application state while scripting is open: opening it again is refused, and closing scripting
 * moves the application controller to the AllClosed state and reports success.
 */
namespace CyreZa.Core
{
    public class AppStateScriptingOpen : AppStates.AppStateBase, IApplicationState
    {
        #region Implementation of IApplicationState
        public override bool CanOpenScripting => false;
        public override bool CanCloseScripting => true;
        public override bool CloseScripting()
        {
            Factory.AppController.SetAppState(ApplicationStates.AllClosed);
            return true;
        }

        #endregion
    }
}
