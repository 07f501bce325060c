using Prism.Mvvm;
using Prism.Regions;

namespace CyreZa.Core
{
    /// <summary>
    /// Editor of one CAN Studio network, node or signal: the view binds the item's own properties.
    /// </summary>
    public class CanNetworkItemEditViewModel<T> : BindableBase, INavigationAware where T : class, ICanNetworkItem
    {
        private T _item;

        public T Item
        {
            get { return _item; }
            set { SetProperty(ref _item, value); }
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Without an item of this editor's type, the editor shows nothing instead of keeping
            // the previous item.
            navigationContext.Parameters.TryGetValue("NavItem", out ICanNetworkItem navItem);
            Item = navItem as T;
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}
