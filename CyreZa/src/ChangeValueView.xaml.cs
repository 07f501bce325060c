using System.Globalization;
using System.Windows;
using CyreZa.Core;
using Prism.Services.Dialogs;
using Syncfusion.Windows.Shared;

namespace CyreZa
{
    /// <summary>
    /// Entry of a change to a value: an optional operator ("=", "+", "-", "*", "/", "^") followed by
    /// a number, e.g. "+2.5" adds 2.5 and "=-3" sets -3. The text starts with the key that opened
    /// the dialog.
    /// </summary>
    public partial class ChangeValueView : ChromelessWindow
    {
        private readonly ChangeValueViewModel _viewModel = new ChangeValueViewModel();

        /// <summary>
        /// How the entered number is applied; Invalid until OK gives a valid entry.
        /// </summary>
        public VariableChangeModes ChangeMode { get; private set; } = VariableChangeModes.Invalid;

        /// <summary>
        /// The number entered after the operator.
        /// </summary>
        public double ChangeValue { get; private set; }

        public ChangeValueView(IVariable variable, string keyPressed)
            : this(variable, keyPressed, variable?.DisplayValue ?? 0)
        {
        }

        public ChangeValueView(IVariableReference variableRef, string keyPressed)
            : this(variableRef?.Variable, keyPressed, variableRef?.DisplayValue ?? 0)
        {
        }

        /// <summary>
        /// A table change applies to all selected cells, so no single current value is passed.
        /// </summary>
        public ChangeValueView(ITable4D table, string keyPressed, bool isTable)
            : this(table, keyPressed, isTable ? 0 : table?.DisplayValue ?? 0)
        {
        }

        private ChangeValueView(IVariable variable, string keyPressed, double currentValue)
        {
            InitializeComponent();
            var parameters = new DialogParameters();
            parameters.Add("Title", Core.Languages.StringsGeneral.ChangeValueViewTitle);
            parameters.Add("Variable", variable);
            parameters.Add("KeyPressed", keyPressed ?? "");
            parameters.Add("CurrentValue", currentValue);
            _viewModel.OnDialogOpened(parameters);
            _viewModel.RequestClose += OnRequestClose;
            DataContext = _viewModel;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The caret goes after the key that opened the dialog, so typing continues the entry.
            tbValue.Focus();
            tbValue.CaretIndex = tbValue.Text.Length;
        }

        private void OnRequestClose(IDialogResult result)
        {
            if (result.Result != ButtonResult.OK)
            {
                DialogResult = false;
                return;
            }

            if (!TryParseEntry(_viewModel.EditString, out var mode, out var value))
            {
                // The dialog stays open so the entry can be corrected.
                _viewModel.WarningText = Core.Languages.StringsGeneral.Error;
                _viewModel.WarningTextColor = "#FFFF0000";
                return;
            }

            ChangeMode = mode;
            ChangeValue = value;
            DialogResult = true;
        }

        /// <summary>
        /// Splits the entry into its operator and number; with no operator the value is set.
        /// </summary>
        private static bool TryParseEntry(string? text, out VariableChangeModes mode, out double value)
        {
            text = (text ?? "").Trim();
            mode = VariableChangeModes.Equals;
            if (text.Length > 0)
            {
                switch (text[0])
                {
                    case '=': mode = VariableChangeModes.Equals; break;
                    case '+': mode = VariableChangeModes.Add; break;
                    case '-': mode = VariableChangeModes.Subtract; break;
                    case '*': mode = VariableChangeModes.Multiply; break;
                    case '/': mode = VariableChangeModes.Divide; break;
                    case '^': mode = VariableChangeModes.Exponent; break;
                }
                if (!char.IsDigit(text[0]) && text[0] != '.')
                {
                    text = text.Substring(1).Trim();
                }
            }

            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
