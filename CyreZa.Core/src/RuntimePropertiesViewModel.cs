/*
 * Backs the runtime properties dialog: Init copies a runtime's fields into bindable properties, or
 * fills in defaults for a new runtime, and ButtonOK writes them back before the base dialog's OK
 * handling. Which fields are written depends on AppConfig.DeveloperMode. Outside it, an existing
 * runtime only gets its colour, while developer mode also writes type, group, scaling, units and
 * enumeration list. Init must run before ButtonOK, since it sets _createNew and SelectedRuntime,
 * which pick the save path. Choosing an enumeration list goes through a generic value-selection
 * dialog fed with a list built on the fly.
 */
using System;
using System.Collections.Generic;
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
    public class RuntimePropertiesViewModel : StandardDialogBase
    {
        private IDialogs _dialogs;
        /// <summary>
        /// Captured once in the constructor; the enumeration list lookups, the picker and the
        /// factory call for a new runtime all use this reference.
        /// </summary>
        private IFirmware? _firmware;

        private IRuntime? _runtime;
        private int _id;
        private int _groupid;
        private Valvario.Common.RuntimeTypes _dataType;
        private string _label;
        private string _abreviation;
        private string _colour;
        private double _offset;
        private double _mult;
        private int _decimals;
        private UnitsTypes _selectedUnits;
        private UnitsStandards _selectedUnitsStandard;
        private int _enumListID;
        private string _enumListName;
        private IEnumList _enumList;
        private bool _hasEnumtValues;
        private bool _createNew = false;
        /// <summary>
        /// Opposite pair of the developer-mode flag, for bindings that need either sense.
        /// </summary>
        public bool ReadOnly => !AppConfig.DeveloperMode;
        public bool ReadOnlyInv => AppConfig.DeveloperMode;
        public IRuntime? SelectedRuntime { get => _runtime; set => SetProperty(ref _runtime, value); }
        public int ID { get => _id; set => SetProperty(ref _id, value); }
        public int GroupID { get => _groupid; set => SetProperty(ref _groupid, value); }
        public string Label { get => _label; set => SetProperty(ref _label, value); }
        public string Abreviation { get => _abreviation; set => SetProperty(ref _abreviation, value); }
        public string Colour { get => _colour; set => SetProperty(ref _colour, value); }
        public Valvario.Common.RuntimeTypes DataType { get => _dataType; set => SetProperty(ref _dataType, value); }
        public double Multiplier { get => _mult; set => SetProperty(ref _mult, value); }
        public double Offset { get => _offset; set => SetProperty(ref _offset, value); }
        public int Decimals { get => _decimals; set => SetProperty(ref _decimals, value); }
        public UnitsTypes SelectedUnits { get => _selectedUnits; set => SetProperty(ref _selectedUnits, value); }
        public UnitsStandards SelectedUnitsStandard { get => _selectedUnitsStandard; set => SetProperty(ref _selectedUnitsStandard, value); }
        public int EnumListID
        {
            get => _enumListID;
            set
            {
                SetProperty(ref _enumListID, value);
                // -1 means no list: the name is set to None, the list is cleared and the flag is
                // turned off.
                if (_enumListID == -1)
                {
                    EnumListName = "-1: None";
                    Enumerations = null;
                    HasEnumValues = false;
                }
                else
                {
                    // Any other ID is looked up in the firmware; with no firmware or no enum lists
                    // loaded the result is null and the not-found branch runs.
                    IEnumList? el = _firmware?.EnumLists?.FindEnumListById(_enumListID);
                    if (el != null)
                    {
                        EnumListName = $"{el.ID}: {el.Label}";
                        Enumerations = el;
                        HasEnumValues = true;
                    }
                    else
                    {
                        // HasEnumValues is left at its previous value here; only the name reports
                        // the missing list.
                        EnumListName = $"{_enumListID}: LIST NOT FOUND!";
                        Enumerations = null;
                    }
                }
            }
        }
        public string EnumListName { get => _enumListName; set => SetProperty(ref _enumListName, value); }
        public IEnumList Enumerations { get => _enumList; set => SetProperty(ref _enumList, value); }
        public bool HasEnumValues { get => _hasEnumtValues; set => SetProperty(ref _hasEnumtValues, value); }


        public DelegateCommand CommandSelectEnumList { get; }

        public RuntimePropertiesViewModel()
        {
            _dialogs = Factory.Dialogs;
            _firmware = Factory.AppController?.CurrentDevice?.Firmware;

            CommandSelectEnumList = new DelegateCommand(SelectEnumList);
        }

        public void Init(IRuntime runtime, bool createNew = false)
        {
            _createNew = createNew;
            // A null runtime is treated as new even when createNew is false, but _createNew then
            // stays false, which sends ButtonOK down its first branch.
            if (runtime != null && _createNew == false)
            {
                SelectedRuntime = runtime;

                Title = Languages.StringsGeneral.RuntimeProperties + ": " + SelectedRuntime.Label;
                ID = SelectedRuntime.ID;
                // The runtime's MessageID is what this dialog edits as the group ID.
                GroupID = SelectedRuntime.MessageID;
                Label = SelectedRuntime.Label;
                Abreviation = SelectedRuntime.Abbreviation;
                Colour = SelectedRuntime.Colour;
                DataType = SelectedRuntime.DataType;
                Multiplier = SelectedRuntime.Multiplier;
                Offset = SelectedRuntime.Offset;
                Decimals = SelectedRuntime.Decimals;
                SelectedUnits = SelectedRuntime.UnitsType;
                EnumListID = SelectedRuntime.EnumListID;
                // Set after EnumListID, so the runtime's own Enumerations replaces the list that
                // the EnumListID setter looked up.
                Enumerations = SelectedRuntime.Enumerations;
            }
            else
            {
                //We are creating a new item, set things to default settings
                SelectedRuntime = null;
                // 0xFFFF is 65535, matching the default abbreviation RT65535.
                ID = 0xFFFF;
                GroupID = -1;
                Label = "New Runtime";
                Abreviation = "RT65535";
                Colour = "#FFFFFFFF";
                DataType = Valvario.Common.RuntimeTypes.Int16;
                Multiplier = 1;
                Offset = 0;
                Decimals = 0;
                SelectedUnits = UnitsTypes.Percent;
                // Going through the setter also sets the name to "-1: None" and clears
                // HasEnumValues.
                EnumListID = -1;
                Enumerations = null!;
            }
        }

        private void SelectEnumList()
        {
            // A throwaway list with ID 65535 holds the choices: None as -1, then one item per
            // firmware enumeration list keyed by that list's ID, so the chosen value is the list
            // ID itself.
            IEnumList myList = Factory.CreateEnumList(65535, "Enumeration Lists");
            myList.AddEnumItem(Factory.CreateEnumItem(myList, -1, "None"), false);
            // With no firmware or enum lists loaded only the None entry is offered.
            if (_firmware?.EnumLists?.EnumLists != null)
            foreach (IEnumList list in _firmware?.EnumLists?.EnumLists!)
            {
                IEnumItem listableItem = Factory.CreateEnumItem(myList, list.ID, $"{list.Label}");

                myList.AddEnumItem(listableItem, false);
            }
            // The current ID is passed along with the choices; the result is cast to int and
            // stored through the setter, which refreshes the name and Enumerations.
            EnumListID = (int)_dialogs.SelectValue("Enumeration List", myList, EnumListID);
        }

        protected override void ButtonOK()
        {
            // Any edit of an existing runtime, and a new one outside developer mode with a runtime
            // set, only saves the colour; SelectedRuntime is null after a create-new Init, so that
            // case saves nothing here.
            if (_createNew == false || (AppConfig.DeveloperMode == false && SelectedRuntime != null))
            {
                //Normal user mode or edit existing
                if (SelectedRuntime != null) SelectedRuntime.Colour = Colour;

            }
            else if (SelectedRuntime == null || (_createNew == true && AppConfig.DeveloperMode == true))
            {
                //Admin mode and new item
                if (SelectedRuntime == null)
                {
                    // A new runtime takes only ID, label, abbreviation and data type from the
                    // form; the other arguments are fixed. Outside developer mode a create-new
                    // save reaches this branch too, and the developer block below is skipped, so
                    // those fixed values stay.
                    SelectedRuntime = Factory.CreateRuntime(_firmware, ID, Label, Abreviation, DataType, -1, 0, 1, 0, "#FFFFFFFF", 0);
                }
                else
                {
                    // With a runtime already set, only its ID, label and abbreviation are
                    // replaced.
                    SelectedRuntime?.UpdateIdentity(ID, Label, Abreviation);
                }

                if (_createNew == true)
                {
                    // Only a create-new save adds the runtime, to the collection fetched fresh
                    // through the factory's controller rather than through _firmware.
                    Factory.AppController?.CurrentDevice?.Firmware?.Runtimes?.AddRuntime(SelectedRuntime!);
                }
            }

            //Only update dev mode stuff on dev mode
            if (SelectedRuntime != null && AppConfig.DeveloperMode == true)
            {
                // Runs after a new runtime was created, so in developer mode the form's values
                // overwrite the fixed factory arguments.
                SelectedRuntime!.DataType = DataType;
                SelectedRuntime!.MessageID = GroupID;
                SelectedRuntime!.Colour = Colour;

                SelectedRuntime!.DataType = DataType;
                SelectedRuntime!.Multiplier = Multiplier;
                SelectedRuntime!.Offset = Offset;
                SelectedRuntime!.Decimals = Decimals;
                SelectedRuntime!.UnitsType = SelectedUnits;
                SelectedRuntime!.EnumListID = EnumListID;
            }

            


            // Called last, so the runtime is already updated when the base dialog handles OK.
            base.ButtonOK();
        }
    }
}
