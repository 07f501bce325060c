/*
 * Drives the main window's optional panels from navigation parameters. OnNavigatedTo reads the
 * flags and the tab index, then assigns the flags through their properties. Setting tuning, CAN
 * studio or logging to true navigates its region to the matching view. The runtime list and
 * logging manager regions are navigated on every visit. OnNavigatedFrom removes some of the
 * regions again.
 */
using Valvario.Common;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System.Windows;

namespace CyreZa.Core
{
    public class MainWindowViewModel : BindableBase, INavigationAware
    {
        private readonly IRegionManager _regionManager;
        bool _tuningIsVisible;
        bool _scriptingIsVisible;
        bool _canStudioIsVisible;
        bool _loggingIsVisible;
        int _selectedTabIndex;

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set => SetProperty(ref _selectedTabIndex, value);
        }
        public bool TuningIsVisible // Loads the tuning view when shown
        {
            get => _tuningIsVisible;
            set
            {
                // Navigation happens on every assignment of true, even when the value did not
                // change, because the result of SetProperty is not checked.
                SetProperty(ref _tuningIsVisible, value);
                if (_tuningIsVisible)
                {
                    _regionManager.RequestNavigate("RegionTuningView","TuningView");
                }
            }
        }
        /// <summary>
        /// Unlike the other panels, this flag only raises a change notification and loads no view.
        /// </summary>
        public bool ScriptingIsVisible
        {
            get => _scriptingIsVisible;
            set => SetProperty(ref _scriptingIsVisible, value);
        }
        public bool CANStudioIsVisible // Loads the CAN studio view when shown
        {
            get => _canStudioIsVisible;
            set
            {
                SetProperty(ref _canStudioIsVisible, value);
                if (_canStudioIsVisible)
                {
                    _regionManager.RequestNavigate("RegionCANStudio","CANStudioView");
                }
            }
        }
        public bool LoggingIsVisible // Loads the logging view when shown
        {
            get => _loggingIsVisible;
            set
            {
                SetProperty(ref _loggingIsVisible, value);
                if (_loggingIsVisible)
                {
                    _regionManager.RequestNavigate("RegionLoggingMain","LoggingMainView");
                }
            }
        }

        public MainWindowViewModel(IRegionManager regionManager)
        {
            _regionManager = regionManager;
        }

        public void LoggingLoaded(NavigationResult result)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            Factory.Logger.Log("Navigated To: Main Window.");

            // Retreive nav params
            var showTuning = navigationContext.Parameters.GetValue<bool>("ShowTuning");
            var showScripting = navigationContext.Parameters.GetValue<bool>("ShowScripting");
            var showCANStudio = navigationContext.Parameters.GetValue<bool>("ShowCANStudio");
            var showLogging = navigationContext.Parameters.GetValue<bool>("ShowLogging");
            // A negative index is not applied; the check follows below.
            var tabIndex = navigationContext.Parameters.GetValue<int>("ActiveTabIndex");

            // Set the flags
            TuningIsVisible = showTuning;
            // Assigning the flags through the properties triggers the region navigations for the
            // panels that are set to true.
            ScriptingIsVisible = showScripting;
            CANStudioIsVisible = showCANStudio;
            LoggingIsVisible = showLogging;

            // Load the runtime list FAST version. We'll need everything.
            _regionManager.RequestNavigate("RegionRuntimeList","RuntimeListFastView");

            // Load the logging manager view
            _regionManager.RequestNavigate("RegionLoggingManager","LoggingManagerView");

            // Set the tab index over the page. Careful with negatives, they can cause a crash
            if (tabIndex >= 0)
                SelectedTabIndex = tabIndex;
        }
        /// <summary>
        /// Returning true lets Prism reuse this instance for later navigations.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // We would like to remove the views referenced by the RegionManager's DataHolder, thus releasing resources
            _regionManager.Regions.Remove("RegionTuningView");
            // Only the tuning, runtime list and logging main regions are removed; the CAN studio
            // and logging manager regions stay registered.
            _regionManager.Regions.Remove("RegionRuntimeList");
            _regionManager.Regions.Remove("RegionLoggingMain");
            Factory.Logger.Log("Navigated From: Main Window.");
        }

    }
}
