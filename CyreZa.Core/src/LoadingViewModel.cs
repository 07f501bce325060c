/*
 * Does no work: the navigation callbacks are empty, and every navigation request may reuse the
 * instance.
 */
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace CyreZa.Core
{
    public class LoadingViewModel : BindableBase, INavigationAware
    {
        public LoadingViewModel()
        {
        }

        /// <summary>
        /// Returning true lets Prism reuse this instance.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
        }
    }
}
