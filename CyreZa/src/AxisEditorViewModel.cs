/*
 * Edits one axis (X, Y or Z) of a four-dimensional table as a row of breakpoint values, shown both
 * in a two-row grid and in a line chart. Init copies the runtime, size, enable flag and raw values
 * for the chosen axis out of the ITable4D into a TableAxis list. The values are stored in base
 * units and converted through the axis runtime for display and entry. Every edit (insert, change,
 * remove, clear, generate, runtime change) modifies the list and then calls InitView, which
 * rebuilds the grid and chart and asks the parent view model to recount the cells still free
 * across the table. Init must run before any command, because the parent, table and axis are only
 * set there.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CyreZa.Core;
using CyreZa.Core.Languages;
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using SciChart.Charting.Visuals;
using Syncfusion.Windows.Controls.Cells;
using Syncfusion.Windows.Controls.Grid;
using Syncfusion.Windows.Controls.Input;

namespace CyreZa
{
    public class AxisEditorViewModel : BindableBase
    {
        /// <summary>
        /// Shared services and the owning view model, all assigned in the constructor or in Init.
        /// </summary>
        private ApplicationController _appController;
        private IDialogs _dialogs;
        private IFirmware _firmware;
        private TableStyling _tableStyling;
        private TableSetup4DViewModel _parentViewModel;

        // Axis is X, Y or Z
        private TableAxes _axis;

        // Just a reference to the current Runtime for this axis
        private IRuntime _axisRuntime;
        /// <summary>
        /// Table being edited; its MaxAxisCells caps the capacity set in Init and the size
        /// ValidateAxis accepts.
        /// </summary>
        private ITable4D _table4D;

        private SciChartSurface _chart;

        private GridControl _tGrid;

        /// <summary>
        /// Axis size as stored in the table, read in Init only to decide whether the axis starts
        /// disabled; the live size comes from AxisSize.
        /// </summary>
        private int _axisSize = 1;
        private int _axisMaxSize = 128;

        // Is this axis enabled (used)
        private bool _axisEnabled = true;

        // Is this axis locked?
        private bool _axisLocked;

        // Where the raw axis values are stored
        private TableAxis _rawValues = new TableAxis(32);

        /// <summary>
        /// Title for the editor from the localized strings; any value other than the three axes
        /// yields a fixed fallback text.
        /// </summary>
        public string Header
        {
            get
            {
                switch (_axis)
                {
                    case TableAxes.XAxis:
                        return StringsGeneral.XAxis;
                    case TableAxes.YAxis:
                        return StringsGeneral.YAxis;
                    case TableAxes.ZAxis:
                        return StringsGeneral.ZAxis;
                    default:
                        return "Invalid Axis";
                }
            }
        }

        public IRuntime AxisRuntime
        {
            get { return _axisRuntime; }
            // Changing the runtime also changes the label and the result of AxisEnabled, so both
            // are re-announced to the view.
            set
            {
                SetProperty(ref _axisRuntime, value);
                RaisePropertyChanged(nameof(RuntimeLabelText));
                RaisePropertyChanged(nameof(AxisEnabled));
            }
        }

        public string RuntimeLabelText => _axisRuntime?.LabelWithUnits;

        public string EnableCheckText => StringsGeneral.EnableAxis;

        /// <summary>
        /// A disabled axis counts as one cell regardless of the stored values, so the parent's cell
        /// totals treat it as a single breakpoint.
        /// </summary>
        public int AxisSize
        {
            get
            {
                if (!AxisEnabled)
                {
                    return 1;
                }
                else
                {
                    return AxisValues.Count;
                }
            }
        }

        public int AxisMaxSize
        {
            get => _axisMaxSize;
            set => SetProperty(ref _axisMaxSize, value, nameof(AxisMaxSize));
        }

        /// <summary>
        /// Reads as enabled only when the flag is set and a runtime is chosen. Setting it makes the
        /// parent recount cells, so _parentViewModel must already be assigned.
        /// </summary>
        public bool AxisEnabled
        {
            get => _axisEnabled && AxisRuntime != null;
            set
            {
                SetProperty(ref _axisEnabled, value, nameof(AxisEnabled));
                _parentViewModel.UpdateCellCounts();
            }
        }

        public TableAxis AxisValues => _rawValues;

        // Generate table properties
        private string _generateMin;
        private string _generateStep;
        private string _generateMax;
        /// <summary>
        /// Each generate field revalidates on every change, so GenerateIsValid tracks the text as
        /// it is typed.
        /// </summary>
        public string GenerateMin
        {
            get => _generateMin;
            set
            {
                SetProperty(ref _generateMin, value, nameof(GenerateMin));
                GenerateValidation();
            }
        }
        public string GenerateStep
        {
            get => _generateStep;
            set
            {
                SetProperty(ref _generateStep, value, nameof(GenerateStep));
                GenerateValidation();
            }
        }
        public string GenerateMax
        {
            get => _generateMax;
            set
            {
                SetProperty(ref _generateMax, value, nameof(GenerateMax));
                GenerateValidation();
            }
        }
        private bool _generateIsValid;
        public bool GenerateIsValid
        {
            get => _generateIsValid;
            set => SetProperty(ref _generateIsValid, value, nameof(GenerateIsValid));
        }

        /// <summary>
        /// Parsed copies of the three generate strings, written by GenerateValidation and read by
        /// GenerateAxis.
        /// </summary>
        private double _gMin;
        private double _gStep;
        private double _gMax;

        /// <summary>
        /// A locked table (LockAxis) keeps the runtime that was loaded.
        /// </summary>
        public bool CanSelectRuntime => !_axisLocked;

        public DelegateCommand CommandSelectRuntime { get; }

        public DelegateCommand CommandInsertCell { get; }

        public DelegateCommand CommandRemoveCell { get; }

        public DelegateCommand CommandClearAllCells { get; }

        public DelegateCommand CommandGenerateAxis { get; }
        #region Grid related

        private int _rowHeight = 22;

        private int _cellWidth = 40;

        /// <summary>
        /// The grid and chart are owned by the view; the current device's firmware supplies the
        /// runtime list used by SelectRuntime.
        /// </summary>
        public AxisEditorViewModel(GridControl tGrid, SciChartSurface chart)
        {
            _appController = ApplicationController.GetInstance();
            _tableStyling = TableStyling.GetInstance();
            _dialogs = Factory.Dialogs;
            _firmware = ((IDevice)_appController.CurrentDevice).Firmware;
            _tGrid = tGrid;
            _chart = chart;

            CommandSelectRuntime = new DelegateCommand(SelectRuntime);
            CommandInsertCell = new DelegateCommand(InsertCell);
            CommandRemoveCell = new DelegateCommand(RemoveCell);
            CommandClearAllCells = new DelegateCommand(ClearAllCells);
            CommandGenerateAxis = new DelegateCommand(GenerateAxis);
        }

        /// <summary>
        /// Assigns the parent first because the AxisEnabled setter below calls back into it. For
        /// each axis the runtime is set before the enable flag, since AxisEnabled also requires a
        /// runtime.
        /// </summary>
        public void Init( TableSetup4DViewModel parentViewModel, ITable4D table4D, TableAxes axis)
        {
            _parentViewModel = parentViewModel;
            _table4D = table4D;
            _axis = axis;

            _axisLocked = table4D.LockAxis;

            // It's easier to allocate this more than once with .NET than C. We can set the max capacity of the list up front so we don't
            // resize the backing list as items get added.
            AxisValues.Capacity = _table4D.MaxAxisCells;

            if (_axis == TableAxes.XAxis)
            {
                AxisRuntime = _table4D.AxisRuntimeX;
                _axisSize = _table4D.SizeX;
                AxisEnabled = _table4D.EnableX;
                LoadAxisData(_table4D.AxisDataX);
            }
            else if (_axis == TableAxes.YAxis)
            {
                AxisRuntime = _table4D.AxisRuntimeY;
                _axisSize = _table4D.SizeY;
                AxisEnabled = _table4D.EnableY;
                LoadAxisData(_table4D.AxisDataY);
            }
            else if (_axis == TableAxes.ZAxis)
            {
                AxisRuntime = _table4D.AxisRuntimeZ;
                _axisSize = _table4D.SizeZ;
                AxisEnabled = _table4D.EnableZ;
                LoadAxisData(_table4D.AxisDataZ);
            }

            // A stored size of 0 or 1 means the axis is unused: the runtime is cleared and the
            // axis disabled, so the InitView call below returns without drawing.
            if (_axisSize < 2)
            {
                AxisRuntime = null;
                AxisEnabled = false;
            }

            // Grid options are applied once here; InitView only fills cells and can run many
            // times.
            SetupGrid();
            InitView();
        }

        /// <summary>
        /// Rebuilds the list from the table's stored span. Each Add that returns false is counted,
        /// and a single warning reports the total instead of one per value.
        /// </summary>
        private void LoadAxisData(Span<double> axisData)
        {
            AxisValues.Clear();
            var invalidCells = 0;
            for (int i = 0; i < axisData.Length; i++)
            {
                if (!AxisValues.Add(axisData[i]))
                {
                    invalidCells++;
                }
            }
            if (invalidCells > 0)
            {
                Factory.Logger.Log($"Table axis contained {invalidCells} invalid values", LogLevel.Warning);
            }
        }

        /// <summary>
        /// Update the chart and the grid. This handles the runtime changes or add/subtract/modify cell actions.
        /// </summary>
        public void InitView()
        {
            // With no runtime there is no way to convert values for display, so the grid and chart
            // keep whatever they showed before.
            if (AxisRuntime == null)
            {
                return;
            }

            // The parent's free count excludes this axis's own cells, so they are added back. For
            // example, 10 free plus 6 used gives a capacity of 16.
            _parentViewModel.UpdateCellCounts();
            int availableCells = _parentViewModel.AvailableAxisCells + AxisSize;
            AxisValues.Capacity = availableCells;

            // One extra column past the values holds a "+" cell; selecting it and editing inserts
            // a new value. For example, AxisSize 4 fills columns 0 to 3 and puts "+" in column 4.
            _tGrid.Model.ColumnCount = AxisSize + 1;

            double[] yValues = new double[AxisSize];

            // Row 0 shows the 1-based position and row 1 the display string; the converted display
            // numbers are kept for the chart.
            for (int i = 0; i < AxisSize; i++)
            {
                double baseValue = AxisValues.ValueAt(i);
                string displayString = AxisRuntime.GetDisplayValueStringFromBase(baseValue);
                yValues[i] = AxisRuntime.GetDisplayValueFromBase(baseValue);
                _tGrid.Model[0, i].CellValue = i + 1;
                _tGrid.Model[1, i] = AxisCellStyle();
                _tGrid.Model[1, i].CellValue = displayString;
            }

            _tGrid.Model[0, AxisSize].CellValue = "+";
            _tGrid.Model[1, AxisSize] = AxisCellStyle();
            _tGrid.Model[1, AxisSize].CellValue = "";
            _tGrid.InvalidateCells();

            RaisePropertyChanged(nameof(AxisSize));
            InitChart(yValues);
        }

        /// <summary>
        /// Removing the resize mouse controllers stops users from dragging row heights or column
        /// widths. The grid has two rows, a frozen header row of indices and one row of values.
        /// </summary>
        private void SetupGrid()
        {
            var measureController = _tGrid.MouseControllerDispatcher.Find("ResizeRowsMouseController");
            _tGrid.MouseControllerDispatcher.Remove(measureController);

            measureController = _tGrid.MouseControllerDispatcher.Find("ResizeColumnsMouseController");
            _tGrid.MouseControllerDispatcher.Remove(measureController);

            _tGrid.Model.Options.HighlightSelectionAlphaBlend = _tableStyling.SelectionBorder;
            _tGrid.Model.Options.HighlightSelectionBorder = _tableStyling.SelectionBorder;
            _tGrid.Model.Options.HighlightSelectionBorderWidth = _tableStyling.SelectionBorderThickness;
            _tGrid.Model.Options.DrawSelectionOptions = GridDrawSelectionOptions.FillEntireCellStyle;
            _tGrid.Model.Options.ExcelLikeSelectionFrame = true;
            _tGrid.Model.Options.ExcelLikeFreezePane = false;
            _tGrid.Model.Options.ExcelLikeCurrentCell = true;
            _tGrid.Model.Options.AllowSelectionOnMouseUp = false;
            _tGrid.Model.Options.AllowSelection = GridSelectionFlags.Cell;

            _tGrid.Model.HeaderStyle.Background = _tableStyling.HeaderBackground;
            _tGrid.Model.HeaderStyle.Foreground = _tableStyling.HeaderForeground;
            _tGrid.Model.HeaderStyle.Borders.All = _tableStyling.HeaderBorder;
            _tGrid.Model.HeaderStyle.ReadOnly = true;
            _tGrid.Model.HeaderStyle.VerticalAlignment = VerticalAlignment.Center;
            _tGrid.Model.HeaderStyle.HorizontalAlignment = HorizontalAlignment.Center;

            int headerColumns = 0;
            int headerRows = 1;

            _tGrid.Model.HeaderColumns = headerColumns;
            _tGrid.Model.HeaderRows = headerRows;

            _tGrid.Model.FrozenColumns = headerColumns;
            _tGrid.Model.FrozenRows = headerRows;

            _tGrid.Model.RowCount = 2;
            _tGrid.Model.ColumnWidths.DefaultLineSize = (double)_cellWidth;
            _tGrid.RowHeights.DefaultLineSize = (double)_rowHeight;
        }

        /// <summary>
        /// Updates are suspended while a fresh series is built, so the chart redraws once. X is the
        /// same 1-based position shown in the header row and Y the display value. ZoomExtents runs
        /// after the suspension ends so it fits the final data.
        /// </summary>
        private void InitChart(Span<double> values)
        {
            using (_chart.SuspendUpdates())
            {
                var l = new SciChart.Charting.Model.DataSeries.XyDataSeries<double, double>() { SeriesName = AxisRuntime.LabelWithUnits };
                _chart.RenderableSeries[0].DataSeries = l;
                for (int i = 0; i < AxisSize; i++)
                {
                    l.Append(i + 1, values[i]);
                }
            }
            _chart.ZoomExtents();
        }

        /// <summary>
        /// Cells are read-only, so values change only through the entry dialogs opened by EditCell
        /// and InsertCell.
        /// </summary>
        public GridStyleInfo AxisCellStyle()
        {
            var ret = new GridStyleInfo();
            ret.AcceptsReturn = false;
            ret.HorizontalAlignment = HorizontalAlignment.Center;
            ret.VerticalAlignment = VerticalAlignment.Center;
            ret.Background = new SolidColorBrush(Colors.Black);
            ret.Foreground = new SolidColorBrush(Colors.GreenYellow);
            ret.ReadOnly = true;
            return ret;
        }
        #endregion Grid related


        #region Event Handlers

        /// <summary>
        /// The current runtime's ID preselects the list entry, or 0 when none is set. Choosing a
        /// runtime with ID 0 or one the firmware cannot resolve disables the axis.
        /// </summary>
        public void SelectRuntime()
        {
            int selected = 0;
            if (AxisRuntime != null)
            {
                selected = AxisRuntime.ID;
            }
            SelectValueView selDialog = new SelectValueView("Axis Runtime", (int)EnumListIDs.Runtimes, selected);
            selDialog.Owner = System.Windows.Application.Current.MainWindow;
            selDialog.ShowDialog();
            if (selDialog.DialogResult.GetValueOrDefault())
            {
                AxisRuntime = _firmware?.Runtimes?.GetRuntime((int)selDialog.SelectedItem.Value);
                if (AxisRuntime is null || AxisRuntime.ID == 0)
                {
                    AxisEnabled = false;
                }
                else
                {
                    AxisEnabled = true;
                }
                InitView();
            }
        }

        /// <summary>
        /// Modify a cell
        /// </summary>
        /// <param name="key">The key value triggering the entry. Default is the "=" key.</param>
        public void EditCell(string key = "=", bool updateView = true)
        {
            // A selection spanning more than one column is ignored, because a single entry cannot
            // target several cells.
            if (_tGrid.Model.SelectedCells.Width > 1)
            {
                return;
            }

            // With nothing selected, or with the "+" column selected, the key starts a new value
            // instead of changing one.
            if (_tGrid.Model.SelectedCells.IsEmpty)
            {
                InsertCell(key);
                return;
            }

            var colIndex = _tGrid.Model.SelectedCells.Left;
          
            if (colIndex >= AxisSize)
            {
                InsertCell(key);
                return;
            }
            // The dialog is bounded by the runtime's display range, and the result is converted
            // back to base units before it is stored at the selected column.
            if ((colIndex >= 0) && (colIndex < AxisSize) && (AxisRuntime != null))
            {
                DirectEntryView dView = new DirectEntryView();
                dView.Owner = System.Windows.Application.Current.MainWindow;
                dView.DialogTitle = StringsGeneral.AxisCell;
                dView.Mode = DirectEntryModes.Numeric;
                dView.InitialNumericInput = key;
                dView.Min = AxisRuntime.DisplayMin;
                dView.Max = AxisRuntime.DisplayMax;
                dView.ShowDialog();
                if (dView.DialogResult.GetValueOrDefault())
                {
                    var newValue = AxisRuntime.GetBaseValue(dView.NewValue);
                    AxisValues.ChangeAt(colIndex, newValue);
                    RaisePropertyChanged(nameof(AxisSize));
                    if (updateView)
                    {
                        InitView();
                    }
                }
            }
        }

        /// <summary>
        /// Reports through a dialog when the value is already on the axis and returns true in that
        /// case.
        /// </summary>
        private bool CheckForExistingValue(double proposedValue)
        {
            var bRet = AxisValues.Contains(proposedValue);
            if (bRet)
            {
                _dialogs.Notify("Insert Cell", StringsGeneral.AxisCellValueConflict);
            }
            return bRet;
        }

        /// <summary>
        /// Parameterless overload used by CommandInsertCell, which starts the entry with the
        /// default "=" key.
        /// </summary>
        public void InsertCell()
        {
            InsertCell("=");
        }


        /// <summary>
        /// Add a new axis value
        /// </summary>
        /// <param name="key">The key value triggering the entry. Default is the "=" key.</param>
        public void InsertCell(string key)
        {
            if (AxisRuntime is null)
            {
                return;
            }
            // No value is added once the parent reports no free cells left in the table.
            if (_parentViewModel.AvailableAxisCells < 1)
            {
                _dialogs.Notify("Insert Axis Cell", StringsGeneral.AxisCellCountReached);
                return;
            }
            DirectEntryView dView = new DirectEntryView();
            dView.Owner = System.Windows.Application.Current.MainWindow;
            dView.DialogTitle = StringsGeneral.AxisCell;
            dView.Mode = DirectEntryModes.Numeric;
            dView.InitialNumericInput = key;
            dView.Min = AxisRuntime.DisplayMin;
            dView.Max = AxisRuntime.DisplayMax;
            dView.ShowDialog();
            if (dView.DialogResult.GetValueOrDefault())
            {
                var newValue = AxisRuntime.GetBaseValue(dView.NewValue);
                // After the refresh, column AxisSize is the "+" cell, so it is selected and
                // scrolled into view and the next keystroke adds another value.
                AxisValues.Add(newValue);
                InitView();
                _tGrid.Model.SelectedRanges.Clear();
                _tGrid.Model.Selections.Add(GridRangeInfo.Auto(1, AxisSize, 1, AxisSize));
                _tGrid.ScrollInView(new RowColumnIndex(1, AxisSize));
            }
        }

        /// <summary>
        /// Remove the selected cells from the axis
        /// </summary>
        public void RemoveCell()
        {
            if (AxisSize < 2)

            {
                return;
            }
            // Needs at least two cells and a selection that starts within the values; a selection
            // reaching past the end is trimmed.
            if (_tGrid.Model.SelectedCells.Width < 1)
            {
                return;
            }
            if (_tGrid.Model.SelectedCells.IsEmpty)
            {
                return;
            }
            // The range is half-open: right is one past the last selected column.
            var left = _tGrid.Model.SelectedCells.Left;
            var right = left + _tGrid.Model.SelectedCells.Width;

            if (left >= AxisSize)
            {
                return;
            }
            if (left > AxisValues.Count - 1)
            {
                left = AxisValues.Count - 1;
            }
            // For example, left 2 and width 3 on four values gives right 5, trimmed to 4, so two
            // cells are removed.
            if (right > AxisValues.Count)
            {
                right = AxisValues.Count;
            }
            int howMany = right - left;
            // Always removes at the same index, because each removal shifts the following values
            // left.
            for (int i = 0; i < howMany; i++)
            {
                AxisValues.RemoveAt(left);
            }
            InitView();
        }

        /// <summary>
        /// Clears all cell on this axis
        /// </summary>
        public void ClearAllCells()
        {
            if (AxisRuntime is null)
            {
                return;
            }
            // Leaves a single cell holding the base value for display 0, so the axis is not left
            // empty.
            AxisValues.Clear();
            AxisValues.Add(AxisRuntime.GetBaseValue(0));
            _tGrid.Model.SelectedRanges.Clear();
            InitView();
        }

        /// <summary>
        /// Automatically generate a uniformly-spaced axis given upper, lower and step size
        /// </summary>
        public void GenerateAxis()
        {
            // Validate
            if (!GenerateIsValid || AxisRuntime is null)
            {
                return;
            }

            // The cells this axis now uses become free again once it is cleared, so they count
            // toward what generation may use.
            var availableCells = _parentViewModel.AvailableAxisCells + AxisSize;
            AxisValues.Clear();
            // The loop below stops at whichever comes first: the max, the list capacity or the
            // parent's free cells plus this axis's own. For example, min 0, step 250 and max 1000 give 0, 250, 500, 750
            // and 1000 when enough cells are free.

            int i = 0;

            // Stepping in decimal keeps repeated additions exact, so the max is still reached. For
            // example, step 0.1 from 0 reaches exactly 1 and includes it.
            for (var val = (decimal)_gMin; (val <= (decimal)_gMax) && (i < AxisValues.Capacity) && (i<availableCells); i++)
            {
                AxisValues.Add(AxisRuntime.GetBaseValue((double)val));
                val += (decimal)_gStep;
            }
            // If none were produced, the axis falls back to the same single zero cell that
            // ClearAllCells leaves.
            if (AxisValues.Count < 1)
            {
                AxisValues.Add(AxisRuntime.GetBaseValue(0));
            }
            InitView();
        }

        /// <summary>
        /// Parses the three strings into _gMin, _gStep and _gMax. It also checks that min does not
        /// exceed max and that the step is at least one unit of the runtime's last decimal place.
        /// </summary>
        public bool GenerateValidation()
        {
            bool bRet = true;
            try
            {
                _gMin = double.Parse(_generateMin);
                _gStep = double.Parse(_generateStep);
                _gMax = double.Parse(_generateMax);
            }
            catch
            {
                bRet = false;
            }

            int decimals = 0;

            if (AxisRuntime != null)
            {
                decimals = AxisRuntime.Decimals;
            }
            // For example, 2 decimals gives a minimum step of 0.01, and with no runtime the
            // minimum step is 1.
            double minimum = 1.0d / Math.Pow(10, decimals);

            if (_gMin > _gMax)
            {
                bRet = false;
            }
            if (_gStep < minimum)
            {
                bRet = false;
            }

            GenerateIsValid = bRet;
            return bRet;
        }

        #endregion Event Handlers

        #region General
        /// <summary>
        /// Returns false when the current size is negative or exceeds the table's MaxAxisCells.
        /// </summary>
        public bool ValidateAxis()
        {
            bool allValid = true;
            bool tableValid = true;
            bool axisValid = true;

            if (AxisSize < 0 || AxisSize > _table4D.MaxAxisCells)
            {
                tableValid = false;
            }

            if (!tableValid || !axisValid)
            {
                allValid = false;
            }

            return allValid;
        }

        #endregion General


        // Keyboard section
        #region Keyboard
        public bool KeyDownTable(KeyEventArgs e)
        {
            // Either shift key counts; the key name string is handed to the string overload.
            bool shift = false;
            if (e.KeyboardDevice.IsKeyDown(Key.LeftShift) || e.KeyboardDevice.IsKeyDown(Key.RightShift))
            {
                shift = true;
            }
            return KeyDownTable(e.Key.ToString(), shift);
        }

        public bool KeyDownTable(string key, bool shift = false)
        {
            // Shift plus 8 and shift plus the plus key are renamed so they do not open an edit as
            // the digit 8 or as the equals key. Any other shifted key is reported as unhandled.
            if (shift)
            {
                if (key == "D8")
                {
                    key = "Multiply";
                }
                else if (key == "OemPlus")
                {
                    key = "Add";
                }
                else
                {
                    return false;
                }
            }
            // The return value tells the caller whether the key was consumed.
            bool bRet = false;
            // Delete always is directed toward the table
            // Remove the current column from the table
            switch (key)
            {
                case "Delete":
                    RemoveCell();
                    bRet = true;
                    break;
                // Manipulate the grid directly
                case "D0":
                case "D1":
                case "D2":
                case "D3":
                case "D4":
                case "D5":
                case "D6":
                case "D7":
                case "D8":
                case "D9":
                    EditCell(key.Replace("D", "="));
                    bRet = true;
                    break;
                case "NumPad0":
                case "NumPad1":
                case "NumPad2":
                case "NumPad3":
                case "NumPad4":
                case "NumPad5":
                case "NumPad6":
                case "NumPad7":
                case "NumPad8":
                case "NumPad9":
                    // Keypad digits are mapped the same way; for example, "NumPad3" becomes "=3".
                    EditCell(key.Replace("NumPad", "="));
                    bRet = true;
                    break;
                // Edit the current cell
                case "Return":
                case "Equals":
                case "OemPlus":
                case "Enter":
                    EditCell();
                    bRet = true;
                    break;
                // Edit the current cell starting with "-"
                case "OemMinus":
                case "Subtract":
                    EditCell("=-");
                    bRet = true;
                    break;
                // Edit the current cell starting with "."
                case "Decimal":
                case "OemPeriod":
                    EditCell("=0.");
                    bRet = true;
                    break;
                default:
                    bRet = false;
                    break;
            }
            return bRet;
        }

        #endregion Keyboard
    }
}
