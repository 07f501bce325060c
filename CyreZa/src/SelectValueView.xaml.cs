/*
 * Lets the user pick one item from a list held by a SelectValueViewModel. Each constructor creates
 * that view model, initialises it from a list ID, an IEnumList or a variable, and binds it. The
 * two variable constructors can seed the search box with the key that opened the dialog; otherwise
 * focus goes to the selected list item. Keys then move focus between the two: Up and Down go to
 * the list, and other keys go back to the search box. OK or a double-click closes with
 * DialogResult true only when an item is selected.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyreZa.Core;
using CyreZa.Core.Languages;
using Valvario.Common;

namespace CyreZa
{
    public partial class SelectValueView
    {
        private SelectValueViewModel VM;
        /// <summary>
        /// False until the first TextChanged on the search box, so the caret is moved to the end
        /// only once.
        /// </summary>
        private bool _loaded;
        public IEnumItem SelectedItem { get { return VM.SelectedItem; } }

        public SelectValueView(string title, int listID, long currentSelection=0)
        {
            InitializeComponent();

            VM = new SelectValueViewModel();
            VM.InitDialog(title, listID, currentSelection);

            DataContext = VM;
            FocusSelectedItem();
        }

        public SelectValueView(string title, IEnumList statusList, long currentSelection = 0)
        {
            InitializeComponent();
            VM = new SelectValueViewModel();
            DataContext = VM;

            VM.InitDialog(title, statusList, currentSelection);
            FocusSelectedItem();
        }

        public SelectValueView(IVariable variable, string keyPressed = null)
        {
            InitializeComponent();
             VM = new SelectValueViewModel();
            DataContext = VM;

            VM.InitDialog(variable);
            if(!InitSearch(keyPressed))
                FocusSelectedItem();
        }

        public SelectValueView(IVariableReference variableRef, string keyPressed = null)
        {
            InitializeComponent();
             VM = new SelectValueViewModel();
            DataContext = VM;

            VM.InitDialog(variableRef);
            if(!InitSearch(keyPressed))
                FocusSelectedItem();
        }

        private bool InitSearch(string? keyPressed)
        {
            // A lone "=" counts as no search; otherwise one leading "=" is stripped, so "=ab"
            // searches for "ab".
            if (keyPressed.HasData() && keyPressed != "=")
            {
                if (keyPressed.StartsWith("="))
                {
                    keyPressed = keyPressed.Remove(0, 1);
                }
                VM.SearchText = keyPressed;
                tbSearch.Focus();
                tbSearch.SelectionStart = tbSearch.Text.Length;
                return true;
            }
            // Without a usable key the search box still gets focus, but false tells the caller to
            // run FocusSelectedItem, which moves focus to the list.
            tbSearch.Focus();
            tbSearch.SelectionStart = tbSearch.Text.Length;
            return false;
        }

        private void FocusSelectedItem()
        {
            if(!lbItemList.IsFocused)
                lbItemList.Focus();
            lbItemList.ScrollIntoView(VM.SelectedItem);

            // Focus on the selected ListBoxItem
            ListBoxItem? lbi = (ListBoxItem)lbItemList.ItemContainerGenerator.ContainerFromItem(lbItemList.SelectedItem);
            if (lbi == null && lbItemList.Items.Count > 0)
                lbi = (ListBoxItem?)lbItemList.ItemContainerGenerator.ContainerFromItem(lbItemList.Items[0]);
            lbi?.Focus();
        }

        public void CloseOK()
        {
            // With no selection the call does nothing, so the dialog stays open.
            if(SelectedItem != null)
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
            // Any key other than Up or Down pressed while the list has focus sends focus to the
            // search box with the caret at the end, so typing continues the search.
            if(e.Key != Key.Up && e.Key != Key.Down && !tbSearch.IsFocused)
            {
                tbSearch.Focus();
                tbSearch.SelectionStart = tbSearch.Text.Length;
            }
        }

        private void tbSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Need to redirect Arrow keys to the List so selection moves up and down. 
            if(e.Key == Key.Down || e.Key == Key.Up)
            {
                FocusSelectedItem();
            }
        }
        // puts cursor afterText in the textbox instead of at the start (default behavior).
        private void tbSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only the first change moves the caret to the end, which covers text set during
            // construction; later edits keep the user's caret where it is.
            if (!_loaded)
            {
                tbSearch.SelectionStart = tbSearch.Text.Length;
                _loaded = true;
            }
        }
    }
}
