/*
 * Base for tuning pages shown through Prism region navigation. On arrival it reads the navigation
 * item from the "NavItem" parameter, subscribes to device loads, sets the undo context to the
 * item's label and initialises the view. On leaving it removes the device-load handler. Derived
 * pages extend InitView, which runs whenever the navigation item is set and again after each
 * device load, posted to the UI dispatcher.
 */
using System.Windows;
using Prism.Mvvm;
using Prism.Regions;

namespace CyreZa.Core
{
    public abstract class TuningNavBase : BindableBase,
        INavigationAware
    {
        protected ITuningNavigationItem? _masterNavItem;

        public ITuningNavigationItem? MasterNavItem
        {
            get => _masterNavItem;
            // Any assignment, even of the same item, reruns InitView, so OnNavigatedTo initialises
            // the view twice.
            set { SetProperty(ref _masterNavItem, value); InitView(); }
        }

        public virtual string TuningHeader
        { 
            get => _tuningHeader; 
            set => SetProperty(ref _tuningHeader, value);
        }
            

        public string SeparatorWidth { get; set; }

        protected string _tuningHeader = "";
        protected string _helpHeader = "Help";

        protected readonly ApplicationController _appController = Factory.AppController;

        protected TuningNavBase() : base()
        {
            
        }

        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
            _appController.NewDeviceLoaded -= OnNewDeviceLoaded;
        }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The cast throws if the parameter holds something other than an
            // ITuningNavigationItem.
            MasterNavItem = (ITuningNavigationItem)navigationContext.Parameters["NavItem"];
            _appController.NewDeviceLoaded += OnNewDeviceLoaded;
            _appController.UndoManager?.SetContext(MasterNavItem?.Label);
            InitView();
        }

        private void OnNewDeviceLoaded(object? sender, DeviceEventArgs e)
        {
            Factory.RunDispatcherAction(() =>
            {
                InitView();
            });
        }


        /// <summary>
        /// Returning true lets Prism reuse the existing instance for each navigation to this view.
        /// </summary>
        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Overrides call this first so that TuningHeader follows the current item.
        /// </summary>
        public virtual void InitView()
        {
            TuningHeader = MasterNavItem?.Label;
        }
    }
}
