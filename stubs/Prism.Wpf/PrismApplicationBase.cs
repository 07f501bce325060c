// Stands in for Prism.Wpf (Prism.PrismApplicationBase): the start-up sequence of a Prism application, written
// from the overrides in App.
using System.Windows;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Prism
{
    /// <summary>
    /// Application base: on start-up builds the container, registers the framework and application types, loads the
    /// module catalog, creates and shows the shell.
    /// </summary>
    public abstract class PrismApplicationBase : Application
    {
        private IContainerExtension? _containerExtension;

        /// <summary>The application's container.</summary>
        public IContainerProvider Container => _containerExtension!;

        /// <summary>Creates the container.</summary>
        protected abstract IContainerExtension CreateContainerExtension();

        /// <summary>Creates the main window.</summary>
        protected abstract Window CreateShell();

        /// <summary>Registers the application's types (nothing by default).</summary>
        protected virtual void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }

        /// <summary>Makes view models come from the container.</summary>
        protected virtual void ConfigureViewModelLocator()
        {
            ViewModelLocationProvider.SetDefaultViewModelFactory(type => Container.Resolve(type));
        }

        /// <summary>Adds the application's modules to the catalog (none by default).</summary>
        protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
        }

        /// <summary>Configures the region behaviours (the stand-in's regions have theirs built in).</summary>
        protected virtual void ConfigureDefaultRegionBehaviors(IRegionBehaviorFactory regionBehaviors)
        {
        }

        /// <summary>Runs the start-up sequence and shows the shell.</summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            ConfigureViewModelLocator();
            _containerExtension = CreateContainerExtension();
            var moduleCatalog = new ModuleCatalog();
            _containerExtension.RegisterInstance(typeof(IContainerExtension), _containerExtension);
            _containerExtension.RegisterInstance(typeof(IContainerProvider), _containerExtension);
            _containerExtension.RegisterInstance(typeof(IContainerRegistry), _containerExtension);
            _containerExtension.RegisterInstance(typeof(IModuleCatalog), moduleCatalog);
            _containerExtension.RegisterSingleton(typeof(IRegionManager), typeof(RegionManager));
            _containerExtension.RegisterSingleton(typeof(IRegionBehaviorFactory), typeof(RegionBehaviorFactory));
            _containerExtension.RegisterSingleton(typeof(IDialogService), typeof(DialogService));
            RegisterTypes(_containerExtension);

            ConfigureModuleCatalog(moduleCatalog);
            ConfigureDefaultRegionBehaviors(Container.Resolve<IRegionBehaviorFactory>());
            Container.Resolve<IRegionManager>();

            var shell = CreateShell();
            ViewModelLocator.AutowireViewModel(shell);
            MainWindow = shell;

            foreach (var moduleType in moduleCatalog.Modules)
            {
                var module = (IModule)Container.Resolve(moduleType);
                module.RegisterTypes(_containerExtension);
                module.OnInitialized(Container);
            }

            shell?.Show();
        }
    }
}
