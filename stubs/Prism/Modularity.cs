// Stands in for Prism (Prism.Modularity): modules and the module catalog, written from the callers.
using Prism.Ioc;

namespace Prism.Modularity
{
    /// <summary>A module: registers its types, then initialises once all are registered.</summary>
    public interface IModule
    {
        /// <summary>Registers the module's types.</summary>
        void RegisterTypes(IContainerRegistry containerRegistry);

        /// <summary>Initialises the module.</summary>
        void OnInitialized(IContainerProvider containerProvider);
    }

    /// <summary>The list of modules the application loads.</summary>
    public interface IModuleCatalog
    {
        /// <summary>Adds a module type.</summary>
        IModuleCatalog AddModule(Type moduleType);
    }

    /// <summary>The module catalog.</summary>
    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<Type> _modules = new();

        /// <summary>The module types, in the order they were added.</summary>
        public IEnumerable<Type> Modules => _modules;

        /// <inheritdoc/>
        public IModuleCatalog AddModule(Type moduleType)
        {
            if (!typeof(IModule).IsAssignableFrom(moduleType))
            {
                throw new ArgumentException($"{moduleType} does not implement IModule.", nameof(moduleType));
            }
            _modules.Add(moduleType);
            return this;
        }
    }

    /// <summary>Generic helpers over IModuleCatalog.</summary>
    public static class ModuleCatalogExtensions
    {
        /// <summary>Adds the module type T.</summary>
        public static IModuleCatalog AddModule<T>(this IModuleCatalog catalog) where T : IModule
        {
            return catalog.AddModule(typeof(T));
        }
    }
}
