/*
 * Shows the bit layout of a CAN frame as a grid with one row per byte and eight bit columns, each
 * cell coloured by that bit's usage flags. RefreshBitView sizes the grid from the frame, stores
 * its flags and invalidates the data cells, so bitsGrid_QueryCellInfo recomputes each cell's label
 * and brush when the grid asks for it. Refreshes are triggered by static frame and parameter
 * events and by the view model's layout event. These subscriptions are added in the Loaded handler
 * and removed in the Unloaded handler. The width of the left grid column is restored from
 * application settings and saved back to them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Valvario.Common;
using Valvario.Wpf;
using CyreZa.Core;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for CanStreamView.xaml
    /// </summary>
    public partial class CANStreamView : UserControl
    {
        /// <summary>
        /// Shared styling object from TableStyling.GetInstance, supplying the header and selection
        /// settings, cell sizes and brushes used by this view.
        /// </summary>
        private TableStyling _tableStyling;
        /// <summary>
        /// Taken from the DataContext on the first Loaded event; stays null if the DataContext is
        /// not a CANStreamViewModel, and then only the static events trigger refreshes.
        /// </summary>
        private CANStreamViewModel _viewModel;

        public CANStreamView()
        {
            InitializeComponent();
            // Must be set before InitBitsTable, which reads its header and selection settings.
            _tableStyling = TableStyling.GetInstance();

            // Both calls rely on grid and bitsGrid, which InitializeComponent creates.
            SetWindowStates();
            InitBitsTable();
        }

        private void SetWindowStates()
        {
            // Content
            double contentWidth = AppConfig.Read<int>("Views", "CANStreamContentWidth", 700);

            // A stored value of zero or less keeps the column width set in markup; any other value
            // is passed through LimitToRange with 50 and 5000 before it is applied.
            if (contentWidth > 0)
            {
                double contentWidthLimited = contentWidth.LimitToRange(50, 5000d);
                grid.ColumnDefinitions[0].Width = new GridLength(contentWidthLimited);
            }
        }

        #region Controls

        /// <summary>
        /// Usage flags of the frame shown last, indexed by bit number (byte index times 8 plus bit
        /// position); null until the first RefreshBitView, so until then every data cell is drawn
        /// black.
        /// </summary>
        private int[] _bitsFlags;

        #endregion

        #region Generic Methods
        public void InitBitsTable()
        {
            var treeTable = bitsGrid;
            // Removing the row and column resize controllers keeps users from dragging the fixed
            // bit-cell sizes.
            var resizeRowsMouseController = treeTable.MouseControllerDispatcher.Find("ResizeRowsMouseController");
            treeTable.MouseControllerDispatcher.Remove(resizeRowsMouseController);
            var resizeColumnsMouseController = treeTable.MouseControllerDispatcher.Find("ResizeColumnsMouseController");
            treeTable.MouseControllerDispatcher.Remove(resizeColumnsMouseController);

            treeTable.Model.Options.EnterKeyBehaviour = Syncfusion.Windows.Controls.Grid.EnterKeyBehaviour.None;

            treeTable.Model.Options.AllowSelection = Syncfusion.Windows.Controls.Grid.GridSelectionFlags.None;
            treeTable.Model.Options.HighlightSelectionAlphaBlend = _tableStyling.SelectionAlpha;
            treeTable.Model.Options.HighlightSelectionBorder = _tableStyling.SelectionBorder;
            treeTable.Model.Options.HighlightSelectionBorderWidth = _tableStyling.SelectionBorderThickness;

            treeTable.Model.Options.DrawSelectionOptions = Syncfusion.Windows.Controls.Grid.GridDrawSelectionOptions.DrawFrame;

            treeTable.Model.Options.ExcelLikeSelectionFrame = true;
            treeTable.Model.Options.ExcelLikeFreezePane = true;
            treeTable.Model.Options.ExcelLikeCurrentCell = true;

            // HeaderStyle -> where only the headers column and headers rows should be styled
            treeTable.Model.HeaderStyle.Background = _tableStyling.HeaderBackground;
            treeTable.Model.HeaderStyle.Foreground = _tableStyling.HeaderForeground;
            treeTable.Model.HeaderStyle.Borders.All = _tableStyling.HeaderBorder;
            treeTable.Model.HeaderStyle.ReadOnly = true;
            treeTable.Model.HeaderStyle.VerticalAlignment = VerticalAlignment.Center;
            treeTable.Model.HeaderStyle.HorizontalAlignment = HorizontalAlignment.Center;

            //  changed: default - allow Cut and Paste
            treeTable.Model.Options.CopyPasteOption = Syncfusion.Windows.Controls.Grid.CopyPaste.None;
            treeTable.Model.Options.CopyPasteOption |= Syncfusion.Windows.Controls.Grid.CopyPaste.Cut;
            treeTable.Model.Options.CopyPasteOption |= Syncfusion.Windows.Controls.Grid.CopyPaste.Paste;
            treeTable.Model.Options.CopyPasteOption |= Syncfusion.Windows.Controls.Grid.CopyPaste.PasteOver;
        }

        /// <summary>
        /// Sizes the grid to one row per frame byte plus a header row, and to eight bit columns
        /// plus a header column; for MaxLength 8 that is 9 rows by 9 columns. A null frame leaves
        /// the grid as it was.
        /// </summary>
        public void RefreshBitView(CanFrame frame)
        {
            if (frame == null)
                return;

            int bytes = 0;
            int bits = 8;
            if (frame != null)
            {
                bytes = frame.MaxLength;
            }

            Factory.RunDispatcherAction(() =>
            {
                bitsGrid.Model.RowCount = bytes + 1;
                bitsGrid.Model.ColumnCount = bits + 1;

                bitsGrid.Model.ColumnWidths.DefaultLineSize = _tableStyling.BitCellWidth;
                bitsGrid.RowHeights.DefaultLineSize = _tableStyling.BitCellHeight;
                // Column 0 holds the "Byte n" labels and gets a fixed width of 52 instead of the
                // bit-cell default.
                bitsGrid.Model.ColumnWidths.SetRange(0, 0, 52);

                // The flags are swapped in the same dispatcher action that resizes the grid, so
                // the later cell queries see flags that match the new size.
                _bitsFlags = frame.BitUseageFlags;

                // Invalidating rows 1 to MaxLength and columns 1 to 8 makes the grid query those
                // data cells again, so their colours follow the new flags.
                bitsGrid.Model.InvalidateCell(Syncfusion.Windows.Controls.Grid.GridRangeInfo.Cells(1, 1, frame.MaxLength, 8));
            });
        }

        #endregion

        #region Widget Action Handlers

        /// <summary>
        /// Saves the left column's current width, passed through LimitToRange with 50 and 5000,
        /// under the key that SetWindowStates reads.
        /// </summary>
        private void GridSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (grid.ColumnDefinitions.Count > 0)
            {
                double contentWidth = grid.ColumnDefinitions[0].Width.Value;

                AppConfig.Write("Views", "CANStreamContentWidth", contentWidth.LimitToRange(50, 5000d));
            }
        }

        private void TextBox_FilterNumericOnly(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Marking the event handled rejects the typed text, so only input that
            // IsTextIntegerNumeric accepts reaches the text box.
            e.Handled = !e.Text.IsTextIntegerNumeric(true);
        }

        private void OnFrameLayoutChanged(object sender, CANFrameEventArgs e)
        {
            RefreshBitView(e.Frame);
        }

        private void OnSelectedParameterChanged(object sender, CANFrameEventArgs e)
        {
            RefreshBitView(e.Frame);
        }

        /// <summary>
        /// Any parameter value change redraws the view model's selected frame, whichever parameter
        /// changed; RefreshBitView ignores a null selection.
        /// </summary>
        private void OnParameterValueChanged(object sender, VariableEventArgs e)
        {
            if (_viewModel != null)
            {
                RefreshBitView(_viewModel.SelectedFrame);
            }
        }

        private void bitsGrid_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Builds each cell on demand. The corner reads "Bit", row 0 shows bit positions 7 down to
        /// 0 (8 minus the column index), and column 0 shows "Byte 0", "Byte 1" and so on. Data
        /// cells show their absolute bit number.
        /// </summary>
        private void bitsGrid_QueryCellInfo(object sender, Syncfusion.Windows.Controls.Grid.GridQueryCellInfoEventArgs e)
        {
            if (e.Cell.ColumnIndex == 0 && e.Cell.RowIndex == 0)
            {
                e.Style.Background = _tableStyling.HeaderBackground;
                e.Style.Foreground = _tableStyling.HeaderForeground;
                e.Style.CellValue = "Bit";
            }
            else if (e.Cell.RowIndex == 0)
            {
                e.Style.Background = _tableStyling.HeaderBackground;
                e.Style.Foreground = _tableStyling.HeaderForeground;
                e.Style.CellValue = $"{7 - e.Cell.ColumnIndex + 1}";
            }
            else if (e.Cell.ColumnIndex == 0)
            {
                e.Style.Background = _tableStyling.HeaderBackground;
                e.Style.Foreground = _tableStyling.HeaderForeground;
                e.Style.CellValue = $"Byte {e.Cell.RowIndex - 1}";
            }
            else
            {
                int row = e.Cell.RowIndex - 1;
                int col = 7 - e.Cell.ColumnIndex + 1;
                // Example: row 2, column 1 gives row 1 and col 7, so bit 15, the leftmost bit of
                // byte 1.
                int bit = row * 8 + col;

                SolidColorBrush bitFlagColor = null;
                // Thresholds are checked in the order Overflow, Conflict, Selected, Multiplexor,
                // Used, and the first one the flag value reaches picks the brush. A value below
                // Used leaves the background null.
                if (_bitsFlags != null && _bitsFlags.Length > bit)
                {
                    if (_bitsFlags[bit] >= (uint)CanBitUsageFlags.Overflow)
                    {
                        bitFlagColor = TableStyling.CANBitOverflow;
                    }
                    else if (_bitsFlags[bit] >= (uint)CanBitUsageFlags.Conflict)
                    {
                        bitFlagColor = TableStyling.CANBitConflict;
                    }
                    else if (_bitsFlags[bit] >= (uint)CanBitUsageFlags.Selected)
                    {
                        bitFlagColor = TableStyling.CANBitSelected;
                    }
                    else if (_bitsFlags[bit] >= (uint)CanBitUsageFlags.Multiplexor)
                    {
                        bitFlagColor = TableStyling.CANBitMultiplexor;
                    }
                    else if (_bitsFlags[bit] >= (uint)CanBitUsageFlags.Used)
                    {
                        bitFlagColor = TableStyling.CANBitUsed;
                    }
                }
                else
                {
                    // Bits without a flag entry, including all bits before any frame has been
                    // shown, are drawn on black.
                    bitFlagColor = new SolidColorBrush(Colors.Black);
                }

                e.Style.CellValue = $"{bit}";
                e.Style.Foreground = TableStyling.CANBitsForeground;
                e.Style.Background = bitFlagColor;
                e.Style.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                e.Style.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                e.Style.ReadOnly = true;
            }
        }

        private void bitsGrid_QueryCellModel(object sender, Syncfusion.Windows.Controls.Grid.GridQueryCellModelEventArgs e)
        {
        }

        private void ctrl_CANStreamView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            //  make sure that we are only handling this event once
            if (_viewModel == null && DataContext is CANStreamViewModel viewModel)
            {
                _viewModel = viewModel;
            }

            // These static subscriptions are paired with the removals in the Unloaded handler.
            // Without those removals, reloading the view would add duplicate handlers.
            CanFrame.FrameChanged += OnFrameLayoutChanged;
            CanFrame.SelectedParameterChanged += OnSelectedParameterChanged;
            CANParameter.CANParameterValueChanged += OnParameterValueChanged;
            if (_viewModel != null)
            {
                _viewModel.SelectedFrameLayoutChanged += OnFrameLayoutChanged;
                _viewModel.OnLoaded();

                // Draws the selected frame right away instead of waiting for the next change
                // event.
                RefreshBitView(_viewModel.SelectedFrame);
            }
        }

        private void ctrl_CANStreamView_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // The removals mirror the subscriptions made on Loaded; _viewModel is kept, so the
            // next Loaded reuses it.
            if (_viewModel != null)
            {
                _viewModel.OnUnloaded();
                _viewModel.SelectedFrameLayoutChanged -= OnFrameLayoutChanged;
            }
            CanFrame.FrameChanged -= OnFrameLayoutChanged;
            CanFrame.SelectedParameterChanged -= OnSelectedParameterChanged;
            CANParameter.CANParameterValueChanged -= OnParameterValueChanged;
        }
        #endregion
    }
}
