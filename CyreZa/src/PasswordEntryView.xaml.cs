/*
 * Collects a password in a dialog. DialogTitle mirrors the window title into a label, Password and
 * MaxChars pass straight through to the PasswordBox, and each MaxChars change rewrites the warning
 * label through InitView. OK sets DialogResult to true, and the box takes focus once the window
 * loads.
 */
using CyreZa.Core.Languages;
using System.Windows;
using System.Windows.Media;

namespace CyreZa
{
    public partial class PasswordEntryView
    {
        public string DialogTitle
        {
            get { return Title; }
            set
            { 
                // A null title is stored as an empty string, and the label then shows the same
                // text.
                Title = value ?? "";
                labelTitle.Text = Title;
            }
        }

        public string Password
        { 
            get { return passwordBox.Password; }
            set { passwordBox.Password = value; }
        }

        public int MaxChars
        {
            get { return passwordBox.MaxLength; }
            set 
            { 
                passwordBox.MaxLength = value;
                InitView();
            }
        }

        public PasswordEntryView()
        {
            InitializeComponent();

            DialogTitle = "";
            // Goes through the MaxChars setter, so the warning label starts as the max-chars text
            // followed by 64, in green.
            MaxChars = 64;
        }


        public void InitView()
        {
            labelWarning.Text = $"{StringsGeneral.MaxChars}: {MaxChars}";
            labelWarning.Foreground = BrushGreen;
        }

        private static SolidColorBrush BrushRed = new SolidColorBrush(Colors.Red);
        private static SolidColorBrush BrushGreen = new SolidColorBrush(Colors.Green);

        private void bOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            passwordBox.Focus();
        }
    }
}
