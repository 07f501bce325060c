/*
 * Hosts an options dialog driven by an OptionsViewModel, and turns the view model's close request
 * into the window's DialogResult while the window is loaded. Two input filters reject typed text
 * that is not a decimal or an integer number.
 */
using CyreZa.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Valvario.Common;

namespace CyreZa
{
    public partial class OptionsView
    {
        private OptionsViewModel VM;

        public OptionsView(int tabIndex = 0)
        {
            VM = new OptionsViewModel();
            // Set before InitializeComponent so bindings in the XAML already resolve against VM
            // when the controls are built.
            DataContext = VM;

            InitializeComponent();
            VM.SelectedTabIndex = tabIndex;
        }

        private void ChromelessWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed on Loaded and removed on Unloaded, so the view model holds this handler
            // only while the window is loaded.
            if(VM != null)
                VM.DialogCloseRequested += VM_DialogCloseRequested;
            VM?.OnLoaded();
        }

        private void ChromelessWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            VM?.OnUnloaded();
            if(VM != null)
                VM.DialogCloseRequested -= VM_DialogCloseRequested;
        }

        private void VM_DialogCloseRequested(object sender, DialogEventArgs e)
        {
            // Only OK maps to true; Cancel and Button3 both give false. Setting DialogResult
            // requires the window to have been opened with ShowDialog.
            if (e.DialogResult == Valvario.Common.DialogThreeButtons.OK)
                DialogResult = true;
            else
                DialogResult = false;

            Close();
        }

        private void FilterDecimalTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled drops the typed text, so text reaches the box only when it
            // passes the check.
            e.Handled = !e.Text.IsTextDecimalNumeric();
        }

        private void FilterNumericTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.IsTextIntegerNumeric();
        }
    }
}
