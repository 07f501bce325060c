/*
 * Chromeless window whose content is defined entirely by its XAML; the code only loads it.
 */
using Syncfusion.Windows.Shared;
using System;
using System.CodeDom.Compiler;
using System.Windows;

namespace CyreZa
{
    public partial class CANSnifferDialogView : ChromelessWindow
    {
        public CANSnifferDialogView()
        {
            InitializeComponent();
        }

        private void ChromelessWindow_Closed(object sender, EventArgs e)
        {

        }
    }
}
