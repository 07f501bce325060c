/*
 * Shows a firmware update dialog for one device. The constructor builds the view model from
 * Factory.Regions, binds it as DataContext and subscribes to its close request before handing it
 * the device. It then sorts the file grid by version, newest first. Both the view model's close
 * request and the close button ask VM.CloseWindow before setting DialogResult and closing. The
 * Closing handler cancels any close while VM.CanClose is false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

using Valvario;
using Syncfusion.Windows.Shared;
using CyreZa.Core;

namespace CyreZa
{
    public partial class FirmwareUpdateView : ChromelessWindow
    {
        private FirmwareUpdateViewModel VM;

        private ApplicationController _appController;

        public FirmwareUpdateView(IValvarioDevice device)
        {
            InitializeComponent();

            _appController = ApplicationController.GetInstance();

            VM = new FirmwareUpdateViewModel(Factory.Regions);
            this.DataContext = VM;

            // Subscribing before SetDevice means any close request raised from then on reaches
            // OnCloseRequested.
            VM.RequestClose += OnCloseRequested;

            VM.SetDevice(device);

            SortFiles();
        }

        private void OnCloseRequested(object sender, EventArgs e)
        {
            if (VM.CloseWindow())
            {
                DialogResult = true;
                Close();
            }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            if (VM.CloseWindow())
            {
                DialogResult = true;
                Close();
            }
        }

        private void ChromelessWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!VM.CanClose)
            {
                e.Cancel = true;
            }
        }

        private void SortFiles()
        {
            System.ComponentModel.ListSortDirection direction = System.ComponentModel.ListSortDirection.Descending;
            gridFiles.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription(colVersion.SortMemberPath, direction));

            foreach (DataGridColumn col in gridFiles.Columns)
            {
                // Clearing every column's arrow first leaves only the version column marked,
                // matching the single sort description added above.
                col.SortDirection = null;
            }

            colVersion.SortDirection = direction;
            // Refresh reapplies the sort to the items already in the grid.
            gridFiles.Items.Refresh();
        }
    }
}
