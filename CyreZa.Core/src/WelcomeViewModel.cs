using Prism.Mvvm;
using Prism.Ioc;
using Prism.Regions;
using System;
using System.Linq;

namespace CyreZa.Core
{
	/// <summary>
	/// View model for the Welcome to the application view
	/// </summary>
    public class WelcomeViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Set once in the constructor and not read by any member of this class.
        /// </summary>
        private IRegionManager _regionManager;
        public Object CompanyLogoImage
        {
            // Read on every binding evaluation; no value is cached here.
            get => Resources.Images.valvario_logo_grey;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="regionManager">IRegionManager interface is used to manage the regions defined in the shell.</param>
        public WelcomeViewModel(IRegionManager regionManager)
        {
            _regionManager = regionManager;
        }

        /// <summary>
        /// Called when navigation to this view is being navigated.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Only logs the transition; no navigation parameters are read.
            Factory.Logger.Log("Navigated To: Welcome View.", Valvario.Common.LogLevel.Informative);
        }

        /// <summary>
        /// Determines if this view should handle the navigation.
        /// </summary>
        /// <returns>Returns true if this view is the target of the navigation.</returns>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Always true, so navigating to this view reuses the existing instance instead of
            // creating another.
            return true;
        }

        /// <summary>
        /// Called when this view is navigated away from.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Logs only; nothing is saved or released on leaving.
            Factory.Logger.Log("Navigated From: Welcome View.", Valvario.Common.LogLevel.Informative);
        }
    }
}
