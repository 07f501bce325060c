using System.Globalization;
using System.Windows;
using CyreZa.Core;
using Syncfusion.Windows.Shared;

namespace CyreZa
{
    /// <summary>
    /// Direct entry of a number, a text, or a number then a text. The caller sets the inputs before
    /// ShowDialog and reads NewValue / NewText when DialogResult is true.
    /// </summary>
    public partial class DirectEntryView : ChromelessWindow
    {
        public DirectEntryModes Mode { get; set; } = DirectEntryModes.Numeric;

        public string DialogTitle { get; set; } = "";

        /// <summary>
        /// Start text of the number; a leading "=" from the key that opened the dialog is dropped.
        /// </summary>
        public string InitialNumericInput { get; set; } = "";

        public string InitialTextInput { get; set; } = "";

        public double Min { get; set; } = double.MinValue;

        public double Max { get; set; } = double.MaxValue;

        public int MaxChars { get; set; } = 64;

        public double NewValue { get; private set; }

        public string NewText { get; private set; } = "";

        public DirectEntryView()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Title = DialogTitle;
            tbNumeric.Text = (InitialNumericInput ?? "").TrimStart('=');
            tbText.Text = InitialTextInput ?? "";
            tbText.MaxLength = MaxChars;
            tbNumeric.Visibility = Mode == DirectEntryModes.Text ? Visibility.Collapsed : Visibility.Visible;
            tbText.Visibility = Mode == DirectEntryModes.Numeric ? Visibility.Collapsed : Visibility.Visible;

            var box = Mode == DirectEntryModes.Text ? tbText : tbNumeric;
            box.Focus();
            box.CaretIndex = box.Text.Length;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            if (Mode != DirectEntryModes.Text)
            {
                var text = tbNumeric.Text.Trim();
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
                    && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    tbWarning.Text = Core.Languages.StringsGeneral.Error;
                    return;
                }

                // A value outside the limits keeps the dialog open with the limits shown.
                if (value < Min || value > Max)
                {
                    tbWarning.Text = $"{Core.Languages.StringsGeneral.Min}:{Min}, {Core.Languages.StringsGeneral.Max}:{Max}";
                    return;
                }

                NewValue = value;
            }

            if (Mode != DirectEntryModes.Numeric)
            {
                NewText = tbText.Text;
            }

            DialogResult = true;
        }
    }
}
