/*
 * About dialog window. When it loads it shows App.VersionString after a "Version: " prefix, and
 * its OK button closes it with a true dialog result.
 */
using Syncfusion.Windows.Shared;
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace CyreZa
{
    public partial class AboutView : ChromelessWindow
    {
        public AboutView()
        {
            InitializeComponent();
        }

        private void AboutWindow_Loaded(object sender, RoutedEventArgs e)
        {
            tbVersion.Text = "Version: " + App.VersionString;
        }

        private void AboutWindow_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        private void bOK_Click(object sender, RoutedEventArgs e)
        {
            // WPF only allows DialogResult to be set when the window was opened with ShowDialog;
            // otherwise it throws.
            DialogResult = true;
            Close();
        }
    }
}
