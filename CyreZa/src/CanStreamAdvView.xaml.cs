/*
 * Shows which bits of the selected CAN stream frame are used, as a grid of one row per byte and
 * eight bit columns, coloured by usage flags. RefreshBitView sizes the grid and stores the frame's
 * flag array in _bitsFlags, and bitsGrid_QueryCellInfo reads that array to style each cell as it
 * is drawn. Loading the view subscribes to frame, parameter and value change events, each of which
 * calls RefreshBitView again, and unloading removes the same handlers. The width of the left
 * column is read from and written back to AppConfig, clamped to 50 to 5000.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Media;
using Syncfusion.Windows.Controls.Grid;
using Syncfusion.Windows.Controls.RangeBar;
using CyreZa.Core;
using Syncfusion.Windows.Controls.Input;
using Valvario.Common;
using BitFlags = Valvario.Common.CanBitUsageFlags;
using Syncfusion.Windows.Controls.Gauge;
using Valvario.Wpf;
using Syncfusion.Windows.Controls.Tools;

namespace CyreZa
{
	public partial class CanStreamAdvView : UserControl
	{
		#region Variables
		private CanStreamAdvViewModel _viewModel;
		/// <summary>
		/// Per-bit usage flags of the last refreshed frame, indexed by absolute bit number; null
		/// until the first refresh.
		/// </summary>
		private int[]? _bitsFlags;

		private readonly TableStyling _tableStyling = TableStyling.GetInstance();

		#endregion Variables

		#region Constructors

		public CanStreamAdvView()
		{
			InitializeComponent();

			// The view model comes from the DataContext set up by the XAML; if it is not a
			// CanStreamAdvViewModel this is null, which the load and unload handlers check for.
			_viewModel = DataContext as CanStreamAdvViewModel;
			SetWindowStates();

			InitBitsTable();
		}

		#endregion Constructors

		#region Methods

		private void SetWindowStates()
		{
			double width = AppConfig.Read<int>("Views", "CANStreamContentWidth", 700);
			// A stored value of 0 or less keeps the layout's own width; any other value is
			// clamped, so 20 becomes 50 and 9000 becomes 5000.
			if (width > 0)
			{
				grid.ColumnDefinitions[0].Width = new GridLength(InputExtensions.LimitToRange(width, 50, 5000));
			}
		}

		public void InitBitsTable()
		{

			// Removing the row and column resize mouse controllers fixes the cell sizes set in
			// RefreshBitView.
			var checker = bitsGrid.MouseControllerDispatcher.Find("ResizeRowsMouseController");
			bitsGrid.MouseControllerDispatcher.Remove(checker);
			checker = bitsGrid.MouseControllerDispatcher.Find("ResizeColumnsMouseController");
			bitsGrid.MouseControllerDispatcher.Remove(checker);

			bitsGrid.Model.Options.EnterKeyBehaviour = EnterKeyBehaviour.None;
			bitsGrid.Model.Options.AllowSelection = GridSelectionFlags.None;
			bitsGrid.Model.Options.HighlightSelectionAlphaBlend = _tableStyling.SelectionAlpha;
			bitsGrid.Model.Options.HighlightSelectionBorder = _tableStyling.SelectionBorder;
			bitsGrid.Model.Options.HighlightSelectionBorderWidth = _tableStyling.SelectionBorderThickness;
			bitsGrid.Model.Options.DrawSelectionOptions = GridDrawSelectionOptions.DrawExcelLikeSelection;
			bitsGrid.Model.Options.ExcelLikeSelectionFrame = true;
			bitsGrid.Model.Options.ExcelLikeFreezePane = true;
			bitsGrid.Model.Options.ExcelLikeCurrentCell = true;

			// setup headers
			bitsGrid.Model.HeaderStyle.Background = _tableStyling.HeaderBackground;
			bitsGrid.Model.HeaderStyle.Foreground = _tableStyling.HeaderForeground;
			bitsGrid.Model.HeaderStyle.Borders.All = _tableStyling.HeaderBorder;
			bitsGrid.Model.HeaderStyle.ReadOnly = true;
			bitsGrid.Model.HeaderStyle.VerticalAlignment = VerticalAlignment.Center;
			bitsGrid.Model.HeaderStyle.HorizontalAlignment = HorizontalAlignment.Center;

			// enable copy paste for table
			bitsGrid.Model.Options.CopyPasteOption = CopyPaste.AllowNone;
			// The options start from AllowNone and only copy flags are added, so cells and headers
			// can be copied but nothing can be pasted into the bit table.
			bitsGrid.Model.Options.CopyPasteOption |= CopyPaste.AllowCopyCells;
			bitsGrid.Model.Options.CopyPasteOption |= CopyPaste.AllowCopyTableHeaders;
			bitsGrid.Model.Options.CopyPasteOption |= CopyPaste.AllowCopy;
		}

		public void RefreshBitView(CanStreamFrameViewModel frame)
		{
			// Callers pass _viewModel?.SelectedFrame, so a missing view model or frame ends up
			// here and leaves the table unchanged.
			if (frame == null)
				return;

			int bytes = 0;
			int bits = 8;

			// Determine the maximum byte value used
			bytes = (frame.MaxLength);

			Factory.RunDispatcherAction(() =>
			{
				// The extra row and column hold the headers: a frame with MaxLength 8 gives 9 rows
				// and 9 columns.
				bitsGrid.Model.RowCount = bytes + 1;
				bitsGrid.Model.ColumnCount = bits + 1;

				bitsGrid.Model.ColumnWidths.DefaultLineSize = _tableStyling.BitCellWidth;
				bitsGrid.RowHeights.DefaultLineSize = _tableStyling.BitCellHeight;
				// Column 0, the "Byte n" header column, is made wider than the bit cells.
				bitsGrid.Model.ColumnWidths.SetRange(0, 0, 52);


				// Capture BitUsage
				_bitsFlags = frame.BitUseageFlags;

				// Make sure cells are redrawn
				bitsGrid.Model.InvalidateCell(GridRangeInfo.Cells(1, 1, frame.MaxLength, 8));


			});

		}

		#endregion Methods

		#region Events

		private void GridSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
		{
			if (grid.ColumnDefinitions.Count > 0)
			{
				double width = grid.ColumnDefinitions[0].Width.Value;
				// The width is clamped with the same 50 to 5000 limits used when it is read back
				// in SetWindowStates.
				AppConfig.Write<double>("Views", "CANStreamContentWidth", InputExtensions.LimitToRange(width, 50, 5000));
			}
		}

		private void bitsGrid_QueryCellInfo(object sender, GridQueryCellInfoEventArgs e)
		{
			// Upper left header
			if (e.Cell.ColumnIndex == 0 && e.Cell.RowIndex == 0)
			{
				e.Style.Background = _tableStyling.HeaderBackground;
				e.Style.Foreground = _tableStyling.HeaderForeground;
				e.Style.CellValue = "Bit";
			}
			// Header Rows
			else if (e.Cell.RowIndex == 0)
			{
				e.Style.Background = _tableStyling.HeaderBackground;
				e.Style.Foreground = _tableStyling.HeaderForeground;
				// Bits are numbered from the left starting at 7, so column 1 shows 7 and column 8
				// shows 0.
				e.Style.CellValue = $"{7 - e.Cell.ColumnIndex + 1}";
			}
			// Header column
			else if (e.Cell.ColumnIndex == 0)
			{
				e.Style.Background = _tableStyling.HeaderBackground;
				e.Style.Foreground = _tableStyling.HeaderForeground;
				e.Style.CellValue = $"Byte {e.Cell.RowIndex - 1}";
			}
			else
			{
				// Core cells
				int rowMulti = (e.Cell.RowIndex - 1);
				int rowIndex = 7 - e.Cell.ColumnIndex + 1;
				// Absolute bit number: row 1 column 1 gives 0*8+7 = 7, row 2 column 8 gives 1*8+0
				// = 8.
				int byteVal = rowMulti * 8 + rowIndex;
				SolidColorBrush bi = null;
				if (_bitsFlags != null && _bitsFlags.Length > byteVal)
				{
					// Set colour based on flags
					if (_bitsFlags[byteVal] >= (int)BitFlags.Overflow)
					{
						bi = TableStyling.CANBitOverflow;
					}
					else if (_bitsFlags[byteVal] >= (int)BitFlags.Conflict)
					{
						bi = TableStyling.CANBitConflict;
					}
					else if (_bitsFlags[byteVal] >= (int)BitFlags.Selected)
					{
						bi = TableStyling.CANBitSelected;
					}
					else if (_bitsFlags[byteVal] >= (int)BitFlags.Checksum)
					{
						bi = TableStyling.CANBitChecksum;
					}
					else if (_bitsFlags[byteVal] >= (int)BitFlags.Multiplexor)
					{
						bi = TableStyling.CANBitMultiplexor;
					}
					else if (_bitsFlags[byteVal] >= (int)BitFlags.Used)
					{
						bi = TableStyling.CANBitUsed;
					}
				}
				else
				{
					// Black marks cells with no flag data, either before any refresh or beyond the
					// end of the flag array.
					bi = new SolidColorBrush(Colors.Black);
				}

				e.Style.CellValue = $"{byteVal}";
				e.Style.Foreground = TableStyling.CANBitsForeground;
				e.Style.Background = bi;
				e.Style.HorizontalAlignment = HorizontalAlignment.Center;
				e.Style.VerticalAlignment = VerticalAlignment.Center;
				e.Style.ReadOnly = true;
			}
		}

		private void OnViewLoaded(object sender, RoutedEventArgs e)
		{
			// Listen for layout change or selected parameter
			CanStreamFrameViewModel.FrameChanged += OnFrameLayoutChanged;
			CanStreamFrameViewModel.SelectedParameterChanged += OnSelectedParameterChanged;
			VariableCanParameterConfig.CanParameterValueChanged += OnCanParameterValueChanged;
			CANParameter.CANParameterValueChanged += OnLegacyCanParameterValueChanged;
			// Loaded can fire more than once; each time the handlers are added again and the bit
			// view is refreshed from the currently selected frame.
			if (_viewModel != null)
			{
				// Each time view is loaded (both on startup, and as the view gains focus)
				_viewModel.SelectedFrameLayoutChanged += OnFrameLayoutChanged;
				_viewModel.OnLoaded();
                RefreshBitView(_viewModel.SelectedFrame);
			}
		}

		private void OnViewUnloaded(object sender, RoutedEventArgs e)
		{
			if (_viewModel != null)
			{
				// When view is unloaded exist the listeners to stop updating the view when we aren't looking at it
				_viewModel.OnUnloaded();
				_viewModel.SelectedFrameLayoutChanged -= OnFrameLayoutChanged;
			}

			// These events are reached through their types rather than an instance, so removing
			// the handlers here is what stops them from keeping the view alive and refreshing it
			// while it is not shown.
			CanStreamFrameViewModel.FrameChanged -= OnFrameLayoutChanged;
			CanStreamFrameViewModel.SelectedParameterChanged -= OnSelectedParameterChanged;
			VariableCanParameterConfig.CanParameterValueChanged -= OnCanParameterValueChanged;
			CANParameter.CANParameterValueChanged -= OnLegacyCanParameterValueChanged;
		}

		private void OnFrameLayoutChanged(object sender, CanStreamFrameViewModel e)
		{
			RefreshBitView(e);
		}

		private void OnSelectedParameterChanged(object sender, CanStreamFrameViewModel e)
		{
			RefreshBitView(e);
		}

		private void OnCanParameterValueChanged(object sender, ICanParameter e)
		{
			// A value change carries no frame, so the whole selected frame is redrawn.
			RefreshBitView(_viewModel?.SelectedFrame);
		}

		private void OnLegacyCanParameterValueChanged(object sender, VariableEventArgs e)
		{
			RefreshBitView(_viewModel?.SelectedFrame);
		}
		#endregion Event
	}
}
