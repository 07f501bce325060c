/*
 * Drives the tree of the CAN network being edited and the editor region beside it. The tree holds
 * at most the one network that CanStudio marks as selected. It is rebuilt on a filter change, on
 * navigation, and whenever CanStudio reports a change to the selected network, the network list or
 * the network's items. Selecting a tree item navigates "RegionCanEditor" to the edit view for that
 * item's type, passing the item as "NavItem". Expand and collapse are only raised as events for a
 * listener to act on, and the file commands pass the selected network to the shared file services.
 */
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.ObjectModel;

namespace CyreZa.Core
{
    public class CanNetworkTreeViewModel : BindableBase, INavigationAware
    {
        private ApplicationController _appController;
        private CanStudio _canStudio;

        /// <summary>
        /// Starts null and is replaced by the constructor's first ShowTreeItems call.
        /// </summary>
        private ObservableCollection<ICanNetwork> _canNetworkTree = null;

        private ICanNetworkItem _selectedItem;

        private IRegionManager _regionManager;
        private IDialogs _dialogs;
        private string _filterText = string.Empty;

        /// <summary>
        /// These events carry no data, and the view model touches no tree nodes itself, so a
        /// listener must do the expanding or collapsing.
        /// </summary>
        public event EventHandler TreeExpandAllRequested;
        public event EventHandler TreeCollapseAllRequested;

        public ICanNetworkItem SelectedItem
        {
            get { return _selectedItem; }
            set 
            {
                // Navigation runs only on an actual change, so selecting the same item again does
                // not reload the editor.
                if (SetProperty(ref _selectedItem, value))
                {
                    ChangeEditorView();
                }
            }
        }

        public ObservableCollection<ICanNetwork> CanNetworkTree
        {
            get { return _canNetworkTree; }
            set { SetProperty(ref _canNetworkTree, value); }
        }

        public bool DeveloperMode => AppConfig.DeveloperMode;

        public DelegateCommand CommandExpandAll { get; }
        public DelegateCommand CommandCollapseAll { get; }
        public DelegateCommand CommandOpenFile { get; }
        public DelegateCommand CommandSaveFile { get; }
        public DelegateCommand CommandSaveFileAs { get; }

        public CanNetworkTreeViewModel()
        {
            _regionManager = Factory.Regions;
            _dialogs = Factory.Dialogs;
            _appController = Factory.AppController;
            _canStudio = Factory.CanStudio;

            CommandCollapseAll = new DelegateCommand(RequestTreeCollapse);
            CommandExpandAll = new DelegateCommand(RequestTreeExpand);
            CommandOpenFile = new DelegateCommand(OpenFile);
            CommandSaveFile = new DelegateCommand(SaveFile);
            CommandSaveFileAs = new DelegateCommand(SaveFileAs);

            // These subscriptions keep the tree in step with CanStudio. OnClosed removes them, and
            // until it is called this instance keeps rebuilding its tree on every such event.
            _canStudio.SelectedNetworkChanged += OnSelectedNetworkChanged;
            _canStudio.NetworkListChanged += OnNetworkListChanged;
            _canStudio.NetworkItemsChanged += OnNetworkItemsChanged;

            ShowTreeItems();
        }

        public string FilterText
        {
            get => _filterText;
            set
            {
                if (SetProperty(ref _filterText, value))
                {
                    RaisePropertyChanged(nameof(FilterText));
                    ShowTreeItems();
                }
            }
        }

        public void SetCanNetwork(ICanNetwork network)
        {
            ShowTreeItems();
        }

        private void ShowTreeItems()
        {
            string filter = FilterText;

            // A fresh collection is built instead of editing the old one, so assigning it to
            // CanNetworkTree raises PropertyChanged for the tree.
            ObservableCollection<ICanNetwork> canNetworkTree = new ObservableCollection<ICanNetwork>();
            
            if (_canStudio.SelectedCanNetwork != null)
            {
                canNetworkTree.Add(_canStudio.SelectedCanNetwork);
            }

            foreach (ICanNetwork network in canNetworkTree)
            {
                // Each network applies the filter text to its own items, which decides what is
                // visible in the tree.
                network.CheckVisibility(filter);
            }

            CanNetworkTree = canNetworkTree;

            // When the filter has text, the whole tree is expanded so that matches under collapsed
            // nodes can be seen.
            if (filter.HasData())
            { RequestTreeExpand(); }
        }

        public void ChangeEditorView()
        {
            // Clearing the selection leaves the current editor view in place.
            if (SelectedItem == null)
            { return; }

            NavigationParameters parameters = new NavigationParameters();

            parameters.Add("NavItem", SelectedItem);

            // An item type other than these four navigates nowhere and leaves the editor
            // unchanged.
            switch (SelectedItem.ItemType)
            {
                case CanNetworkItemTypes.Network:
                    _regionManager.RequestNavigate("RegionCanEditor", "CanNetworkEditView", parameters);
                    break;
                case CanNetworkItemTypes.Node:
                    _regionManager.RequestNavigate("RegionCanEditor", "CanNodeEditView", parameters);
                    break;
                case CanNetworkItemTypes.Message:
                    _regionManager.RequestNavigate("RegionCanEditor", "CanMessageEditView", parameters);
                    break;
                case CanNetworkItemTypes.Signal:
                    _regionManager.RequestNavigate("RegionCanEditor", "CanSignalEditView", parameters);
                    break;
            }
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Resetting a non-empty filter already rebuilds the tree through the FilterText
            // setter; the explicit call also covers a filter that was already empty.
            FilterText = string.Empty;
            ShowTreeItems();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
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

        private void OpenFile()
        {
            _canStudio.LoadNetworkFromFile();
        }

        private void SaveFile()
        {
            // The boolean is false here and true in SaveFileAs, and it is the only difference
            // between the two saves.
            Factory.Files.SaveCanNetwork(_canStudio.SelectedCanNetwork, false);
        }

        private void SaveFileAs()
        {
            Factory.Files.SaveCanNetwork(_canStudio.SelectedCanNetwork, true);
        }

        public void OnLoaded()
        {
        }

        public void OnUnloaded()
        {
        }

        /// <summary>
        /// Detaches from CanStudio's events, which would otherwise keep calling ShowTreeItems on
        /// this instance.
        /// </summary>
        public void OnClosed()
        {
            _canStudio.SelectedNetworkChanged -= OnSelectedNetworkChanged;
            _canStudio.NetworkListChanged -= OnNetworkListChanged;
            _canStudio.NetworkItemsChanged -= OnNetworkItemsChanged;
        }

        private void OnSelectedNetworkChanged(object sender, ICanNetwork e)
        {
            ShowTreeItems();
        }

        private void OnNetworkListChanged(object sender, CanStudioEventArgs e)
        {
            ShowTreeItems();
        }

        private void OnNetworkItemsChanged(object sender, ICanNetwork e)
        {
            ShowTreeItems();
        }
    }
}
