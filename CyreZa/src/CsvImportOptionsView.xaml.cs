/*
 * Dialog code-behind that builds a CsvImportOptionsViewModel for the file and closes when the view
 * model asks; ImportOptions reads straight through to the view model.
 */
using CyreZa.Core;
using Prism.Services.Dialogs;
using Syncfusion.Windows.Shared;

namespace CyreZa
{
    /// <summary>
    /// CSV import options dialog over CsvImportOptionsViewModel; ImportOptions holds the choice
    /// after OK.
    /// </summary>
    public partial class CsvImportOptionsView : ChromelessWindow
    {
        private readonly CsvImportOptionsViewModel _viewModel;

        public CsvImportOptions ImportOptions => _viewModel.ImportOptions;

        public CsvImportOptionsView(string filePath)
        {
            InitializeComponent();
            _viewModel = new CsvImportOptionsViewModel(filePath);
            _viewModel.RequestClose += OnRequestClose;
            DataContext = _viewModel;
        }

        private void OnRequestClose(IDialogResult result)
        {
            // Any result other than OK gives false, which closes the dialog as cancelled.
            DialogResult = result.Result == ButtonResult.OK;
        }
    }
}
