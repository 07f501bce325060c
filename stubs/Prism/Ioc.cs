// Stands in for Prism (Prism.Ioc): the container abstractions, written from the callers.
namespace Prism.Ioc
{
    /// <summary>Resolves instances from the application's container.</summary>
    public interface IContainerProvider
    {
        /// <summary>Resolves an instance of the type (constructor injection; unregistered concrete classes are built).</summary>
        object Resolve(Type type);

        /// <summary>Resolves the instance registered for the type under the name.</summary>
        object Resolve(Type type, string name);
    }

    /// <summary>Registers types with the application's container.</summary>
    public interface IContainerRegistry
    {
        /// <summary>Registers an existing instance for the type.</summary>
        IContainerRegistry RegisterInstance(Type type, object instance);

        /// <summary>Maps from to to, one shared instance.</summary>
        IContainerRegistry RegisterSingleton(Type from, Type to);

        /// <summary>Maps from to to under a name, a new instance on every resolve.</summary>
        IContainerRegistry Register(Type from, Type to, string name);

        /// <summary>Tells whether the type is registered under the name.</summary>
        bool IsRegistered(Type type, string name);
    }

    /// <summary>A container that both registers and resolves.</summary>
    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
    }

    /// <summary>Generic helpers over IContainerProvider.</summary>
    public static class IContainerProviderExtensions
    {
        /// <summary>Resolves an instance of T.</summary>
        public static T Resolve<T>(this IContainerProvider provider)
        {
            return (T)provider.Resolve(typeof(T));
        }
    }
}
