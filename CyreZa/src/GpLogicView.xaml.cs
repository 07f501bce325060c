/*
 * Restores the width of the grid's first column from the UserFunctionContentWidth setting on
 * construction, with 700 passed as the default. It writes the width back whenever a splitter drag
 * ends, and both values go through LimitToRange with 50 and 5000. A setting of zero or less leaves
 * the width set in markup.
 */
using System.Windows.Controls;
using Valvario.Common;
using CyreZa.Core;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for GpLogicView.xaml
    /// </summary>
    public partial class GpLogicView : UserControl
    {
        public GpLogicView()
        {
            InitializeComponent();

            // Must follow InitializeComponent, because grid only exists after it.
            SetWindowStates();
        }

        private void SetWindowStates()
        {
            // Content
            double contentWidth = AppConfig.Read<int>("Views", "UserFunctionContentWidth", 700);

            if (contentWidth > 0)
            {
                double contentWidthLimited = contentWidth.LimitToRange(50, 5000d);
                grid.ColumnDefinitions[0].Width = new System.Windows.GridLength(contentWidthLimited);
            }
        }

        private void OnScriptingSplitterDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (grid.ColumnDefinitions.Count > 0)
            {
                double contentWidth = grid.ColumnDefinitions[0].Width.Value;

                AppConfig.Write("Views", "UserFunctionContentWidth", contentWidth.LimitToRange(50, 5000d));
            }
        }
    }
}
