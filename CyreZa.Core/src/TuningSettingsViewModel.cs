/*
 * Lists the visible variables of the current tuning navigation item and edits the selected one.
 * ShowSettings flattens the item's variable groups into VisibleVariables, keeping only visible
 * references, and restores the selection by its previous index; selecting a variable also sends it
 * to the help region. Edits go through the dialogs service for value entry, text entry and
 * variable properties, or step the raw value directly. Read-only variables are editable only in
 * developer mode. The list is rebuilt on navigation, on load, on visibility changes and on device
 * loads, and a device load clears the navigation item first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Valvario.Common;
using Prism.Commands;
using Prism.Regions;

namespace CyreZa.Core
{
    public class TuningSettingsViewModel : TuningNavBase
    {
        private IDialogs _dialogs;
        private IRegionManager _regionManager;
        private ObservableCollection<IVariableReference> _visibleVariables;
        IVariableReference _selectedVariable;
        /// <summary>
        /// Position of the selection in VisibleVariables, kept so a rebuilt list can reselect the
        /// same position; -1 when the selection is not in the list.
        /// </summary>
        private int _selectedIndex;
        private bool _listBoxIsFocused;

        public bool Developer => AppConfig.DeveloperMode;

        public ObservableCollection<IVariableReference> VisibleVariables
        {
            get => _visibleVariables;
            set => SetProperty(ref _visibleVariables, value);
        }
        
        public IVariableReference SelectedVariableRef
        {
            get => _selectedVariable;
            // Raises no PropertyChanged, and VisibleVariables must already be set because IndexOf
            // runs on it.
            set
            {
                _selectedVariable = value;
                _selectedIndex = VisibleVariables.IndexOf(_selectedVariable);
                NavigationParameters navParams = new NavigationParameters();
                navParams.Add("HelpVariable", _selectedVariable);
                _regionManager.RequestNavigate("RegionHelpSettings", "HelpView", navParams);
            }
        }

        public int SelectedIndex => _selectedIndex;

        public bool ListBoxIsFocused
        {
            get => _listBoxIsFocused;
            set => SetProperty(ref _listBoxIsFocused, value);
        }



        #region Commands
        public DelegateCommand<string> CommandChangeValue { get; }

        public DelegateCommand<string> CommandIncrement { get; }

        public DelegateCommand CommandAddVariable { get; }

        public DelegateCommand CommandDeleteVariable { get; }

        public DelegateCommand CommandVariableProperties { get; }
        #endregion


        public TuningSettingsViewModel(IDialogs dialog, IRegionManager regionManager) : base()
        {
            _regionManager = regionManager;
            _dialogs = dialog;
            CommandChangeValue = new DelegateCommand<string>(ChangeValue);
            CommandIncrement = new DelegateCommand<string>(IncrimentValue);
            CommandAddVariable = new DelegateCommand(CreateNewVariable);
            CommandDeleteVariable = new DelegateCommand(DeleteVariable);
            CommandVariableProperties = new DelegateCommand(ShowVariableProperties);
            // Both handlers are attached in the constructor and OnNavigatedFrom does not remove
            // them, so device loads and visibility changes rebuild the list even while another
            // page is shown.
            _appController.NewDeviceLoaded += OnNewDeviceLoaded;
            VariableReference.VisibilityChanged += OnVariableReferenceVisibilityChanged;

        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            ShowSettings();
        }

        #region View Methods
        private void ShowSettings()
        {
            ObservableCollection<IVariableReference> vis = new ObservableCollection<IVariableReference>();
            if (MasterNavItem != null)
            {
                foreach (var grp in MasterNavItem.VisibleVariablesGroups)
                {
                    foreach (var vRef in grp.VariablesForDisplay)
                    { 
                        if (vRef.IsVisible)
                            vis.Add(vRef);
                    }
                }
            }
            VisibleVariables = vis;
            // ElementAtOrDefault gives null when the old index is -1 or past the end of the new
            // list: an index of 5 with three visible variables clears the selection and sets the
            // index to -1.
            SelectedVariableRef = VisibleVariables.ElementAtOrDefault(_selectedIndex);
        }

        public void ChangeValue(string key)
        {
            if (SelectedVariableRef == null)
                return;

            if (SelectedVariableRef.Variable == null)
                return;
            if (SelectedVariableRef.Variable.IsReadOnly && !AppConfig.DeveloperMode)
                return;

            if (SelectedVariableRef.Variable is IVariableString stringVariable)
            {
                // String variables respond only to the "=" key, which opens text entry limited to
                // MaxLength; other keys do nothing for them.
                if (key != "=")
                    return;
                var s = _dialogs.DirectEntryText(stringVariable.Label ?? "", "", stringVariable.DisplayValueString, stringVariable.MaxLength);
                // A null result from the dialog leaves the string unchanged.
                if (s != null)
                    stringVariable.SetString(s);
                SelectedVariableRef?.UpdateRawValue(0d);
            }
            else
            {
                // Other variable types hand the pressed key to the dialogs service along with the
                // reference.
                _dialogs.RequestChangeValue(SelectedVariableRef, key);
            }
            // Focus goes back to the list after any edit that reaches this point.
            ListBoxIsFocused = true; 
        }

        public void IncrimentValue(string amount)
        {
            if (SelectedVariableRef == null)
                return;

            if (SelectedVariableRef.Variable == null)
                return;

            if (SelectedVariableRef.Variable.IsReadOnly && !AppConfig.DeveloperMode)
                return;

            // Enumerated and string variables cannot be stepped.
            if (SelectedVariableRef.Enumerations != null)
                return;

            if (SelectedVariableRef.Variable is IVariableString)
                return;


            // The number of signs chooses a step of 1, 10 or 100: a raw value of 42 with "--"
            // becomes 32. Any other amount writes the raw value back unchanged.
            var v = SelectedVariableRef.RawValue;
            if (amount == "+")
                v += 1;
            else if (amount == "++")
                v += 10;
            else if (amount == "+++")
                v += 100;
            else if (amount == "-")
                v -= 1;
            else if (amount == "--")
                v -= 10;
            else if (amount == "---")
                v -= 100;
            SelectedVariableRef.UpdateRawValue(v);
        }

        public void ShowVariableProperties()
        {
            if (SelectedVariableRef == null)
                return;
            _dialogs.ShowVariableProperties(SelectedVariableRef.Variable);
        }

        public void CreateNewVariable()
        {
            _dialogs.ShowVariableProperties(null);
        }

        public void DeleteVariable()
        {
            if (!Developer)
                return;

            if (SelectedVariableRef == null)
                return;

            // The variable is removed from the firmware's list only when the current firmware is
            // Valvario firmware, but the list is rebuilt in either case.
            if (_dialogs.AskQuestion("Delete Variable", $"Delete Variable {SelectedVariableRef.ID}: {SelectedVariableRef.Label}?", "Yes", "No") == true)
            { 
                if (_appController?.CurrentDevice?.Firmware is IValvarioFirmware firmware)
                    firmware.Variables?.Remove(SelectedVariableRef.Variable);
                ShowSettings();
            }
        }

        public void OnLoaded()
        {
            ShowSettings();
        }

        public void OnUnloaded()
        {

        }
        #endregion

        #region Event Handlers
        void OnNewVariableData(object sender, VariableEventArgs e)
        {
            InitView();
            ShowSettings();
        }

        void OnVariableReferenceVisibilityChanged(object sender, VariableReferenceEventArgs e)
        {
            ShowSettings();
        }

        void OnNewDeviceLoaded(object? sender, DeviceEventArgs e)
        {
            // The event may be raised on any thread; the view is rebuilt on the UI dispatcher.
            Factory.RunDispatcherActionAndWait(() =>
            {
                // Clearing the item runs InitView through the base setter and leaves ShowSettings
                // with no groups, so the list stays empty until a new item is navigated to.
                MasterNavItem = null;
                InitView();
                ShowSettings();
            });
        }



        #endregion
    }
}
