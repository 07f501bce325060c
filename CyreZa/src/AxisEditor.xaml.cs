/*
 * Hosts an editing grid (tGrid) and a chart for one table axis, handing both to an
 * AxisEditorViewModel that holds the editing logic and serves as the DataContext. Keyboard and
 * mouse events from the grid are forwarded to the view model's KeyDownTable. A double-click and
 * the Enter or Return key both become the same "Enter" command. Init must be called to give the
 * view model its parent, table and axis before editing means anything.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyreZa.Core;
using Valvario.Common;
using Valvario.Wpf;
using Syncfusion.Windows.Controls.Grid;

namespace CyreZa
{
	/// <summary>
	/// Interaction logic for AxisEditor.xaml
	/// </summary>
	public partial class AxisEditor : UserControl
	{
		#region Properties

		public AxisEditorViewModel ViewModel { get; private set; }

		#endregion

		#region Constructors & Destructors

		public AxisEditor()
		{
			InitializeComponent();

			// The view model is given the named XAML elements directly, so it must be built after
			// InitializeComponent has created them.
			ViewModel = new AxisEditorViewModel(tGrid, chart);
			DataContext = ViewModel;

			tGrid.CurrentCellPreviewKeyDown += TGrid_CurrentCellPreviewKeyDown;

			// capture double clicks on grid to toggle edit
			tGrid.CellClick += TGrid_CellClick;

			// Capture key events
			tGrid.KeyDown += TGrid_KeyDown;
		}

		#endregion

		#region Methods

		private void TGrid_KeyDown(object sender, KeyEventArgs e)
		{
			e.Handled = ViewModel.KeyDownTable(e);
		}

		public void Init(TableSetup4DViewModel parentViewModel, ITable4D? table4D, TableAxes axis)
		{
			ViewModel.Init(parentViewModel, table4D, axis);
		}

		private void TGrid_CellClick(object sender, GridCellClickEventArgs e)
		{
			// A single click falls through to the grid's default handling; only a double-click is
			// turned into the "Enter" command.
			if (e.ClickCount == 2)
			{
				bool handled = ViewModel.KeyDownTable("Enter", false);
				e.Handled = true;
			}
		}

		private void TGrid_CurrentCellPreviewKeyDown(object sender, Syncfusion.Windows.Controls.Grid.GridCellKeyEventArgs args)
		{

			// The event is marked handled and cancelled so the grid's own Enter handling does not
			// run as well as the view model's.
			if (args.Key == System.Windows.Input.Key.Enter || args.Key == System.Windows.Input.Key.Return)
			{
				bool handled = ViewModel.KeyDownTable("Enter", false);
				args.Handled = true;
				args.Cancel = true;
			}
		}

		private void TGrid_CurrentCellKeyDown(object sender, Syncfusion.Windows.Controls.Grid.GridCellKeyEventArgs args)
		{
			args.Handled = ViewModel.KeyDownTable(args.KeyEventArgs);
			if (args.Handled == true)
			{
				// The view is rebuilt only when the view model reports that it consumed the key.
				ViewModel.InitView();
			}
		}

		#endregion
	}
}
