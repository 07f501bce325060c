/*
 * Asks a question with up to three buttons and records in QuestionResult which one closed the
 * window; the third button is shown only when button3Text has data. Each button handler sets the
 * result and then closes.
 */
using System.Windows;
using Valvario.Common;

namespace CyreZa
{
    public partial class QuestionView
    {
        /// <summary>
        /// Closing the window any other way leaves this at its current value, so callers read it
        /// after ShowDialog returns.
        /// </summary>
        public DialogThreeButtons QuestionResult { get; set; }

        public QuestionView(string title, string question, string okText = "OK", string cancelText = "Cancel", string button3Text = "")
        {
            InitializeComponent();
            Title = title;
            tbQuestion.Text = question;

            bOK.Content = okText;
            bCancel.Content = cancelText;
            bButton3.Content = button3Text;
            bButton3.Visibility = button3Text.HasData() ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnOkClicked(object sender, RoutedEventArgs e)
        {
            QuestionResult = DialogThreeButtons.OK;
            Close();
        }

        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            QuestionResult = DialogThreeButtons.Cancel;
            Close();
        }

        private void OnButton3Clicked(object sender, RoutedEventArgs e)
        {
            QuestionResult = DialogThreeButtons.Button3;
            Close();
        }
    }
}
