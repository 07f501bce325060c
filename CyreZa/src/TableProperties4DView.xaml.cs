/*
 * Shows a dialog that edits the properties of a 4D table through a TableSetup4DViewModel built
 * from this window and the table. OK sets DialogResult to true and closes only when UpdateTable
 * succeeds; Cancel sets it to false and closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Valvario.Common;
using CyreZa.Core;
using Syncfusion.Windows.Shared;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for TableSetup4DView.xaml
    /// </summary>
    public partial class TableProperties4DView : ChromelessWindow
    {
        TableSetup4DViewModel ViewModel;
        ITable4D _table;

        public TableProperties4DView(ITable4D table4D)
        {
            InitializeComponent();

            _table = table4D;
            ViewModel = new TableSetup4DViewModel(this, _table);
            DataContext = ViewModel;
        }

        private void bOK_Click(object sender, RoutedEventArgs e)
        {
            // When UpdateTable returns false, the dialog stays open and DialogResult is left
            // unset.
            if (ViewModel.UpdateTable())
            {
                this.DialogResult = true;
                this.Close();
            }
        }

        private void bCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
