/*
 * Provides a TextBox that rejects non-numeric typed input and, on losing focus or on Enter,
 * rewrites its text in a chosen number format and then pushes the text to the binding source.
 * Formatting, DecimalPlaces and AllowDecimals decide the format, and AllowDecimals and
 * AllowNegative decide which keystrokes are accepted.
 */
using Valvario.Common;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Valvario.Wpf
{

    public class NumericTextBox : TextBox
    {
        /// <summary>
        /// A negative value means no fixed number of decimal places.
        /// </summary>
        public int DecimalPlaces { get; set; } = -1;
        public bool AllowDecimals { get; set; } = true;
        public bool AllowNegative { get; set; } = true;

        /// <summary>
        /// An empty string means no custom format string is applied.
        /// </summary>
        public string Formatting { get; set; } = "";

        public NumericTextBox()
        {
        }
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            base.OnPreviewTextInput(e);

            if (AllowDecimals)
            {
                // Only the newly typed fragment in e.Text is checked, not the resulting content;
                // marking the event handled rejects that input.
                e.Handled = !InputExtensions.IsTextDecimalNumeric(e.Text, AllowNegative);
            }
            else
            {
                e.Handled = !InputExtensions.IsTextIntegerNumeric(e.Text, AllowNegative);

            }
        }

        private string _lastText = "";

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            FormatText();

            // The explicit UpdateSource sends the reformatted text to the bound property rather
            // than the raw input.
            this.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if ((e.Key == Key.Return) || (e.Key == Key.Enter))
            {
                FormatText();
                this.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
        }

        private void FormatText()
        {
            // Blank text is left as it is, so an empty field is not turned into a number.
            if (string.IsNullOrWhiteSpace(Text))
            {
                return;
            }
            _lastText = Text;

            // NumberStyles.Any with the current culture also accepts group separators, currency
            // symbols and exponents. Text that fails to parse stays unchanged.
            if (decimal.TryParse(Text, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal number))
            {
                string formattedNumber;
                // Formatting takes precedence over DecimalPlaces, then AllowDecimals, then whole
                // numbers. For example, DecimalPlaces 2 turns 3.14159 into 3.14, and the F0 branch
                // turns 2.7 into 3.
                if (!string.IsNullOrEmpty(Formatting))
                {
                    // Wenn ein Format-String angegeben ist, diesen verwenden
                    formattedNumber = number.ToString(Formatting, CultureInfo.CurrentCulture);
                }
                else if (DecimalPlaces >= 0)
                {
                    // Nur für die spezifizierte Anzahl Stellen formatieren
                    formattedNumber = number.ToString($"F{DecimalPlaces}", CultureInfo.CurrentCulture);
                }
                else if (AllowDecimals)
                {
                    // Wenn AllowDecimals true ist, die volle Anzahl der Dezimalstellen zeigen
                    formattedNumber = number.ToString();
                }
                else
                {
                    // Nur ganze Zahlen anzeigen
                    formattedNumber = number.ToString("F0", CultureInfo.CurrentCulture);
                }

                Text = formattedNumber;
            }
        }
    }
}
