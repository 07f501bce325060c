/*
 * Backs a dialog for choosing one item of an enumeration list, with a search box that filters by
 * label. Each InitDialog overload finds the list in one of four ways: by id from the current
 * device's firmware, passed directly, from a variable, or from a variable reference. It then
 * builds the visible items, preselects the item matching the current raw value, and raises
 * ViewInitialised. Setting Title, SearchText or ShowValues rebuilds the visible items.
 */
using System.Collections.ObjectModel;
using Valvario.Common;
using Valvario.Common.MVVM;
using CyreZa.Core.Languages;

namespace CyreZa.Core;

public class SelectValueViewModel : Prism.Mvvm.BindableBase
{
    private string? _title;
    public string? Title
    {
        get => _title;
        set
        {
            SetProperty(ref _title, value);
            // Because InitDialog assigns List first, the list is already filled by the time the
            // title is set.
            InitList();
        }
    }

    private IVariableReference? _variableRef;
    public IVariableReference? VariableRef
    {
        get => _variableRef;
        set => SetProperty(ref _variableRef, value);
    }

    private IVariable? _variable;
    public IVariable? Variable
    {
        get => _variable;
        set => SetProperty(ref _variable, value);
    }

    private IEnumList? _list;
    public IEnumList? List
    {
        get => _list;
        set => SetProperty(ref _list, value);
    }

    private ObservableCollection<IEnumItem>? _visibleItems;
    public ObservableCollection<IEnumItem>? VisibleItems
    {
        get => _visibleItems;
        set => SetProperty(ref _visibleItems, value);
    }

    private IEnumItem? _selectedItem;
    public IEnumItem? SelectedItem
    {
        get => _selectedItem;
        set => SetProperty(ref _selectedItem, value);
    }

    public event EventHandler<ViewModelEventArgs>? ViewInitialised;

    private string? _searchText;
    public string? SearchText
    {
        get => _searchText;
        set
        {
            SetProperty(ref _searchText, value);

            InitList();
        }
    }

    public int SearchSelectionStart { get; set; }

    private bool _showValues;

    public bool ShowValues
    {
        get => _showValues;
        set
        {
            SetProperty(ref _showValues, value);
            InitList();
        }
    }

    public SelectValueViewModel()
    {
        // Starting from "" keeps InitList in its show-all branch; a null text would fail the
        // length check and fall into the filtering branch.
        SearchText = "";
        ShowValues = false;
    }

    public void InitDialog(string title, int listID, long currentSelection = 0)
    {
        IEnumList? list = null;

        if ((Factory.AppController.CurrentDevice as IDevice)?.Firmware?.EnumLists != null)
        {
            // The list stays null when the device, its firmware or its enum lists are missing,
            // which gives an empty dialog.
            list = (Factory.AppController.CurrentDevice as IDevice)!.Firmware!.EnumLists!.FindEnumListById(listID);
        }

        InitDialog(title, list, currentSelection);
    }

    public void InitDialog(string title, IEnumList? statusList, long currentSelection = 0)
    {
        Variable = null;
        List = statusList;
        Title = StringsGeneral.Select + ": " + title;
        InitList();
        // This is set after InitList, so the current value wins over the first-match selection
        // that a non-empty search makes.
        SelectedItem = List?.GetEnumItem(currentSelection);
        ViewInitialised?.Invoke(this, new ViewModelEventArgs(this));
    }

    public void InitDialog(IVariable variable)
    {
        Variable = variable;
        List = variable.Enumerations;
        Title = StringsGeneral.Select + ": " + Variable.Label;
        InitList();
        // The variable's current raw value, cast to long, picks the preselected item.
        SelectedItem = List?.GetEnumItem((long)Variable.RawValue);
        ViewInitialised?.Invoke(this, new ViewModelEventArgs(this));
    }

    public void InitDialog(IVariableReference variableRef)
    {
        Variable = null;
        VariableRef = variableRef;
        List = variableRef.Enumerations;
        Title = StringsGeneral.Select + ": " + VariableRef.Label;
        InitList();
        SelectedItem = List?.GetEnumItem((long)VariableRef.RawValue);
        ViewInitialised?.Invoke(this, new ViewModelEventArgs(this));
    }

    public void InitList()
    {
        // Replacing the collection rather than clearing it raises one VisibleItems change instead
        // of many item changes.
        VisibleItems = new ObservableCollection<IEnumItem>();

        if (List == null)
        {
            return;
        }

        if (SearchText?.Length < 1)
        {
            foreach (var listValue in List.EnumValues)
            {
                VisibleItems.Add(listValue);
            }
        }
        else
        {
            foreach (var listValue in List.EnumValues)
            {
                // Matching is a case-insensitive substring test, so "temp" finds a label such as
                // "Coolant Temp".
                if (listValue.Label.CaseInsensitiveContains(SearchText))
                {
                    VisibleItems.Add(listValue);
                }
            }

            // While a search is active, the first match becomes the selection; no match leaves the
            // previous selection in place.
            if (VisibleItems.Count > 0)
            {
                SelectedItem = VisibleItems[0];
            }
        }
    }
}
