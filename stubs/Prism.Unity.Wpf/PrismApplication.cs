// Stands in for Prism.Unity.Wpf (Prism.Unity): PrismApplication over the real Unity container, written from App.
using System.Windows.Markup;
using Prism.Ioc;
using Unity;
using Unity.Lifetime;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Unity")]

namespace Prism.Unity
{
    /// <summary>A Prism application whose container is Unity.</summary>
    public abstract class PrismApplication : PrismApplicationBase
    {
        /// <inheritdoc/>
        protected override IContainerExtension CreateContainerExtension()
        {
            return new UnityContainerExtension(new UnityContainer());
        }
    }

    /// <summary>IContainerRegistry and IContainerProvider over a Unity container.</summary>
    public class UnityContainerExtension : IContainerExtension
    {
        /// <summary>Wraps the Unity container.</summary>
        public UnityContainerExtension(IUnityContainer container)
        {
            Instance = container;
        }

        /// <summary>The Unity container.</summary>
        public IUnityContainer Instance { get; }

        /// <inheritdoc/>
        public object Resolve(Type type) => Instance.Resolve(type, null);

        /// <inheritdoc/>
        public object Resolve(Type type, string name) => Instance.Resolve(type, name);

        /// <inheritdoc/>
        public IContainerRegistry RegisterInstance(Type type, object instance)
        {
            Instance.RegisterInstance(type, null, instance, new ContainerControlledLifetimeManager());
            return this;
        }

        /// <inheritdoc/>
        public IContainerRegistry RegisterSingleton(Type from, Type to)
        {
            Instance.RegisterType(from, to, null, new ContainerControlledLifetimeManager());
            return this;
        }

        /// <inheritdoc/>
        public IContainerRegistry Register(Type from, Type to, string name)
        {
            Instance.RegisterType(from, to, name, null);
            return this;
        }

        /// <inheritdoc/>
        public bool IsRegistered(Type type, string name) => Instance.IsRegistered(type, name);
    }
}
