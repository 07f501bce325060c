/*
 * Edits or creates a gauge tab in a dialog. Init loads the header, layout, device visibility and
 * navigation triggers from an existing IGaugeTab, or fills in defaults for a new one, and ButtonOK
 * writes them back, creating the tab and adding it to its layout first when none was given.
 * Triggers move between two collections: the chosen triggers, and the remaining non-folder
 * navigation items of the current device's firmware, which ShowAvailableNavItems recomputes from
 * the first. Triggers are editable and saved only when the tab's device visibility matches the
 * device type currently open. The Can properties gate the add and remove commands and are
 * re-raised after each change.
 */
using Valvario.Common;
using Prism.Mvvm;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyreZa.Core
{
    /// <summary>
    /// Standard gauge tab options view model
    /// </summary>
    public class GaugeTabPropertiesViewModel : BindableBase
    {
        private string _header;
        /// <summary>
        /// Init writes this field directly, so it raises the DeviceVisibility notification itself.
        /// </summary>
        private GaugeDevices _deviceVisibility;
        private GaugesLayout _layout;

        private IGaugeTab _tab;

        /// <summary>Mapping of navigation trigger mapping the selected layout tab.</summary>
        private ObservableCollection<INavTreeItem> _navTriggerItems;
        /// <summary>Items available to be selected as triggers.</summary>
        private ObservableCollection<INavTreeItem> _availableNavItems;
        /// <summary>An available nav item.</summary>
        private INavTreeItem _selectedAvailableNavItem;
        /// <summary>A selected nav trigger.</summary>
        private INavTreeItem _selectedNavTrigger;
        private ApplicationController _appController;

        public string Title
        {
            get => CyreZa.Core.Languages.StringsGeneral.TabProperties + ": " + Header;
        }

        public string Header
        {
            get => _header;
            set
            {
                SetProperty(ref _header, value);
                RaisePropertyChanged(nameof(Title));
            }
        }

        public GaugeDevices DeviceVisibility
        {
            get => _deviceVisibility;
            set
			{
				// SetProperty returns true only when the value changed, so CanEditNavTriggers is
				// re-raised only then.
				if (SetProperty(ref _deviceVisibility, value))
                    RaisePropertyChanged(nameof(CanEditNavTriggers));
			}
        }

        /// <summary>The layout that this tab will live in.</summary>
        public GaugesLayout Layout
        {
            get => _layout;
            set => SetProperty(ref _layout, value);
        }

        /// <summary>Tree item(s) that cause GaugeApp to switch to this specific tabin Guages app mode.</summary>
        public ObservableCollection<INavTreeItem> NavigationTriggers
        {
            get => _navTriggerItems;
            set => SetProperty(ref _navTriggerItems, value);
        }

        /// <summary>Navigation items</summary>
        public ObservableCollection<INavTreeItem> AvailableNavItems
        {
            get => _availableNavItems;
            set
            {
                SetProperty(ref _availableNavItems, value);
                RaisePropertyChanged(nameof(CanAddNav));
            }
        }

        /// <summary>The currently selected available nav item.</summary>
        public INavTreeItem SelectedAvailableNavItem
        {
            get => _selectedAvailableNavItem;
            set
            {
                SetProperty(ref _selectedAvailableNavItem, value);
                RaisePropertyChanged(nameof(CanAddNav));
            }
        }

        /// <summary>The currently selected navigation trigger.</summary>
        public INavTreeItem SelectedNavTrigger
        {
            get => _selectedNavTrigger;
            set
            {
                SetProperty(ref _selectedNavTrigger, value);
                RaisePropertyChanged(nameof(CanRemoveNav));
            }
        }

        /// <summary>If the tab is visible for the current device type.</summary>
        public bool CanEditNavTriggers => DeviceVisibility == GetCurrentDeviceType();

        /// <summary>Button to add a nav item.</summary>
        public bool CanAddNav
        {
            get
            {
                // Needs a non-empty available list and a current selection; the bound selection,
                // not the command parameter, decides whether the command is enabled.
                if (AvailableNavItems == null || AvailableNavItems.Count < 1 || SelectedAvailableNavItem == null)
                    return false;

                return true;
            }
        }

        /// <summary>Button to remove a nav item.</summary>
        public bool CanRemoveNav
        {
            get
            {
                if (NavigationTriggers == null || NavigationTriggers.Count < 1 || SelectedNavTrigger == null)
                    return false;

                return true;
            }
        }

        /// <summary>Button to clear the triggers.</summary>
        public bool CanClearNavs
        {
            get
            {
                if (NavigationTriggers == null || NavigationTriggers.Count < 1)
                    return false;

                return true;
            }
        }

        /// <summary>Text for the add button.</summary>
        public String AddNavText => CyreZa.Core.Languages.StringsGeneral.Add;

        /// <summary>Text for the remove button.</summary>
        public String RemoveNavText => CyreZa.Core.Languages.StringsGeneral.Remove;

        public DelegateCommand<object> CommandAddNav { get; }
        public DelegateCommand<object> CommandRemoveNav { get; }
        public DelegateCommand CommandClearAllNav { get; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public GaugeTabPropertiesViewModel()
        {
            _appController = Factory.AppController;

            CommandAddNav = new DelegateCommand<object>(AddNav);
            // ObservesCanExecute ties the command's enabled state to CanAddNav, so each
            // notification for CanAddNav re-queries it, and the same holds for CanRemoveNav below.
            // The clear command has no such condition.
            CommandAddNav.ObservesCanExecute(() => CanAddNav);

            CommandRemoveNav = new DelegateCommand<object>(RemoveNav);
            CommandRemoveNav.ObservesCanExecute(() => CanRemoveNav);

            CommandClearAllNav = new DelegateCommand(ClearAllNav);
        }

        /// <summary>
        /// Initializes this dialog with the specified data.
        /// </summary>
        public void Init(IGaugeTab tab, GaugesLayout layout)
        {
            _tab = tab;

            // A null tab means a new one. It gets the header "New Tab" and the passed layout if
            // there is one, otherwise the existing Layout property. Only when both are null is a
            // new layout created, named with the current local time.
            if (_tab == null)
            {
                Header = "New Tab";

                if (layout != null)
                    Layout = layout;

                if (Layout == null)
                    Layout = Factory.CreateGaugesLayout("New Layout " + DateTime.Now.ToString());

                _deviceVisibility = GetCurrentDeviceType();

                NavigationTriggers = new ObservableCollection<INavTreeItem>();
            }
            else
            {
                Header = _tab.Header;
                Layout = _tab.ParentLayout;

                // Device is stored as an enum name. An empty or unrecognized string falls back to
                // the current device type, so a tab saved as Default, which ButtonOK writes as an
                // empty string, reopens with the current type.
                if (!Enum.TryParse(_tab.Device, out _deviceVisibility))
                    _deviceVisibility = GetCurrentDeviceType();

                NavigationTriggers = new ObservableCollection<INavTreeItem>(_tab.NavigationTriggers);
            }

            // NavigationTriggers must be set before this call, because ShowAvailableNavItems
            // removes the triggers from the available list.
            ShowAvailableNavItems();

            RaisePropertyChanged(nameof(DeviceVisibility));
            RaisePropertyChanged(nameof(CanEditNavTriggers));
        }

        /// <summary>
        /// Gets the current device type of the app controller.
        /// </summary>
        GaugeDevices GetCurrentDeviceType()
        {
            // An open CAN studio state takes precedence over any connected device. Otherwise the
            // device's DeviceType is cast to GaugeDevices by numeric value, so the two enums must
            // keep matching values.
            if (_appController.CurrentAppState == ApplicationStates.CanStudioOpen)
                return GaugeDevices.CANNetwork;

            if (_appController.CurrentDevice == null)
                return GaugeDevices.Default;

            return (GaugeDevices)Factory.AppController.CurrentDevice.DeviceType;
        }

        void ShowAvailableNavItems()
        {
            // With no device, the existing available list is emptied in place and the property is
            // not reassigned; it can still be null before the first call that finds a device.
            if (_appController.CurrentDevice == null)
            {
                AvailableNavItems?.Clear();
                return;
            }

            ObservableCollection<INavTreeItem> availableNavItems = new ObservableCollection<INavTreeItem>();

            if (_appController?.CurrentDevice?.Firmware != null)
            {
                foreach (INavTreeItem navItem in _appController?.CurrentDevice?.Firmware?.AllNavigationItems)
                {
                    // Folder entries are skipped, so only leaf navigation items can become
                    // triggers.
                    if (navItem.ItemType != NavItemTypes.Folder)
                    {
                        availableNavItems.Add(navItem);
                    }
                }
            }

            // Items already chosen as triggers are removed by equality, and assigning through the
            // setter then raises CanAddNav.
            foreach (INavTreeItem item in NavigationTriggers)
                availableNavItems.Remove(item);

            AvailableNavItems = availableNavItems;
        }

        /// <summary>
        /// Adds the currently selected nav item to the triggers list.
        /// </summary>
        public void AddNav(object selectedItems)
        {
            // The parameter is expected to be a list of selected items. Anything else, including
            // null, adds nothing, but CanRemoveNav and CanClearNavs are still refreshed.
            var items = selectedItems as IList<Object>;

            if (items is not null)
            {
                // Iterating a copy keeps the loop independent of the collections being changed
                // inside it, and entries that are not INavTreeItem are skipped.
                List<Object> itemsCopy = new List<Object>(items);
                foreach (var item in itemsCopy)
                {
                    var navItem = item as INavTreeItem;

                    if (navItem != null)
                    {
                        NavigationTriggers?.Add(navItem);
                        AvailableNavItems?.Remove(navItem);
                    }
                }
            }

            RaisePropertyChanged(nameof(CanRemoveNav));
            RaisePropertyChanged(nameof(CanClearNavs));
        }

        /// <summary>
        /// Removes the specified nav item from the triggers list.
        /// </summary>
        public void RemoveNav(object selectedItems)
        {
            var items = selectedItems as IList<Object>;

            if (items != null)
            {
                List<Object> itemsCopy = new List<Object>(items);
                foreach (var item in itemsCopy)
                {
                    var navItem = item as INavTreeItem;

                    if (navItem != null)
                    {
                        NavigationTriggers?.Remove(navItem);
                    }
                }
            }

            // Rebuilding from the firmware returns removed items to the available list in firmware
            // order rather than at its end.
            ShowAvailableNavItems(); // add it back to the list

            RaisePropertyChanged(nameof(AvailableNavItems));
            RaisePropertyChanged(nameof(CanRemoveNav));
            RaisePropertyChanged(nameof(CanClearNavs));
        }

        /// <summary>
        /// Clears all of the navigation trigger nav.
        /// </summary>
        public void ClearAllNav()
        {
            NavigationTriggers?.Clear();

            ShowAvailableNavItems(); // add it back to the list

            RaisePropertyChanged(nameof(CanRemoveNav));
            RaisePropertyChanged(nameof(CanClearNavs));
        }

        /// <summary>
        /// Button to OK changes
        /// </summary>
        public bool ButtonOK()
        {
            // Without a tab from Init, a new one is created from the current Layout and Header and
            // is added to that layout when the layout is not null. The method always returns true.
            if (_tab == null)
            {
                _tab = Factory.CreateGaugeTab(Layout, Header);
                Layout?.AddTab(_tab);
            }

            _tab.Header = Header;

            // Triggers are written only when the tab's device visibility matches the current
            // device type; otherwise the tab keeps its stored triggers.
            if (CanEditNavTriggers)
                _tab.LoadNavigationTriggersFromNavItemList(NavigationTriggers.ToList());

            string device = _deviceVisibility.ToString();

            // Default is saved as an empty string and other values by enum name, which matches the
            // parse in Init.
            if (_deviceVisibility == GaugeDevices.Default)
                device = "";

            _tab.Device = device;

            return true;
        }

        /// <summary>
        /// Cancel button pressed.
        /// </summary>
        public void ButtonCancel()
        {
            // nothing to reset.
        }
    }
}
