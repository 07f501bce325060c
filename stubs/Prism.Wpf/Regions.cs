// Stands in for Prism.Wpf (Prism.Regions): named regions declared in XAML, views registered with them and
// navigation between views, written from the callers.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Regions
{
    /// <summary>Parameters handed to the navigation target.</summary>
    public class NavigationParameters : ParametersBase
    {
    }

    /// <summary>What a navigation is about: its target and parameters.</summary>
    public class NavigationContext
    {
        /// <summary>Creates the context of a navigation to target.</summary>
        public NavigationContext(string target, NavigationParameters? parameters)
        {
            Parameters = parameters ?? new NavigationParameters();
        }

        /// <summary>The navigation parameters.</summary>
        public NavigationParameters Parameters { get; }
    }

    /// <summary>The outcome of a navigation; the callers' callbacks read nothing from it.</summary>
    public class NavigationResult
    {
    }

    /// <summary>A view or view model that takes part in navigation.</summary>
    public interface INavigationAware
    {
        /// <summary>Called when the view has been navigated to.</summary>
        void OnNavigatedTo(NavigationContext navigationContext);

        /// <summary>Tells whether this existing view serves the navigation (it is then reused).</summary>
        bool IsNavigationTarget(NavigationContext navigationContext);

        /// <summary>Called when the view is navigated away from.</summary>
        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    /// <summary>Catalogue of region behaviours; the stand-in's regions have theirs built in.</summary>
    public interface IRegionBehaviorFactory
    {
    }

    /// <summary>The region behaviour catalogue.</summary>
    public class RegionBehaviorFactory : IRegionBehaviorFactory
    {
    }

    /// <summary>A named place in a view (a ContentControl or ItemsControl) that holds views.</summary>
    public class Region
    {
        private readonly List<object> _views = new();

        /// <summary>Creates the region over its host control.</summary>
        public Region(string name, DependencyObject host)
        {
            Name = name;
            Host = host;
        }

        /// <summary>The region's name.</summary>
        public string Name { get; }

        /// <summary>The control that shows the region's views.</summary>
        public DependencyObject Host { get; }

        /// <summary>The views in the region.</summary>
        public IReadOnlyList<object> Views => _views;

        /// <summary>The view shown (a ContentControl region shows one).</summary>
        public object? ActiveView { get; private set; }

        /// <summary>Adds a view; the first view added to an empty region is shown.</summary>
        public void Add(object view)
        {
            _views.Add(view);
            if (Host is ItemsControl items)
            {
                items.Items.Add(view);
            }
            if (ActiveView == null)
            {
                Activate(view);
            }
        }

        /// <summary>Shows the view.</summary>
        public void Activate(object view)
        {
            ActiveView = view;
            if (Host is ContentControl content)
            {
                content.Content = view;
            }
            else if (Host is Selector selector)
            {
                selector.SelectedItem = view;
            }
        }
    }

    /// <summary>The regions of a region manager.</summary>
    public interface IRegionCollection
    {
        /// <summary>Removes the region with the name; false when there is none.</summary>
        bool Remove(string regionName);
    }

    /// <summary>Keeps the regions and navigates views into them.</summary>
    public interface IRegionManager
    {
        /// <summary>The regions.</summary>
        IRegionCollection Regions { get; }

        /// <summary>Puts a view of the type into the region now if it exists, and whenever a region of that name appears.</summary>
        IRegionManager RegisterViewWithRegion(string regionName, Type viewType);

        /// <summary>Navigates the region to the view registered under target.</summary>
        void RequestNavigate(string regionName, string target);

        /// <summary>Navigates the region to the view registered under target, with parameters.</summary>
        void RequestNavigate(string regionName, string target, NavigationParameters navigationParameters);

        /// <summary>Navigates the region to the view registered under target, with parameters, and reports the result.</summary>
        void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
    }

    /// <summary>The region manager; regions are declared in XAML with the RegionName attached property.</summary>
    public class RegionManager : IRegionManager
    {
        /// <summary>The name of the region the ContentControl/ItemsControl hosts.</summary>
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        private static readonly List<(string Name, DependencyObject Host)> _pendingHosts = new();
        private static RegionManager? _current;

        private readonly IContainerExtension _container;
        private readonly RegionCollection _regions = new();
        private readonly Dictionary<string, WeakReference<DependencyObject>> _hosts = new();
        private readonly List<(string RegionName, Type ViewType)> _registeredViews = new();

        /// <summary>Creates the application's region manager; regions declared from now on are added to it.</summary>
        public RegionManager(IContainerExtension container)
        {
            _container = container;
            _current = this;
            foreach (var (name, host) in _pendingHosts)
            {
                AddRegion(name, host);
            }
            _pendingHosts.Clear();
        }

        /// <summary>Sets the region name of a host.</summary>
        public static void SetRegionName(DependencyObject host, string value) => host.SetValue(RegionNameProperty, value);

        /// <inheritdoc/>
        public IRegionCollection Regions => _regions;

        /// <inheritdoc/>
        public IRegionManager RegisterViewWithRegion(string regionName, Type viewType)
        {
            _registeredViews.Add((regionName, viewType));
            if (_regions.ContainsRegionWithName(regionName))
            {
                _regions[regionName].Add(CreateView(viewType));
            }
            return this;
        }

        /// <inheritdoc/>
        public void RequestNavigate(string regionName, string target)
        {
            RequestNavigate(regionName, target, _ => { }, null!);
        }

        /// <inheritdoc/>
        public void RequestNavigate(string regionName, string target, NavigationParameters navigationParameters)
        {
            RequestNavigate(regionName, target, _ => { }, navigationParameters);
        }

        /// <inheritdoc/>
        public void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        {
            var context = new NavigationContext(target, navigationParameters);
            try
            {
                // A region removed while its host lives on comes back empty when navigated to again.
                if (!_regions.ContainsRegionWithName(regionName)
                    && _hosts.TryGetValue(regionName, out var weakHost) && weakHost.TryGetTarget(out var host))
                {
                    AddRegion(regionName, host);
                }
                if (!_regions.ContainsRegionWithName(regionName))
                {
                    throw new InvalidOperationException($"No region named '{regionName}'.");
                }
                var region = _regions[regionName];

                var view = region.Views.FirstOrDefault(v => IsTarget(v, target) && NavigationAwares(v).All(a => a.IsNavigationTarget(context)));
                if (view == null)
                {
                    if (!_container.IsRegistered(typeof(object), target))
                    {
                        throw new InvalidOperationException($"No view is registered for navigation as '{target}'.");
                    }
                    view = _container.Resolve(typeof(object), target);
                    ViewModelLocator.AutowireViewModel(view);
                }

                if (region.ActiveView != null && region.ActiveView != view)
                {
                    foreach (var aware in NavigationAwares(region.ActiveView))
                    {
                        aware.OnNavigatedFrom(context);
                    }
                }
                if (!region.Views.Contains(view))
                {
                    region.Add(view);
                }
                region.Activate(view);
                foreach (var aware in NavigationAwares(view))
                {
                    aware.OnNavigatedTo(context);
                }
                navigationCallback(new NavigationResult());
            }
            catch (Exception)
            {
                navigationCallback(new NavigationResult());
            }
        }

        private static void OnRegionNameChanged(DependencyObject host, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is not string name || DesignerProperties.GetIsInDesignMode(host))
            {
                return;
            }
            if (_current == null)
            {
                _pendingHosts.Add((name, host));
            }
            else
            {
                _current.AddRegion(name, host);
            }
        }

        // The latest host declared under a name holds the region of that name.
        private void AddRegion(string name, DependencyObject host)
        {
            _hosts[name] = new WeakReference<DependencyObject>(host);
            var region = new Region(name, host);
            _regions.Add(region);
            foreach (var (_, viewType) in _registeredViews.Where(r => r.RegionName == name).ToList())
            {
                region.Add(CreateView(viewType));
            }
        }

        private object CreateView(Type viewType)
        {
            var view = _container.Resolve(viewType);
            ViewModelLocator.AutowireViewModel(view);
            return view;
        }

        private static bool IsTarget(object view, string target)
        {
            var type = view.GetType();
            return type.Name == target || type.FullName == target;
        }

        // The view and its view model, where they take part in navigation.
        private static IEnumerable<INavigationAware> NavigationAwares(object view)
        {
            if (view is INavigationAware viewAware)
            {
                yield return viewAware;
            }
            if (view is FrameworkElement { DataContext: INavigationAware vmAware } && !ReferenceEquals(vmAware, view))
            {
                yield return vmAware;
            }
        }

        private class RegionCollection : IRegionCollection
        {
            private readonly Dictionary<string, Region> _byName = new();

            public Region this[string regionName] => _byName[regionName];

            public void Add(Region region) => _byName[region.Name] = region;

            public bool ContainsRegionWithName(string regionName) => _byName.ContainsKey(regionName);

            public bool Remove(string regionName) => _byName.Remove(regionName);
        }
    }
}
