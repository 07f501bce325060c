/*
 * Backs a Prism dialog that edits a firmware variable or creates a new one. OnDialogOpened reads
 * the "CreateNew" flag and "Variable" from the dialog parameters and either copies the variable's
 * fields into bindable properties or loads defaults. ButtonOK writes the fields back, creating and
 * appending a new variable first when needed, then closes with the result "true"; cancel closes
 * with "false". Status list and unit parent are picked through a generic value-selection dialog,
 * and their setters turn the chosen ID into a display name. Table variables also carry axis and
 * data cell limits.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Events;
using Prism.Ioc;
using Prism.Interactivity;
using Prism.Services.Dialogs;
using Size = System.Windows.Size;

namespace CyreZa.Core
{
    public class VariablePropertiesViewModel : BaseDialogViewModel
    {
        private IDialogs _dialogs;
        /// <summary>
        /// Set only when the current device's firmware is an IValvarioFirmware, otherwise null; it
        /// is read once at construction and used by the lookups, both pickers and ButtonOK.
        /// </summary>
        private IValvarioFirmware? _firmware;


        private bool _createNew = false;
        public bool CreatingNew { get => _createNew; set => SetProperty(ref _createNew, value); }
        public IVariable? SelectedVariable { get => _variable; set => SetProperty(ref _variable, value); }

        public int ID { get => _id; set => SetProperty(ref _id, value); }

        public string Label { get => _label; set => SetProperty(ref _label, value); }

        public string Abreviation { get => _abreviation; set => SetProperty(ref _abreviation, value); }

        public string HelpKey { get => _helpKey; set => SetProperty(ref _helpKey, value); }
        public string VisibilityString { get => _visibility; set => SetProperty(ref _visibility, value); }

        public VariableTypes VariableType
        {
            get => _type;
            set
            {
                SetProperty(ref _type, value);
                // IsTable4D follows the type and is true only for Table.
                if (_type == VariableTypes.Table)
                {
                    IsTable4D = true;
                }else { IsTable4D = false; }
            }
        }

        public double Multiplier { get => _mult; set => SetProperty(ref _mult, value); }

        public int Offset { get => _offset; set => SetProperty(ref _offset, value); }
        public UnitsTypes UnitsType { get => _unitsType; set => SetProperty(ref _unitsType, value); }
        public int StatusListID
        {
            get => _statusListID;
            set
            {
                SetProperty(ref _statusListID, value);
                // -1 means no list; any other ID is resolved against the firmware's enumeration
                // lists only to build the display name.
                if (_statusListID == -1)
                {
                    StatusListName = "-1: None";
                }
                else
                {
                    IEnumList? el = _firmware?.EnumLists?.FindEnumListById(_statusListID);
                    if (el != null)
                    { StatusListName = $"{el.ID}: {el.Label}"; }
                    else
                    {
                        // A missing list, or missing firmware, ends here; the name still shows the
                        // ID.
                        StatusListName = $"{_statusListID}: LIST NOT FOUND!";
                    }
                }
            }
        }

        public int UnitParentID
        {
            get => _unitParentID;
            set
            {
                SetProperty(ref _unitParentID, value);
                if (_unitParentID == -1)
                {
                    UnitParentName = "-1: None";
                }
                else
                {
                    // Throws if no Valvario firmware is loaded, because _firmware is null when the
                    // device firmware is not an IValvarioFirmware.
                    IVariable? el = _firmware!.FindVariableByID(_unitParentID);
                    if (el != null)
                    { UnitParentName = $"{el.ID}: {el.Label}"; }
                    else
                    {
                        // The ID is kept in the name so a dangling parent reference stays visible.
                        UnitParentName = $"{_unitParentID}: VARIABLE NOT FOUND!";
                    }
                }
            }
        }

        public int Decimals { get => _decimals; set => SetProperty(ref _decimals, value); }
        public double Min { get => _min; set => SetProperty(ref _min, value); }
        public double Max { get => _max; set => SetProperty(ref _max, value); }
        public int MaxAxisCells { get => _maxAxisCells; set => SetProperty(ref _maxAxisCells, value); }
        public int MaxDataCells { get => _maxDataCells; set => SetProperty(ref _maxDataCells, value); }
        public double DefaultValue { get => _defaultValue; set => SetProperty(ref _defaultValue, value); }
        public bool IsTable4D { get => _isTable4D; set => SetProperty(ref _isTable4D, value); }

        public string StatusListName { get => _statusListName; set => SetProperty(ref _statusListName, value); }
        public string UnitParentName { get => _unitParentName; set => SetProperty(ref _unitParentName, value); }


        public DelegateCommand CommandSelectStatusList { get; }
        public DelegateCommand CommandSelectUnitParent { get; }

        private IVariable? _variable;
        private int _id;
        private VariableTypes _type;
        private string _label;
        private string _abreviation;
        private string _helpKey;
        private string _visibility;
        private int _offset;
        private double _mult;
        private UnitsTypes _unitsType;
        private int _statusListID;
        private int _unitParentID;
        private double _min;
        private double _max;
        private int _decimals;
        private int _maxAxisCells;
        private int _maxDataCells;
        private double _defaultValue;
        private bool _isTable4D;

        private string _statusListName;
        private string _unitParentName;

        public VariablePropertiesViewModel(IDialogs dialogs)
        {
            _dialogs = dialogs;
            _firmware = Factory.AppController?.CurrentDevice?.Firmware as IValvarioFirmware;

            CommandSelectStatusList = new DelegateCommand(SelectStatusList);
            CommandSelectUnitParent = new DelegateCommand(SelectParentVariable);
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            CreatingNew = parameters.GetValue<bool>("CreateNew");

            var v = parameters.GetValue<IVariable?>("Variable");

            // Editing needs both a variable and CreateNew false; any other combination falls into
            // the create path, which forces CreatingNew to true.
            if (v != null && CreatingNew == false)
            {
                SelectedVariable = v;
                ID = SelectedVariable.ID;
                Label = SelectedVariable.Label;
                Abreviation = SelectedVariable.Abbreviation;
                HelpKey = SelectedVariable.HelpKey;
                // Goes through the VariableType setter, which also sets IsTable4D.
                VariableType = SelectedVariable.DataType;
                // The variable's EnumListID is edited as the status list; the setter fills
                // StatusListName.
                StatusListID = SelectedVariable.EnumListID;
                VisibilityString = SelectedVariable.VisibilityString;
                Min = SelectedVariable.RawMin;
                Max = SelectedVariable.RawMax;
                DefaultValue = SelectedVariable.DefaultValue;
                Multiplier = SelectedVariable.BaseDataMultiplier;
                Offset = SelectedVariable.BaseDataOffset;
                Decimals = SelectedVariable.Decimals;
                // Set last among the lookups; this setter reads _firmware with a null-forgiving
                // access unless the ID is -1.
                UnitParentID = SelectedVariable.UnitParentVariableID;

                // Cell limits are read only for table variables; for others MaxAxisCells and
                // MaxDataCells keep whatever values they already had.
                if (SelectedVariable is ITable4D)
                {
                    ITable4D? table = SelectedVariable as ITable4D;
                    MaxAxisCells = table.MaxAxisCells;
                    MaxDataCells = table.MaxCellCount;
                }
            }
            else
            {
                CreatingNew = true;

                SelectedVariable = null;
                ID = 0xFFFF;
                Label = "New Variable";
                Abreviation = "NewVar";
                VariableType = VariableTypes.UInt16;
                StatusListID = -1;
                HelpKey = "";
                VisibilityString = "";
                // The default range is the Int16 range, -32768 to 32767.
                Min = short.MinValue;
                Max = short.MaxValue;
                DefaultValue = 0;
                Multiplier = 1;
                Offset = 0;
                Decimals = 0;
                MaxAxisCells = 96;
                MaxDataCells = 1024;
                // Setting -1 through the setter gives "-1: None" without touching the firmware.
                UnitParentID = -1;
            }
        }

        private void SelectStatusList()
        {
            // Choices are None as -1 plus one item per firmware enumeration list, keyed by list
            // ID, so the selected value is a list ID.
            IEnumList myList = Factory.CreateEnumList(65535, "Status Value Lists");
            myList.AddEnumItem(Factory.CreateEnumItem(myList, -1, "None"), false);
            foreach (IEnumList list in _firmware?.EnumLists?.EnumLists!)
            {
                IEnumItem listableItem = Factory.CreateEnumItem(myList, list.ID, $"{list.Label}");

                myList.AddEnumItem(listableItem, false);
            }
            // The current ID goes along with the choices, and the result passes through the
            // StatusListID setter to refresh the name.
            StatusListID = (int)_dialogs.SelectValue("Status Value List", myList, StatusListID);
        }

        private void SelectParentVariable()
        {
            // A separate throwaway list, ID 65534, offers None as -1 plus every firmware variable
            // keyed by its ID.
            IEnumList myList = Factory.CreateEnumList(65534, "Variables");
            myList.AddEnumItem(Factory.CreateEnumItem(myList, -1, "None"), false);
            foreach (IVariable variable in _firmware!.Variables)
            {
                IEnumItem listableItem = Factory.CreateEnumItem(myList, variable.ID, $"{variable.Label}");

                myList.AddEnumItem(listableItem, false);
            }
            // The result goes through the UnitParentID setter, which looks the variable up again
            // for its display name.
            UnitParentID = (int)_dialogs.SelectValue("Unit Parent", myList, UnitParentID);
        }

        public override void ButtonOK()
        {
            // A new variable is built from the chosen type, ID and label; for an existing
            // variable, VariableType is not written back below.
            if (CreatingNew)
            {
                //Create a new variable
                SelectedVariable = Factory.CreateVariable(_firmware, VariableType, ID, Label);
            }

            // Reached when the factory returns null, or when an edit had no variable set.
            if (SelectedVariable == null)
                throw new DisplayableException($"Failed to create variable: Selected variable is null.", true);

            // Every remaining field is copied the same way for new and existing variables.
            SelectedVariable.UpdateIdentity(ID, Label, Abreviation);
            SelectedVariable.HelpKey = HelpKey;
            SelectedVariable.EnumListID = StatusListID;
            SelectedVariable.VisibilityString = VisibilityString;
            SelectedVariable.RawMin = Min;
            SelectedVariable.RawMax = Max;
            SelectedVariable.DefaultValue = DefaultValue;
            SelectedVariable.BaseDataMultiplier = Multiplier;
            SelectedVariable.BaseDataOffset = Offset;
            SelectedVariable.Decimals = Decimals;
            SelectedVariable.UnitParentVariableID = UnitParentID;

            if (SelectedVariable is ITable4D)
            {
                ITable4D? table = SelectedVariable as ITable4D;
                // The table size comes from the two cell limits, only for variables that are
                // ITable4D.
                table.SetTableSize(MaxAxisCells, MaxDataCells);
            }

            if (CreatingNew)
            {
                // Appended only after all fields are set, so the variable enters the list fully
                // filled in.
                _firmware.Variables.Add(SelectedVariable); //Add to the end of list, as it has a new UID
            }


            // CloseDialog is not reached if the null check above throws.
            CloseDialog("true");
        }

        public override void ButtonCancel()
        {
            CloseDialog("false");
        }
    }
}
