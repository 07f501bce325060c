/*
 * Holds the state for the value selection dialog: the full IEnumList, the filtered VisibleItems
 * shown in the list, the selected item and the search text. Setting Title, SearchText or
 * ShowValues rebuilds VisibleItems through InitList. InitDialog therefore assigns List before
 * Title so the rebuild sees the list, and it sets the selection last.
 */
using Valvario.Common;
using Valvario.Common.MVVM;
using System.Collections.ObjectModel;

namespace Valvario.Wpf
{
    public class SelectValueViewModelBase : BindableBase
    {
        private string _title;
        private IEnumList _list;
        private ObservableCollection<IEnumItem> _visibleItems;
        private IEnumItem _selectedItem;
        private string _searchText;
        private bool _showValues;

        public string Title
        {
            get { return _title; }
            set
            {
                SetProperty(ref _title, value);
                InitList();
            }
        }
        public IEnumList List
        {
            get { return _list; }
            set { SetProperty(ref _list, value); }
        }
        public ObservableCollection<IEnumItem> VisibleItems
        {
            get { return _visibleItems; }
            set { SetProperty(ref _visibleItems, value); }
        }
        public IEnumItem SelectedItem
        {
            get { return _selectedItem; }
            set { SetProperty(ref _selectedItem, value); }
        }
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                SetProperty(ref _searchText, value);
                InitList();
            }
        }
        /// <summary>
        /// Plain auto-property without change notification, so bindings do not see later changes.
        /// </summary>
        public int SearchSelectionStart
        {
            get;
            set;
        }
        public bool ShowValues
        {
            get { return _showValues; }
            set
            {
                SetProperty(ref _showValues, value);
                InitList();
            }
        }

        public SelectValueViewModelBase() 
        { 
            // Starting SearchText as an empty string keeps it non-null; InitList returns early
            // here because List is still null.
            SearchText = "";
            ShowValues = false;
        }

        public void InitDialog(string title, IEnumList list, int currentSelection = 0)
        {
            List = list;
            Title = "Select: " + title;
            InitList();
            // Runs after the list rebuilds so the requested selection is not replaced by a search
            // match; a null List gives a null selection.
            SelectedItem = List?.GetEnumItem(currentSelection);
        }

        public void InitList()
        {
            // A new collection is assigned on every rebuild, which raises the VisibleItems change
            // for the bound list.
            VisibleItems = new ObservableCollection<IEnumItem>();
            if (List == null)
                return;
            // A null or empty search shows every item and leaves the selection alone.
            if ((SearchText?.Length ?? 0) < 1)
            {
                foreach (var item in List.EnumValues)
                {
                    VisibleItems.Add(item);
                }
            }
            else
            {
                foreach (var item in List.EnumValues)
                {
                    // Matching is a current-culture, case-insensitive substring test on Label. For
                    // example, "open" keeps "Open" and "Open 50%" but drops "Closed".
                    if(item.Label.CaseInsensitiveContains(SearchText ?? "", System.StringComparison.CurrentCultureIgnoreCase))
                    {
                        VisibleItems.Add(item);
                    }
                }
                // The first match becomes the selection. With no matches, the previous
                // SelectedItem stays even though it is no longer visible.
                if (VisibleItems.Count > 0)
                {
                    SelectedItem = VisibleItems[0];
                }

            }
        }

    }
}
