/*
 * Runs a modal dialog for picking one item from an IEnumList. The constructor creates a
 * SelectValueViewModelBase as the DataContext, loads it with the title, list and current
 * selection, and then moves keyboard focus to the selected list entry. Key handlers pass focus
 * between the list and the search box: typing goes to the search box, and Up or Down returns to
 * the list. OK or a double-click closes the dialog with DialogResult true only when an item is
 * selected, so after the dialog closes the caller reads SelectedItem.
 */
using Valvario.Common;
using Valvario.Wpf;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MdefEditor
{
    /// <summary>
    /// Interaction logic for SelectValueView.xaml
    /// </summary>
    public partial class SelectValueView : Window
    {
        private SelectValueViewModelBase VM;

        public IEnumItem SelectedItem => VM.SelectedItem;

        public SelectValueView(string title, IEnumList list, int currentSelection = 0)
        {
            InitializeComponent();
            VM = new SelectValueViewModelBase();
            DataContext = VM;

            // Initialising the view model before FocusSelectedItem means SelectedItem is already
            // set when the list scrolls to it.
            VM.InitDialog(title, list, currentSelection);

            FocusSelectedItem();
        }

        /// <summary>
        /// Strips one leading "=" from the key text and hands the rest to SearchText, whose setter
        /// refilters the list; for example "=ab" searches "ab". A lone "=" or text HasData rejects
        /// leaves the search unchanged and only focuses the box, returning false.
        /// </summary>
        bool InitSearch(string keyPressed)
        {
            if (keyPressed.HasData() && keyPressed != "=")
            {
                if (keyPressed.StartsWith("="))
                {
                    keyPressed = keyPressed.Remove(0, 1);
                }

                VM.SearchText = keyPressed;

                tbSearch.Focus();
                // Puts the caret after the existing search text so further typing appends to it.
                tbSearch.SelectionStart = tbSearch.Text.Length;

                return true;
            }
            else
            {
                tbSearch.Focus();
                tbSearch.SelectionStart = tbSearch.Text.Length;

                return false;
            }
        }

        void FocusSelectedItem()
        {
            if (lbItemList.IsFocused == false)
                lbItemList.Focus();

            // Scrolling first gives the selected item a generated container; off-screen items may
            // have none, and ContainerFromItem would then return null.
            lbItemList.ScrollIntoView(VM.SelectedItem);
            var selectedContainer = (ListBoxItem)lbItemList.ItemContainerGenerator.ContainerFromItem(lbItemList.SelectedItem);
            // With no selection or no container, focus falls back to the first item's container,
            // and if none exists the list box itself keeps focus.
            if ((selectedContainer == null) && (lbItemList.Items.Count > 0))
            {
                selectedContainer = (ListBoxItem)lbItemList.ItemContainerGenerator.ContainerFromItem(lbItemList.Items[0]);
            }

            if (selectedContainer != null)
            {
                selectedContainer.Focus();
            }
        }

        public void CloseOK()
        {
            // With nothing selected, OK and double-click leave the dialog open.
            if (SelectedItem != null)
            {
                DialogResult = true;
                Close();
            }
        }

        private void bOK_Click(object sender, RoutedEventArgs e)
        {
            CloseOK();
        }
        private void bCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Item_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                CloseOK();
            }
        }

        private void lbItemList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Any key except Up or Down moves focus to the search box before the list handles it,
            // so typing while the list is focused continues in the search text.
            if ((e.Key != Key.Up) && (e.Key != Key.Down) && !tbSearch.IsFocused)
            {
                tbSearch.Focus();
                tbSearch.SelectionStart = tbSearch.Text.Length;
            }
        }

        private void tbSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Up or Down in the search box moves focus to the selected list entry so the arrows
            // navigate the list.
            if ((e.Key == Key.Down) || (e.Key == Key.Up))
            {
                FocusSelectedItem();
            }
        }

        /// <summary>
        /// Only the first text change moves the caret to the end, covering text set before the user
        /// types; later edits keep the user's caret.
        /// </summary>
        bool _loaded = false;
        private void tbSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_loaded)
            {
                tbSearch.SelectionStart = tbSearch.Text.Length;
                _loaded = true;
            }
        }
    }
}
