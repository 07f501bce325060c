// Stands in for Prism.Wpf (Prism.Ioc registration helpers): views for navigation and dialogs, written from the callers.
using Prism.Mvvm;

namespace Prism.Ioc
{
    /// <summary>Registers views for region navigation and for the dialog service.</summary>
    public static class IContainerRegistryExtensions
    {
        /// <summary>Registers TView for navigation under name (its type name by default) with TViewModel as its view model.</summary>
        public static void RegisterForNavigation<TView, TViewModel>(this IContainerRegistry containerRegistry, string? name = null)
        {
            RegisterView(containerRegistry, typeof(TView), typeof(TViewModel), name);
        }

        /// <summary>Registers TView as the dialog name (its type name by default) with TViewModel as its view model.</summary>
        public static void RegisterDialog<TView, TViewModel>(this IContainerRegistry containerRegistry, string? name = null)
        {
            RegisterView(containerRegistry, typeof(TView), typeof(TViewModel), name);
        }

        private static void RegisterView(IContainerRegistry containerRegistry, Type viewType, Type viewModelType, string? name)
        {
            ViewModelLocationProvider.Register(viewType.ToString(), viewModelType);
            containerRegistry.Register(typeof(object), viewType, string.IsNullOrEmpty(name) ? viewType.Name : name);
        }
    }
}
