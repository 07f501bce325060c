/*
 * Supplies the tuning navigation tree and turns node selection into navigation in the
 * "RegionTuning" region. ShowTreeItems rebuilds NavTree from the current firmware's navigation
 * tree, keeping the top-level items whose CheckVisibility accepts the filter text. It runs at
 * construction, on load, on navigation to this view, on filter change, on a new device load and on
 * tree visibility events. Selecting a node picks a view by item type and raises a
 * selected-navigation event. Expand and collapse are forwarded as events for the view to handle.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CyreZa.Core;
using Prism.Commands;
using Prism.Mvvm;
using Valvario.Common;
using Prism.Regions;

namespace CyreZa
{
    public class TuningTreeViewModel : BindableBase, INavigationAware
    {
        private readonly ApplicationController _appController;
        private ObservableCollection<ITuningNavigationItem> _navTree;
        private ITuningNavigationItem _selectedNode;
        public event EventHandler TreeExpandAllRequested;
        public event EventHandler TreeCollapseAllRequested;
        private readonly IRegionManager _regionManager;
        private IDialogs _dialogs;
        /// <summary>
        /// A one-shot switch: the SelectedNode setter resets it to true after every assignment, so
        /// to select a node without navigating, set it to false immediately before assigning.
        /// </summary>
        public bool ChangeViewOnSelection { get; set; } = true;
        /// <summary>
        /// True while items evaluate their visibility, so visibility events raised during that pass
        /// do not re-enter ShowTreeItems.
        /// </summary>
        private bool _loadingTree;
        string _filterText = string.Empty;



        public ITuningNavigationItem SelectedNode
        {
            get => _selectedNode;
            set 
            {
                // The view changes only when the selection actually changes.
                if (SetProperty(ref _selectedNode, value))
                {
                    if (ChangeViewOnSelection)
                        ChangeTuningView();
                }

                // It is reset even when the value was unchanged, so a suppression never carries
                // over to a later selection.
                ChangeViewOnSelection = true;


            }

        }

        public ObservableCollection<ITuningNavigationItem> NavTree
        {
            get => _navTree; 
            set { SetProperty(ref _navTree, value); }
        }

        public object SelectedItem
        {
            get;
            set;
        }



        public bool DeveloperMode { get => AppConfig.DeveloperMode; }

        public DelegateCommand CommandExpandAll { get; }
        public DelegateCommand CommandCollapseAll { get; }

        /// <summary>
        /// Search string for the navigation tree
        /// </summary>
        public string FilterText
        {
            get => _filterText;

            set
            {
                if(SetProperty(ref _filterText, value))
                    {
                    RaisePropertyChanged(nameof(FilterText));
                    // The tree is rebuilt each time the text changes.
                    ShowTreeItems();
                }
            }
        }

        public TuningTreeViewModel(IRegionManager regionManager, IDialogs dialogs)
        {
            _regionManager = regionManager;
            _dialogs = dialogs;
            _appController = Factory.AppController;

            _appController.NewDeviceLoaded += OnNewDeviceLoaded;
            _appController.HelpRequested += OnHelpRequested;
            NavigationEvents.TreeVisibilityChanged += OnTreeVisibilityChanged;

            CommandCollapseAll = new DelegateCommand(RequestTreeCollapse);
            CommandExpandAll = new DelegateCommand(RequestTreeExpand);

            ShowTreeItems();
        }

        /// <summary>
        /// Displays the visible items of the current firmware's navigation tree, expanded when a filter is set
        /// </summary>
        private void ShowTreeItems()
        {
            //abort if no navigation tree exists (can happen with a blank new configuration)
            if ((_appController?.CurrentDevice?.Firmware as IValvarioFirmware)?.NavigationTree is null)
                return;

            // The filter is read once, so every item is checked against the same text.
            string filter = FilterText;
            ObservableCollection<ITuningNavigationItem> list = new ObservableCollection<ITuningNavigationItem>();

            _loadingTree = true;

            foreach (ITuningNavigationItem navItem in (_appController?.CurrentDevice?.Firmware as IValvarioFirmware)?.NavigationTree!)
                if (navItem.CheckVisibility(filter))
                    list.Add(navItem);
            
            _loadingTree = false;

            // The whole collection is replaced instead of being modified in place.
            NavTree = list;

            // When a filter has data, the tree is expanded so matches under collapsed nodes are
            // visible.
            if(filter.HasData())
                RequestTreeExpand();
        }

        public void ChangeTuningView()
        {
            if (SelectedNode is null)
                return;

            NavigationParameters p = new NavigationParameters();
            // Every target view receives the node under "NavItem".
            p.Add("NavItem", SelectedNode);

            switch (SelectedNode.ItemType)
            {
                // Setting nodes and the config types below all share the settings view.
                case NavItemTypes.Setting:
                // The settings loaders turn these nodes' first group into setting groups.
                case NavItemTypes.CanChannel:
                case NavItemTypes.MappedInputConfig:
                case NavItemTypes.SwitchInputConfig:
                case NavItemTypes.SpeedInputConfig:
                    _regionManager.RequestNavigate("RegionTuning", "TuningSettingsView", p);
                    break;

                case NavItemTypes.Table:
                    _regionManager.RequestNavigate("RegionTuning", "Table4DView", p);
                    break;

                // Both CAN stream views also receive the node's Index.
                case NavItemTypes.CANStream:
                    p.Add("Index", SelectedNode.Index);
                    _regionManager.RequestNavigate("RegionTuning", "CANStreamView", p);
                    break;

                case NavItemTypes.CanStreamAdv:
                    p.Add("Index", SelectedNode.Index);
                    _regionManager.RequestNavigate("RegionTuning", "CanStreamAdvView", p);
                    break;

                case NavItemTypes.GpLogicConfig:
                    _regionManager.RequestNavigate("RegionTuning", "GpLogicView", p);
                    break;

                case NavItemTypes.ScriptManagement:
                    _regionManager.RequestNavigate("RegionTuning", "ScriptManagementView", p);
                break;




            }

            // Raised for every non-null selection, including item types that have no view case
            // above.
            NavigationEvents.RaiseSelectedNavigationChangedEvent(SelectedNode);
        }


        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            //called when user has selected this view...
            FilterText = string.Empty;
            // Clearing an already empty filter raises no change, so the tree is rebuilt
            // explicitly.
            ShowTreeItems();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // The existing instance is always reused for navigation.
            return true;
        }



        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void RequestTreeExpand()
        {
            TreeExpandAllRequested?.Invoke(this, EventArgs.Empty);
        }

        public void RequestTreeCollapse()
        {
            TreeCollapseAllRequested?.Invoke(this, EventArgs.Empty);
        }

        public void SelectFirstNode()
        {
            // Does nothing when the tree is null or empty; otherwise selecting the first node
            // navigates, unless suppression was set.
            if (NavTree is not null && NavTree.Count > 0)
                SelectedNode = NavTree[0];

        }


        public void OnLoaded()
        {
            ShowTreeItems();

        }

        public void OnUnloaded()
        {
        }

        private void OnTreeVisibilityChanged(object? sender, NavigationEventArgs e)
        {
            if (_loadingTree)
                return;
            ShowTreeItems();
        }

        void OnNewDeviceLoaded(object? sender, DeviceEventArgs e)
        {
            // The filter reset and rebuild are run through Factory.RunDispatcherAction rather than
            // directly in the event handler.
            Factory.RunDispatcherAction(() =>
            {
                FilterText = string.Empty;
                ShowTreeItems();
            });
        }

        void OnHelpRequested(object? sender, HelpEventArgs e)
        {
            // Returns the selected node's help URL, or null when no node is selected.
            e.NavItemHelpUrl = SelectedNode?.HelpUrl;
        }





    }
}
