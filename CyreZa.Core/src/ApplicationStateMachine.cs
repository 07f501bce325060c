/*
 * Keeps the application's current mode and hands each capability query and action to the
 * IApplicationState object for that mode. The single instance starts in AllClosed, and SetState is
 * the only way to move between modes: it raises StateChanging, whose handlers can cancel, before
 * the switch and StateChanged after it. The current state object is looked up by the enum's
 * numeric value, so the array built in the constructor must list states in the same order as
 * ApplicationStates.
 */
using Valvario.CAN;
using Valvario.Common;
using CyreZa.Core.AppStates;
using Prism.Services.Dialogs;
using System;
using System.Windows.Threading;

namespace CyreZa.Core
{
    public class ApplicationStateMachine
    {
        private static readonly ApplicationStateMachine _instance = new ApplicationStateMachine();

        public event EventHandler<AppStateEventArgs> StateChanging;
        public event EventHandler<AppStateEventArgs> StateChanged;

        /// <summary>
        /// Indexed by (int)ApplicationStates; a new state needs its object at the matching
        /// position.
        /// </summary>
        private readonly IApplicationState[] _appStatesCollection;
        public ApplicationStates CurrentState { get => _currentState; }
        public bool CanOpenDevice { get => _currentAppState.CanOpenDevice; }
        public bool CanCloseDevice { get => _currentAppState.CanCloseDevice; }
        public bool CanUpdateDeviceFirmware { get => _currentAppState.CanUpdateDeviceFirmware; }
        public bool CanOpenCalFile { get => _currentAppState.CanOpenCalFile; }
        public bool CanSaveCalFile { get => _currentAppState.CanSaveCalFile; }
        public bool CanUploadCalFileToDevice { get => _currentAppState.CanUploadCalFileToDevice; }
        public bool CanImportCalModule { get => _currentAppState.CanImportCalModule; }
        public bool CanCloseCalFile { get => _currentAppState.CanCloseCalFile; }
        public bool CanOpenLogFile { get => _currentAppState.CanOpenLogFile; }
        public bool CanSaveLogFile { get => _currentAppState.CanSaveLogFile; }
        public bool CanCloseLogFile { get => _currentAppState.CanCloseLogFile; }
        public bool CanOpenCanStudio { get => _currentAppState.CanOpenCanStudio; }
        public bool CanCloseCanStudio { get => _currentAppState.CanCloseCanStudio; }
        public bool CanOpenScripting { get => _currentAppState.CanOpenScripting; }
        public bool CanCloseScripting { get => _currentAppState.CanCloseScripting; }
        private ApplicationStates _currentState;
        /// <summary>
        /// Always the _appStatesCollection entry for _currentState; SetState changes both fields
        /// together.
        /// </summary>
        private IApplicationState _currentAppState;

        private ApplicationStateMachine()
        {
            _appStatesCollection = new IApplicationState[] { new AppStateAllClosed(), new AppStateDeviceOpen(),
                new AppStateCalFileOpen(), new AppStateLogFileOpen(), new AppStatesCanStudioOpen(), new AppStateScriptingOpen()};
            _currentState = ApplicationStates.AllClosed;
            _currentAppState = _appStatesCollection[(int)_currentState];
        }
        public static ApplicationStateMachine GetInstance()
        {
            return _instance;
        }
        /// <summary>
        /// Returns false for a repeat of the current state other than AllClosed, which may be
        /// entered again, for a cancel from StateChanging, and for LogFileOpen from any state but
        /// AllClosed. For example, DeviceOpen to LogFileOpen is refused after StateChanging has
        /// already been raised, so Changing handlers can see a transition that never takes place.
        /// </summary>
        public bool SetState(ApplicationStates newState)
        {
            if (_currentState == newState && newState != ApplicationStates.AllClosed)
                return false;

            AppStateEventArgs args = new AppStateEventArgs(_currentState, newState);
            StateChanging?.Invoke(this, args);

            if (args.Cancel == true)
                return false;

            bool allowed = false;

            if (newState == ApplicationStates.LogFileOpen && _currentState == ApplicationStates.AllClosed)
                allowed = true;
            else if (newState != ApplicationStates.LogFileOpen)
                allowed = true;

            // Gracefully close the runtimes dialog and the waiting dialog if it is open
            if (allowed)
            {
                // Closing the dialogs is handed to the dispatcher, while the state fields below
                // are updated within this call.
                Factory.RunDispatcherAction(() =>
                {
                    Factory.Dialogs.CloseRuntimesDialog();
                    Factory.Dialogs.CloseWaitingDialog("", ButtonResult.OK);
                });

                // args2 captures the old state before _currentState is overwritten, so
                // StateChanged handlers receive the state being left as well as the new one.
                AppStateEventArgs args2 = new AppStateEventArgs(_currentState, newState);
                _currentState = newState;
                _currentAppState = _appStatesCollection[(int)newState];
                StateChanged?.Invoke(this, args2);
            }
            return allowed;
        }
        /// <summary>
        /// Each action from here on forwards to the current state object, so whether it does
        /// anything, and what it returns, depends on the state in force.
        /// </summary>
        public bool OpenDevice()
        {
            return _currentAppState.OpenDevice();
        }
        public bool CloseDevice()
        {
            return _currentAppState.CloseDevice();
        }
        public bool UpdateDeviceFirmware()
        {
            return _currentAppState.UpdateDeviceFirmware();
        }
        public bool StoreCalToDevice()
        {
            return _currentAppState.StoreCalToDevice();
        }
        public bool OpenCalFile()
        {
            return _currentAppState.OpenCalFile();
        }
        public bool SaveCalFile(bool saveAs = false, ClosingOptions closingOptions = ClosingOptions.None)
        {
            return _currentAppState.SaveCalFile(saveAs, closingOptions);
        }
        public bool UploadCalFileToDevice(string filePath = null)
        {
            return _currentAppState.UploadCalFileToDevice(filePath);
        }
        public bool ImportCalModule()
        {
            return _currentAppState.ImportCalModule();
        }
        public bool CloseCalFile(ClosingOptions closingOptions = ClosingOptions.None)
        {
            return _currentAppState.CloseCalFile(closingOptions);
        }
        public bool OpenLogFile()
        {
            return _currentAppState.OpenLogFile();
        }
        public bool SaveLogFileAs()
        {
            return _currentAppState.SaveLogFileAs();
        }
        public bool CloseLogFile()
        {
            return _currentAppState.CloseLogFile();
        }
        public bool OpenCanStudio()
        {
            return _currentAppState.OpenCanStudio();
        }
        public bool CloseCanStudio()
        {
            return _currentAppState.CloseCanStudio();
        }
        public bool OpenScripting()
        {
            return _currentAppState.OpenScripting();
        }
        public bool CloseScripting()
        {
            return _currentAppState.CloseScripting();
        }
    }
}
