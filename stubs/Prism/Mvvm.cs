// Stands in for Prism (Prism.Mvvm): BindableBase and ViewModelLocationProvider, written from the callers.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Prism.Mvvm
{
    /// <summary>Base class for objects that notify their property changes.</summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        /// <summary>Raised when a property value changes.</summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Stores the value and raises PropertyChanged when it differs from the current one.</summary>
        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        /// <summary>Raises PropertyChanged for the named property (the caller when no name is given).</summary>
        protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>Finds and creates the view model of a view.</summary>
    public static class ViewModelLocationProvider
    {
        private static readonly Dictionary<string, Type> _registered = new();
        private static Func<Type, object> _viewModelFactory = type => Activator.CreateInstance(type)!;
        private static Func<Type, Type?> _viewTypeToViewModelType = DefaultViewTypeToViewModelType;

        /// <summary>Sets how a view model type is turned into an instance (the application points it at its container).</summary>
        public static void SetDefaultViewModelFactory(Func<Type, object> viewModelFactory)
        {
            _viewModelFactory = viewModelFactory;
        }

        /// <summary>Sets the naming rule that maps a view type to its view model type.</summary>
        public static void SetDefaultViewTypeToViewModelTypeResolver(Func<Type, Type?> viewTypeToViewModelTypeResolver)
        {
            _viewTypeToViewModelType = viewTypeToViewModelTypeResolver;
        }

        /// <summary>Ties a view type (by its full name) to a view model type, ahead of the naming rule.</summary>
        public static void Register(string viewTypeName, Type viewModelType)
        {
            _registered[viewTypeName] = viewModelType;
        }

        /// <summary>Gives the view model type of a view type, or null when there is none.</summary>
        public static Type? GetViewModelType(Type viewType)
        {
            return _registered.TryGetValue(viewType.ToString(), out var vmType) ? vmType : _viewTypeToViewModelType(viewType);
        }

        /// <summary>Creates the view model of the view and hands both to setDataContext; does nothing when the view has no view model.</summary>
        public static void AutoWireViewModelChanged(object view, Action<object, object> setDataContext)
        {
            var vmType = GetViewModelType(view.GetType());
            if (vmType != null)
            {
                setDataContext(view, _viewModelFactory(vmType));
            }
        }

        private static Type? DefaultViewTypeToViewModelType(Type viewType)
        {
            var viewName = viewType.FullName!.Replace(".Views.", ".ViewModels.");
            var suffix = viewName.EndsWith("View") ? "Model" : "ViewModel";
            return Type.GetType($"{viewName}{suffix}, {viewType.Assembly.FullName}");
        }
    }
}
