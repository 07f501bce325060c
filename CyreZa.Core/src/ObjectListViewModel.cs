/*
 * Lists one kind of firmware object (runtimes, variables, status lists, or the items of one status
 * list), filters it by text, and lets the user add, edit and delete entries. OnDialogOpened reads
 * ObjectType and ObjectID, and InitList copies the matching firmware collection into ListItems.
 * FilterList then refills FilteredListItems, which the view shows, and sets the count text.
 * Variable and runtime deletions go straight to the firmware. Status list and item additions and
 * deletions stay in ListItems until ButtonOK rebuilds the firmware collection from it.
 */
using CyreZa.Core.Languages;
using Valvario.Common;
using Prism.Commands;
using Prism.Services.Dialogs;
using System.Collections.ObjectModel;

namespace CyreZa.Core;

public class ObjectListViewModel : BaseDialogViewModel
{
    IDialogs? _dialogs;
    IValvarioFirmware? _firmware;

    ObjectTypes _objectType;
    /// <summary>
    /// Stays -1 until OnDialogOpened reads the ObjectID parameter; only the StatusItems kind uses
    /// it, to find the parent list.
    /// </summary>
    int _objectID;
    /// <summary>
    /// InitList rebuilds this as a new List over the firmware collection, so adding or removing
    /// entries here does not change the firmware's own collection.
    /// </summary>
    List<IListable>? _listItems;
    ObservableCollection<IListable>? _filteredListItems;

    string? _filterText;
    IListable? _selectedItem;

    int _itemsCount;
    int _showingCount;
    string? _itemsCountText;
    bool _canEditDirectly;
    bool _showCancel;
    bool _hasChildren;
    /// <summary>
    /// The status list whose items are being edited, found by _objectID for the StatusItems kind;
    /// no other branch of InitList sets it.
    /// </summary>
    IEnumList? _statusItemsParent;
    // Status lists and items are shared with the firmware, so Cancel puts back the ID and label
    // each edited one had before its first edit.
    readonly Dictionary<IListable, (int ID, string Label)> _editedIdentities = new();

    public List<IListable>? ListItems
    {
        get => _listItems;
        set => SetProperty(ref _listItems, value);
    }

    public ObservableCollection<IListable>? FilteredListItems
    {
        get => _filteredListItems;
        set => SetProperty(ref _filteredListItems, value);
    }

    public string? FilterText
    {
        get => _filterText;
        set
        {
            SetProperty(ref _filterText, value);
            FilterList();
        }
    }

    public IListable? SelectedItem
    {
        get => _selectedItem;
        set => SetProperty(ref _selectedItem, value);
    }

    public string? ItemsCountText { get => _itemsCountText; set => SetProperty(ref _itemsCountText, value); }

    public bool CanEditDirectly
    {
        get => _canEditDirectly;
        set => SetProperty(ref _canEditDirectly, value);
    }

    public bool ShowCancel
    {
        get => _showCancel;
        set => SetProperty(ref _showCancel, value);
    }

    public bool HasChildren
    {
        get => _hasChildren;
        set => SetProperty(ref _hasChildren, value);
    }

    public DelegateCommand CommandAddNewItem { get; }
    public DelegateCommand CommandDeleteItem { get; }
    public DelegateCommand CommandEditItem { get; }
    public DelegateCommand CommandEditChildren { get; }


    public ObjectListViewModel(IDialogs dialogs)
    {
        _dialogs = dialogs;
        // The firmware is read once at construction; when it isn't an IValvarioFirmware, InitList
        // leaves the list empty.
        _firmware = Factory.AppController?.CurrentDevice?.Firmware as IValvarioFirmware;

        CommandAddNewItem = new DelegateCommand(AddNewItem);
        CommandDeleteItem = new DelegateCommand(DeleteItem);
        CommandEditItem = new DelegateCommand(EditItem);
        CommandEditChildren = new DelegateCommand(EditChildren);

        ShowCancel = true;

        _objectID = -1;
        // ListItems and FilteredListItems must exist before FilterText is set, because its setter
        // runs FilterList, which dereferences both; at this point the count text reads "Showing
        // 0/0 Items".
        ListItems = new();
        FilteredListItems = new();
        FilterText = "";
        CanEditDirectly = false;
        HasChildren = false;
    }

    #region IDialog

    public override void OnDialogOpened(IDialogParameters parameters)
    {
        base.OnDialogOpened(parameters);

        _objectType = parameters.GetValue<ObjectTypes>("ObjectType");
        _objectID = parameters.GetValue<int>("ObjectID");

        InitList();
    }

    #endregion

    private void InitList()
    {
        //Get the parent list based on type
        ListItems?.Clear();
        _itemsCount = 0;

        if (_firmware != null)
        {
            switch (_objectType)
            {
                case ObjectTypes.Runtimes:
                    ListItems = new List<IListable>(_firmware?.Runtimes?.Runtimes!);
                    ShowCancel = false;
                    break;

                case ObjectTypes.Variables:
                    ListItems = new List<IListable>(_firmware?.Variables!);
                    ShowCancel = false;
                    break;

                case ObjectTypes.StatusLists:
                    ListItems = new List<IListable>(_firmware?.EnumLists?.EnumLists!);
                    // Status lists are the only kind that sets HasChildren to true.
                    HasChildren = true;
                    break;

                case ObjectTypes.StatusItems:
                    _statusItemsParent = _firmware?.EnumLists?.FindEnumListById(_objectID);
                    if (_statusItemsParent != null)
                    {
                        ListItems = new List<IListable>(_statusItemsParent?.EnumValues!);
                    }
                    break;
            }
        }

        //Filter displays the lists now
        FilterList();
    }

    private void FilterList()
    {
        //Apply filter text
        FilteredListItems?.Clear();
        _itemsCount = 0;
        _showingCount = 0;

        // Every item counts toward the total, but only matches count as showing. An item matches
        // when the text appears, ignoring case, in its ID as decimal text or in its label.
        // Example: filter "12" over (5, "Pump12"), (112, "Fan") and (7, "Valve") matches the first
        // two and gives "Showing 2/3 Items".
        foreach (var enumList in ListItems!)
        {
            _itemsCount++;

            //Do we have a filter
            if (FilterText!.Length > 0)
            {
                string refString = enumList.ID.ToString();
                if (refString.CaseInsensitiveContains(FilterText, StringComparison.CurrentCultureIgnoreCase) ||
                    enumList.Label.CaseInsensitiveContains(FilterText, StringComparison.CurrentCultureIgnoreCase))
                {
                    FilteredListItems!.Add(enumList);
                    _showingCount++;
                }
            }
            else
            {
                FilteredListItems!.Add(enumList);
                _showingCount++;
            }
        }

        //Indicate the total number of items
        ItemsCountText = $"Showing {_showingCount}/{_itemsCount} Items";
    }

    private void AddNewItem()
    {
        bool refreshList = false;
        bool refreshFilter = false;

        if (_objectType == ObjectTypes.Variables)
        {
            refreshList = _dialogs!.ShowVariableProperties(null);
        }
        else if (_objectType == ObjectTypes.Runtimes)
        {
            refreshList = _dialogs!.ShowRuntimeProperties(null);
        }
        else if (_objectType == ObjectTypes.StatusLists)
        {
            // The prompt starts at short.MaxValue, 32767, with the label "List 32767" and is given
            // short.MinValue and short.MaxValue as bounds; the int cast truncates toward zero, so
            // 12.7 becomes 12.
            double refNum = (double)short.MaxValue;
            string refString = "List " + refNum;

            refreshFilter = _dialogs!.DirectEntryNumericText("New Status List", ref refNum, ref refString, short.MinValue, short.MaxValue, 64);
            // The new list goes only into ListItems; the firmware receives it when ButtonOK
            // rebuilds its enum lists.
            if (refreshFilter)
            {
                //Ensure status list ids are always unique
                if(!CheckForConflict((int)refNum))
                    ListItems!.Add(Factory.CreateEnumList((int)refNum, refString));
                else
                {
                    
                    _dialogs.Error("Add Item", $"A Status List with the proposed ID of {(int)refNum} already exists.");
                }
            }
        }
        else if (_objectType == ObjectTypes.StatusItems)
        {
            if (_statusItemsParent != null)
            {
                double refNum = (double)short.MaxValue;
                string refString = "Value " + refNum;

                refreshFilter = _dialogs!.DirectEntryNumericText("New Status Value", ref refNum, ref refString, short.MinValue, short.MaxValue, 64);
                if (refreshFilter)
                {
                    // Conflicts are checked against all of ListItems rather than the filtered
                    // view, so an item hidden by the filter still blocks a duplicate ID.
                    if(!CheckForConflict((int)refNum))
                        ListItems!.Add(Factory.CreateEnumItem(_statusItemsParent, (int)refNum, refString));
                    else
                    {
                        _dialogs.Error("Add Item", $"A Status Value of {(int)refNum} already exists.");
                    }
                }
            }
        }

        // A true result from the variable or runtime dialog rebuilds ListItems from the firmware
        // through InitList; status entries were added to ListItems directly, so refiltering is
        // enough.
        if (refreshList)
        {
            //All items need refreshing
            InitList();
        }
        else if (refreshFilter)
        {
            FilterList();
        }
    }

    /// <summary>
    /// Returns true when any item in ListItems has the ID; the scan does not stop at the first
    /// match.
    /// </summary>
    private bool CheckForConflict(int id)
    {
        bool conflict = false;
        foreach (var item in ListItems!)
        {
            if (item.ID == id) conflict = true;
        }

        return conflict;
    }


    private void DeleteItem()
    {
        if (SelectedItem == null)
        {
            return;
        }

        //Perform operation on actual list from the selected filtered list
        if (SelectedItem is IVariable)
        {
            // Removal is by ID, so every entry sharing the selected ID is removed. Variables and
            // runtimes are removed from the firmware and the list is rebuilt; status lists and
            // items leave ListItems only, until ButtonOK.
            if (_dialogs!.AskQuestion("Delete Item", "Are you sure you wish to delete the Variable: " + SelectedItem.Label, "Yes", "No"))
            {
                _firmware!.Variables!.RemoveAll(v => v.ID == SelectedItem.ID);
                InitList();
            }
        }
        else if (SelectedItem is IRuntime)
        {
            if (_dialogs!.AskQuestion("Delete Item", "Are you sure you wish to delete the Runtime: " + SelectedItem.Label, "Yes", "No"))
            {
                IRuntime? iruntime = SelectedItem as IRuntime;
                if (iruntime != null)
                {
                    _firmware?.Runtimes?.RemoveRuntime(iruntime);
                    InitList();
                }
            }
        }
        else if (SelectedItem is IEnumList)
        {
            if (_dialogs!.AskQuestion("Delete Item", "Are you sure you wish to delete the Status List: " + SelectedItem.Label, "Yes", "No"))
            {
                ListItems?.RemoveAll(s => s.ID == SelectedItem.ID);
                FilterList();
            }
        }
        else if (SelectedItem is IEnumItem && _statusItemsParent != null)
        {
            if (_dialogs!.AskQuestion("Delete Item", "Are you sure you wish to delete the Status Item: " + SelectedItem.Label, "Yes", "No"))
            {
                ListItems?.RemoveAll(i => i.ID == SelectedItem.ID);
                FilterList();
            }
        }

    }

    private void EditItem()
    {
        if (SelectedItem == null)
        {
            return;
        }

        bool dirty = false;
        bool refreshList = false;

        if (SelectedItem is IVariable)
        {
            refreshList = _dialogs!.ShowVariableProperties(SelectedItem as IVariable);
        }
        else if (SelectedItem is IRuntime)
        {
            refreshList = _dialogs!.ShowRuntimeProperties(SelectedItem as IRuntime);
        }
        else if (SelectedItem is IEnumList)
        {
            double refNum = (double)SelectedItem.ID;
            string refString = SelectedItem.Label;

            dirty = _dialogs!.DirectEntryNumericText("Edit: " + SelectedItem.Label, ref refNum, ref refString, short.MinValue, short.MaxValue, 64);

            if (dirty)
            {
                // Keeping the same ID always passes, so a label-only edit never conflicts with the
                // item itself; a changed ID must not already be used in ListItems.
                if ((int)refNum == SelectedItem.ID || !CheckForConflict((int)refNum))
                {
                    // TryAdd keeps the first saved identity, so after several edits Cancel still
                    // restores the values from before the first one.
                    _editedIdentities.TryAdd(SelectedItem, (SelectedItem.ID, SelectedItem.Label));
                    SelectedItem.UpdateIdentity((int)refNum, refString);
                }
                else
                {
                    _dialogs.Error("Add Item", $"A Status Value of {(int)refNum} already exists.");
                }
            }
        }
        else if (SelectedItem is IEnumItem && _statusItemsParent != null)
        {
            double refNum = (double)SelectedItem.ID;
            string refString = SelectedItem.Label;

            dirty = _dialogs!.DirectEntryNumericText("Edit: " + SelectedItem.Label, ref refNum, ref refString, short.MinValue, short.MaxValue, 64);

            if (dirty)
            {
                if ((int)refNum == SelectedItem.ID || !CheckForConflict((int)refNum))
                {
                    _editedIdentities.TryAdd(SelectedItem, (SelectedItem.ID, SelectedItem.Label));
                    SelectedItem.UpdateIdentity((int)refNum, refString);
                }
                else
                {
                    _dialogs.Error("Add Item", $"A Status Value of {(int)refNum} already exists.");
                }
            }
        }

        if (refreshList)
        {
            //All items need refreshing
            InitList();
        }
        else if (dirty)
        {
            FilterList();
        }
    }

    private void EditChildren()
    {
        if (SelectedItem == null)
        {
            return;
        }

        bool dirty = false;
        bool refreshList = false;

        if (SelectedItem is IEnumList)
        {
            // Opens a nested list of the selected list's items, passing its ID; that dialog finds
            // the parent in the firmware's enum lists and writes the items back to it on its own
            // OK, and a true result here refilters this view.
            dirty = _dialogs!.ShowObjectList("Status Items: " + SelectedItem.Label, ObjectTypes.StatusItems, SelectedItem.ID);
        }

        if (refreshList)
        {
            //All items need refreshing
            InitList();
        }
        else if (dirty)
        {
            FilterList();
        }
    }

    /// <summary>
    /// Class button behaviour
    /// </summary>
    public override void ButtonOK()
    {
        // OK replaces the firmware contents with ListItems in list order: the parent's enum items
        // for the item kind, or all enum lists for the list kind. The other kinds changed the
        // firmware directly and need nothing here.
        if (_objectType == ObjectTypes.StatusItems && _statusItemsParent != null)
        {
            _statusItemsParent.ClearEnums();
            foreach (var item in ListItems!)
            {
                _statusItemsParent?.AddEnumItem(item as IEnumItem);
            }
        }
        else if (_objectType == ObjectTypes.StatusLists)
        {
            _firmware?.EnumLists?.ClearEnumLists();
            foreach (var item in ListItems!)
            {
                _firmware?.EnumLists?.AddEnumList(item as IEnumList);
            }
        }
        base.ButtonOK();
    }

    public override void ButtonCancel()
    {
        // Only identity edits need restoring: status entries added or removed here were only in
        // ListItems, which only ButtonOK copies into the firmware.
        foreach (var (item, identity) in _editedIdentities)
        {
            item.UpdateIdentity(identity.ID, identity.Label);
        }
        base.ButtonCancel();
    }
}
