/*
 * Restores the width of the grid's first column from the TuningSettingsContentWidth setting on
 * construction, with 700 passed as the default. It writes the width back whenever a splitter drag
 * ends, and both values go through LimitToRange with 50 and 5000. A setting of zero or less leaves
 * the width set in markup.
 */
using System.Windows;
using System.Windows.Controls;
using CyreZa.Core;
using Valvario.Common;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for InputOutputConfigView.xaml
    /// </summary>
    public partial class InputOutputConfigView : UserControl
    {
        public InputOutputConfigView()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because grid only exists after it.
            SetWindowStates();
        }

        private void SetWindowStates()
        {
            double contentWidth = AppConfig.Read<int>("Views", "TuningSettingsContentWidth", 700);

            if (contentWidth > 0)
            {
                var contentWidthLimited = contentWidth.LimitToRange(50, 5000d);
                grid.ColumnDefinitions[0].Width = new GridLength(contentWidthLimited);
            }
        }

        private void GridSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (grid.ColumnDefinitions.Count > 0)
            {
                var contentWidth = grid.ColumnDefinitions[0].Width.Value;

                AppConfig.Write("Views", "TuningSettingsContentWidth", contentWidth.LimitToRange(50, 5000d));
            }
        }
    }
}
