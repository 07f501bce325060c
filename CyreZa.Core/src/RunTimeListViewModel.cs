/*
 * Lists the runtimes of the current device's firmware for a Prism navigation region, with a text
 * filter, a "shown/total" count and commands to view, add and delete runtimes. InitList is where
 * the list gets rebuilt. It runs from the constructor, on every change of FilterText, on each
 * navigation to the view, and after an add or a confirmed delete. Viewing and editing go through
 * IDialogs.
 */
using System.Collections.ObjectModel;
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Events;
using Prism.Ioc;
using Prism.Interactivity;
using Size = System.Windows.Size;

namespace CyreZa.Core
{
    public class RunTimeListViewModel : BindableBase, INavigationAware
    {
        private ApplicationController _appController;
        private IDialogs _dialogs;

        private IRuntime? _selectedRuntime;
        private string _title;
        private ObservableCollection<IRuntime> _visibleRuntimes;
        private string _filterText;
        private string _countText;


        public IRuntime? SelectedRuntime { get => _selectedRuntime; set => SetProperty(ref _selectedRuntime, value); }
        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public ObservableCollection<IRuntime> VisibleRuntimes { get => _visibleRuntimes; set => SetProperty(ref _visibleRuntimes, value); }

        /// <summary>
        /// Setting FilterText rebuilds the list at once, so each new value reruns the search.
        /// </summary>
        public string FilterText { get => _filterText; set { SetProperty(ref _filterText, value); InitList(); } }
        public string CountText { get => _countText; set => SetProperty(ref _countText, value); }

        public bool DeveloperMode { get => AppConfig.DeveloperMode; }

        public DelegateCommand CommandRuntimeProperties { get; }
        public DelegateCommand CommandAddRuntime { get; }
        public DelegateCommand CommandDeleteRuntime { get; }

        public RunTimeListViewModel(IDialogs dialogs)
        {
            _appController = ApplicationController.GetInstance();
            _dialogs = dialogs;
            // _appController must be assigned before this line, because the FilterText setter
            // calls InitList, which reads the current device's firmware.
            FilterText = "";
            CountText = "";

            VisibleRuntimes = new ObservableCollection<IRuntime>();
            // Rebuilt again after CountText was cleared above, so the count text reflects the
            // list.
            InitList();

            CommandRuntimeProperties = new DelegateCommand(ShowRuntimeProperties);
            CommandAddRuntime = new DelegateCommand(AddRuntime);
            CommandDeleteRuntime = new DelegateCommand(DeleteRuntime);
        }

        public void InitList()
        {
            int fullCount = _appController.CurrentDevice!.Firmware!.Runtimes.Count - 1; //Correct for internal '0' runtime, it just tells if there is not a runtime with that ID
            fullCount = fullCount.LimitToRange(0, int.MaxValue);

            // A new collection is created on each rebuild instead of clearing the old one; the
            // setter raises the change, so bound views pick up the whole new list.
            VisibleRuntimes = new ObservableCollection<IRuntime>();

            if (FilterText.Length < 1)
            {
                foreach (IRuntime runtime in _appController?.CurrentDevice?.Firmware?.Runtimes?.Runtimes!)
                {
                    // With no filter, only IDs above 0 are shown, which leaves out the internal ID
                    // 0 entry that fullCount also subtracts.
                    if (runtime.ID > 0)
                    { VisibleRuntimes.Add(runtime); }
                }
            }
            else
            {
                // Search results are added as returned, without the ID check of the unfiltered
                // path.
                foreach (IRuntime runtime in _appController?.CurrentDevice?.Firmware?.Runtimes?.SearchRuntimes(FilterText, 1)!)
                {
                    VisibleRuntimes.Add(runtime);
                }
            }

            int filterCount = VisibleRuntimes.Count;

            // Example: five entries including the ID 0 one, with a filter matching two, gives
            // "Showing 2/4" followed by the localized items word.
            CountText = $"{Languages.StringsGeneral.Showing} {filterCount}/{fullCount} {Languages.StringsGeneral.Items}";
        }

        public void ShowRuntimeProperties()
        {
            _dialogs.ShowRuntimeProperties(SelectedRuntime!);
        }

        public void AddRuntime()
        {
            // A null runtime opens the properties dialog for a new entry; the list is rebuilt
            // after the call returns so an added runtime can appear.
            _dialogs.ShowRuntimeProperties(null);
            InitList();
        }

        public void DeleteRuntime()
        {
            // With nothing selected the request is ignored before the question is shown.
            if (SelectedRuntime == null)
                return;
            if (_dialogs.AskQuestion("Delete Runtime?", $"Delete Runtime: {SelectedRuntime!.Label}?", "OK", "Cancel") == true)
            {
                // If any link from the controller down to the runtime collection is null, nothing
                // is removed.
                _appController!.CurrentDevice?.Firmware?.Runtimes?.RemoveRuntime(SelectedRuntime!);

                InitList(); //Re-init list
            }
        }

        #region INavigationAware
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The list is rebuilt on every navigation to the view, so runtimes changed elsewhere
            // show up.
            InitList();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse this instance for every navigation request to the
            // view instead of creating a new one.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
        #endregion
    }
}
