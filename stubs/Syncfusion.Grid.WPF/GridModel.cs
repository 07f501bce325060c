// Stands in for Syncfusion.Grid.WPF (Syncfusion.Windows.Controls.Grid): the grid model that keeps
// cell styles and values, sizes, header and frozen counts, options and selections, and raises the
// selection and clipboard events; with the style, range and event argument types the callers use.
// Written from the callers (Table4DViewModel, AxisEditorViewModel, CANStreamView, CanStreamAdvView).
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Syncfusion.Windows.Controls.Cells;
using Syncfusion.Windows.Controls.Scroll;

namespace Syncfusion.Windows.Controls.Grid
{
    /// <summary>What the clipboard keys may do.</summary>
    [Flags]
    public enum CopyPaste
    {
        /// <summary>Nothing.</summary>
        None = 0,

        /// <summary>Nothing.</summary>
        AllowNone = 0,

        /// <summary>Ctrl+C copies the selection.</summary>
        Copy = 1,

        /// <summary>Ctrl+X copies the selection (cells are not cleared).</summary>
        Cut = 2,

        /// <summary>Ctrl+V raises ClipboardPaste for the selection.</summary>
        Paste = 4,

        /// <summary>Ctrl+V raises ClipboardPaste for the selection.</summary>
        PasteOver = 8,

        /// <summary>Ctrl+C copies the current cell when nothing is selected.</summary>
        CurrentCellCopy = 16,

        /// <summary>Ctrl+C copies.</summary>
        AllowCopy = 32,

        /// <summary>Ctrl+C copies cells.</summary>
        AllowCopyCells = 64,

        /// <summary>Ctrl+C copies header cells with the others.</summary>
        AllowCopyTableHeaders = 128,
    }

    /// <summary>What Enter does when the grid does not leave it to its handlers.</summary>
    public enum EnterKeyBehaviour
    {
        /// <summary>Nothing.</summary>
        None,

        /// <summary>Moves the current cell down.</summary>
        MoveDown,
    }

    /// <summary>How the selection is drawn.</summary>
    [Flags]
    public enum GridDrawSelectionOptions
    {
        /// <summary>Every selected cell is shaded.</summary>
        AllCells = 1,

        /// <summary>Drawn as a spreadsheet draws it.</summary>
        DrawExcelLikeSelection = 2,

        /// <summary>A frame is drawn round the selection.</summary>
        DrawFrame = 4,

        /// <summary>The whole cell is shaded.</summary>
        FillEntireCellStyle = 8,
    }

    /// <summary>What the mouse and keys may select.</summary>
    [Flags]
    public enum GridSelectionFlags
    {
        /// <summary>Nothing.</summary>
        None = 0,

        /// <summary>Cells.</summary>
        Cell = 1,
    }

    /// <summary>What started a selection change; 0 stands for any cause other than those named.</summary>
    public enum GridSelectionReason
    {
        /// <summary>A right click.</summary>
        ContextClick = 1,
    }

    /// <summary>
    /// The borders of a cell.
    /// </summary>
    public class GridBordersInfo
    {
        /// <summary>The pen of every border; null leaves the grid lines.</summary>
        public Pen All { get; set; }
    }

    /// <summary>
    /// The font of a cell; unset values come from the table or header style.
    /// </summary>
    public class GridFontInfo
    {
        private FontFamily _fontFamily;
        private double? _fontSize;

        /// <summary>The font family.</summary>
        public FontFamily FontFamily
        {
            get => _fontFamily;
            set => _fontFamily = value;
        }

        /// <summary>The font size.</summary>
        public double FontSize
        {
            get => _fontSize ?? 0;
            set => _fontSize = value;
        }

        internal void ApplyFrom(GridFontInfo other)
        {
            _fontFamily = other._fontFamily ?? _fontFamily;
            _fontSize = other._fontSize ?? _fontSize;
        }
    }

    /// <summary>
    /// The look and value of a cell. Values left unset are taken from the table style, the header
    /// style for header cells, then the cell's own style.
    /// </summary>
    public class GridStyleInfo
    {
        private bool? _acceptsReturn;
        private bool? _readOnly;
        private HorizontalAlignment? _horizontalAlignment;
        private VerticalAlignment? _verticalAlignment;
        private Brush _background;
        private Brush _foreground;
        private object _cellValue;

        /// <summary>Whether Enter starts a new line while editing.</summary>
        public bool AcceptsReturn
        {
            get => _acceptsReturn ?? false;
            set => _acceptsReturn = value;
        }

        /// <summary>Whether the cell's value may be changed from the grid.</summary>
        public bool ReadOnly
        {
            get => _readOnly ?? false;
            set => _readOnly = value;
        }

        /// <summary>The background.</summary>
        public Brush Background
        {
            get => _background;
            set => _background = value;
        }

        /// <summary>The text colour.</summary>
        public Brush Foreground
        {
            get => _foreground;
            set => _foreground = value;
        }

        /// <summary>The value shown.</summary>
        public object CellValue
        {
            get => _cellValue;
            set => _cellValue = value;
        }

        /// <summary>The horizontal alignment of the text.</summary>
        public HorizontalAlignment HorizontalAlignment
        {
            get => _horizontalAlignment ?? HorizontalAlignment.Left;
            set => _horizontalAlignment = value;
        }

        /// <summary>The vertical alignment of the text.</summary>
        public VerticalAlignment VerticalAlignment
        {
            get => _verticalAlignment ?? VerticalAlignment.Center;
            set => _verticalAlignment = value;
        }

        /// <summary>The borders.</summary>
        public GridBordersInfo Borders { get; } = new GridBordersInfo();

        /// <summary>The font.</summary>
        public GridFontInfo Font { get; } = new GridFontInfo();

        /// <summary>Copies the values set in the other style over this one's.</summary>
        internal void ApplyFrom(GridStyleInfo other)
        {
            _acceptsReturn = other._acceptsReturn ?? _acceptsReturn;
            _readOnly = other._readOnly ?? _readOnly;
            _horizontalAlignment = other._horizontalAlignment ?? _horizontalAlignment;
            _verticalAlignment = other._verticalAlignment ?? _verticalAlignment;
            _background = other._background ?? _background;
            _foreground = other._foreground ?? _foreground;
            _cellValue = other._cellValue ?? _cellValue;
            Borders.All = other.Borders.All ?? Borders.All;
            Font.ApplyFrom(other.Font);
        }
    }

    /// <summary>
    /// A rectangle of cells, given by its top row, left column, height and width.
    /// </summary>
    public class GridRangeInfo
    {
        private GridRangeInfo(int top, int left, int bottom, int right, bool isEmpty, bool isTable)
        {
            Top = Math.Min(top, bottom);
            Left = Math.Min(left, right);
            Bottom = Math.Max(top, bottom);
            Right = Math.Max(left, right);
            IsEmpty = isEmpty;
            IsTable = isTable;
        }

        /// <summary>The top row.</summary>
        public int Top { get; }

        /// <summary>The left column.</summary>
        public int Left { get; }

        /// <summary>The number of rows; 0 when empty.</summary>
        public int Height => IsEmpty ? 0 : Bottom - Top + 1;

        /// <summary>The number of columns; 0 when empty.</summary>
        public int Width => IsEmpty ? 0 : Right - Left + 1;

        /// <summary>Whether the range holds no cell.</summary>
        public bool IsEmpty { get; }

        /// <summary>Whether the range is the whole table.</summary>
        public bool IsTable { get; }

        internal int Bottom { get; }

        internal int Right { get; }

        internal static GridRangeInfo Empty { get; } = new GridRangeInfo(0, 0, 0, 0, true, false);

        /// <summary>The cells from top, left to bottom, right, both corners included.</summary>
        public static GridRangeInfo Cells(int top, int left, int bottom, int right) => new GridRangeInfo(top, left, bottom, right, false, false);

        /// <summary>The cells from top, left to bottom, right, both corners included.</summary>
        public static GridRangeInfo Auto(int top, int left, int bottom, int right) => Cells(top, left, bottom, right);

        /// <summary>The whole table of the given size.</summary>
        internal static GridRangeInfo Table(int rowCount, int columnCount) => new GridRangeInfo(0, 0, rowCount - 1, columnCount - 1, false, true);

        internal bool Contains(int row, int column) => !IsEmpty && row >= Top && row <= Bottom && column >= Left && column <= Right;

        internal bool Contains(GridRangeInfo other) => !other.IsEmpty && Contains(other.Top, other.Left) && Contains(other.Bottom, other.Right);
    }

    /// <summary>
    /// A list of ranges; the last one added is the active one.
    /// </summary>
    public class GridRangeInfoList : List<GridRangeInfo>
    {
        /// <summary>The last range added, or an empty range.</summary>
        public GridRangeInfo ActiveRange => Count > 0 ? this[Count - 1] : GridRangeInfo.Empty;

        /// <summary>Whether any range holds every cell of the given one.</summary>
        public bool AnyRangeContains(GridRangeInfo range) => this.Any(r => r.Contains(range));
    }

    /// <summary>
    /// The options of a grid model.
    /// </summary>
    public class GridModelOptions
    {
        /// <summary>What the mouse and keys may select.</summary>
        public GridSelectionFlags AllowSelection { get; set; } = GridSelectionFlags.Cell;

        /// <summary>Whether a click selects on button up. Kept as a setting; the grid selects on button down.</summary>
        public bool AllowSelectionOnMouseUp { get; set; }

        /// <summary>What the clipboard keys may do.</summary>
        public CopyPaste CopyPasteOption { get; set; }

        /// <summary>How the selection is drawn. Kept as a setting; selected cells are shaded.</summary>
        public GridDrawSelectionOptions DrawSelectionOptions { get; set; } = GridDrawSelectionOptions.AllCells;

        /// <summary>What Enter does.</summary>
        public EnterKeyBehaviour EnterKeyBehaviour { get; set; } = EnterKeyBehaviour.MoveDown;

        /// <summary>Spreadsheet-like current cell. Kept as a setting.</summary>
        public bool ExcelLikeCurrentCell { get; set; }

        /// <summary>Spreadsheet-like frozen panes. Kept as a setting.</summary>
        public bool ExcelLikeFreezePane { get; set; }

        /// <summary>Spreadsheet-like selection frame. Kept as a setting.</summary>
        public bool ExcelLikeSelectionFrame { get; set; }

        /// <summary>The shade laid over selected cells.</summary>
        public Brush HighlightSelectionAlphaBlend { get; set; } = new SolidColorBrush(Color.FromArgb(0x40, 0x33, 0x99, 0xFF));

        /// <summary>The colour of the frame round the selection; null draws none.</summary>
        public Brush HighlightSelectionBorder { get; set; }

        /// <summary>The width of the frame round the selection.</summary>
        public double HighlightSelectionBorderWidth { get; set; } = 2;
    }

    /// <summary>
    /// Changes the selection of a grid model, raising its selection events.
    /// </summary>
    public class GridModelSelections
    {
        private readonly GridModel _model;

        internal GridModelSelections(GridModel model)
        {
            _model = model;
        }

        /// <summary>Adds a range to the selection, unless a SelectionChanging handler cancels it.</summary>
        public void Add(GridRangeInfo range) => _model.Select(range, default, range, false);

        /// <summary>Clears the selection.</summary>
        public void Clear() => _model.ClearSelection();
    }

    /// <summary>Arguments of QueryCellInfo: the cell and the style to fill in.</summary>
    public class GridQueryCellInfoEventArgs : EventArgs
    {
        internal GridQueryCellInfoEventArgs(RowColumnIndex cell, GridStyleInfo style)
        {
            Cell = cell;
            Style = style;
        }

        /// <summary>The cell asked for.</summary>
        public RowColumnIndex Cell { get; }

        /// <summary>The cell's style; handlers set its value and look.</summary>
        public GridStyleInfo Style { get; }

        /// <summary>Set by a handler that filled in the style.</summary>
        public bool Handled { get; set; }
    }

    /// <summary>Arguments of QueryCellModel, raised before a cell's style is asked for.</summary>
    public class GridQueryCellModelEventArgs : EventArgs
    {
    }

    /// <summary>Arguments of OnPrepareRenderCell, called before a cell is drawn.</summary>
    public class GridPrepareRenderCellEventArgs : EventArgs
    {
    }

    /// <summary>Arguments of CellClick.</summary>
    public class GridCellClickEventArgs : EventArgs
    {
        internal GridCellClickEventArgs(int clickCount)
        {
            ClickCount = clickCount;
        }

        /// <summary>1 for a click, 2 for a double click.</summary>
        public int ClickCount { get; }

        /// <summary>Set by a handler to stop the grid selecting the cell.</summary>
        public bool Handled { get; set; }
    }

    /// <summary>Arguments of the current-cell key events.</summary>
    public class GridCellKeyEventArgs : EventArgs
    {
        internal GridCellKeyEventArgs(KeyEventArgs keyEventArgs)
        {
            KeyEventArgs = keyEventArgs;
        }

        /// <summary>The key pressed.</summary>
        public Key Key => KeyEventArgs.Key;

        /// <summary>The key event.</summary>
        public KeyEventArgs KeyEventArgs { get; }

        /// <summary>Set by a handler to stop the grid acting on the key.</summary>
        public bool Cancel { get; set; }

        /// <summary>Set by a handler that acted on the key; the key event is then marked handled.</summary>
        public bool Handled { get; set; }
    }

    /// <summary>Arguments of the clipboard events: the ranges copied or pasted into.</summary>
    public class GridCutPasteEventArgs : EventArgs
    {
        internal GridCutPasteEventArgs(GridRangeInfoList rangeList)
        {
            RangeList = rangeList;
        }

        /// <summary>The ranges; handlers may change them before the grid acts.</summary>
        public GridRangeInfoList RangeList { get; }

        /// <summary>Set by a handler that did the work, so the grid does not.</summary>
        public bool Handled { get; set; }
    }

    /// <summary>Arguments of SelectionChanged.</summary>
    public class GridSelectionChangedEventArgs : EventArgs
    {
        internal GridSelectionChangedEventArgs(GridRangeInfo range)
        {
            Range = range;
        }

        /// <summary>The range selected, or an empty range when the selection was cleared.</summary>
        public GridRangeInfo Range { get; }
    }

    /// <summary>Arguments of SelectionChanging.</summary>
    public class GridSelectionChangingEventArgs : EventArgs
    {
        internal GridSelectionChangingEventArgs(GridRangeInfo range, GridRangeInfo clickRange, GridSelectionReason reason)
        {
            Range = range;
            ClickRange = clickRange;
            Reason = reason;
        }

        /// <summary>The range about to be selected.</summary>
        public GridRangeInfo Range { get; }

        /// <summary>The cell clicked, for a change made by the mouse.</summary>
        public GridRangeInfo ClickRange { get; }

        /// <summary>What started the change.</summary>
        public GridSelectionReason Reason { get; }

        /// <summary>Set by a handler to keep the selection as it is.</summary>
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// The data of a grid: cell styles and values, sizes, header and frozen counts, options and
    /// selections.
    /// </summary>
    public class GridModel
    {
        private readonly Dictionary<(int Row, int Column), GridStyleInfo> _cells = new Dictionary<(int Row, int Column), GridStyleInfo>();
        private int _rowCount;
        private int _columnCount;
        private int _headerRows;
        private int _headerColumns;
        private int _frozenRows;
        private int _frozenColumns;

        internal GridModel()
        {
            TableStyle.Font.FontFamily = SystemFonts.MessageFontFamily;
            TableStyle.Font.FontSize = SystemFonts.MessageFontSize;
            TableStyle.Background = Brushes.White;
            TableStyle.Foreground = Brushes.Black;
            Selections = new GridModelSelections(this);
            ColumnWidths.Changed += (_, _) => Invalidate();
            RowHeights.Changed += (_, _) => Invalidate();
        }

        /// <summary>Raised when the clipboard copy key is pressed.</summary>
        public event EventHandler<GridCutPasteEventArgs>? ClipboardCopy;

        /// <summary>Raised when the clipboard paste key is pressed.</summary>
        public event EventHandler<GridCutPasteEventArgs>? ClipboardPaste;

        /// <summary>Raised before the selection changes; a handler may cancel.</summary>
        public event EventHandler<GridSelectionChangingEventArgs>? SelectionChanging;

        /// <summary>Raised after the selection changed.</summary>
        public event EventHandler<GridSelectionChangedEventArgs>? SelectionChanged;

        /// <summary>Raised when the grid has to be measured and drawn again.</summary>
        internal event EventHandler? Invalidated;

        /// <summary>The number of rows, header rows included.</summary>
        public int RowCount
        {
            get => _rowCount;
            set => Set(ref _rowCount, value);
        }

        /// <summary>The number of columns, header columns included.</summary>
        public int ColumnCount
        {
            get => _columnCount;
            set => Set(ref _columnCount, value);
        }

        /// <summary>The number of header rows at the top, drawn with the header style.</summary>
        public int HeaderRows
        {
            get => _headerRows;
            set => Set(ref _headerRows, value);
        }

        /// <summary>The number of header columns at the left, drawn with the header style.</summary>
        public int HeaderColumns
        {
            get => _headerColumns;
            set => Set(ref _headerColumns, value);
        }

        /// <summary>The number of rows at the top that stay in place when scrolling.</summary>
        public int FrozenRows
        {
            get => _frozenRows;
            set => Set(ref _frozenRows, value);
        }

        /// <summary>The number of columns at the left that stay in place when scrolling.</summary>
        public int FrozenColumns
        {
            get => _frozenColumns;
            set => Set(ref _frozenColumns, value);
        }

        /// <summary>The options.</summary>
        public GridModelOptions Options { get; } = new GridModelOptions();

        /// <summary>The style of header cells, over the table style.</summary>
        public GridStyleInfo HeaderStyle { get; } = new GridStyleInfo();

        /// <summary>The style every cell starts from.</summary>
        public GridStyleInfo TableStyle { get; } = new GridStyleInfo();

        /// <summary>The column widths.</summary>
        public LineSizeCollection ColumnWidths { get; } = new LineSizeCollection();

        /// <summary>The selected ranges.</summary>
        public GridRangeInfoList SelectedRanges { get; } = new GridRangeInfoList();

        /// <summary>The active selected range, or an empty range.</summary>
        public GridRangeInfo SelectedCells => SelectedRanges.ActiveRange;

        /// <summary>Changes the selection with events.</summary>
        public GridModelSelections Selections { get; }

        /// <summary>The row heights.</summary>
        internal LineSizeCollection RowHeights { get; } = new LineSizeCollection();

        /// <summary>The style kept for a cell; made on first use so values set on it stay.</summary>
        public GridStyleInfo this[int row, int column]
        {
            get
            {
                if (!_cells.TryGetValue((row, column), out var style))
                {
                    style = new GridStyleInfo();
                    _cells[(row, column)] = style;
                }
                return style;
            }
            set
            {
                _cells[(row, column)] = value;
                Invalidate();
            }
        }

        /// <summary>Has the cells of the range drawn again.</summary>
        public void InvalidateCell(GridRangeInfo range) => Invalidate();

        /// <summary>The style kept for a cell, or null when none was made.</summary>
        internal GridStyleInfo? StoredStyle(int row, int column) => _cells.TryGetValue((row, column), out var style) ? style : null;

        internal void Invalidate() => Invalidated?.Invoke(this, EventArgs.Empty);

        /// <summary>Selects the range after SelectionChanging, replacing the selection or adding to it.</summary>
        internal void Select(GridRangeInfo range, GridSelectionReason reason, GridRangeInfo clickRange, bool replace)
        {
            var changing = new GridSelectionChangingEventArgs(range, clickRange, reason);
            SelectionChanging?.Invoke(this, changing);
            if (changing.Cancel)
            {
                return;
            }
            if (replace)
            {
                SelectedRanges.Clear();
            }
            SelectedRanges.Add(range);
            SelectionChanged?.Invoke(this, new GridSelectionChangedEventArgs(range));
        }

        internal void ClearSelection()
        {
            if (SelectedRanges.Count > 0)
            {
                SelectedRanges.Clear();
                SelectionChanged?.Invoke(this, new GridSelectionChangedEventArgs(GridRangeInfo.Empty));
            }
        }

        internal bool RaiseClipboardCopy(GridCutPasteEventArgs e)
        {
            ClipboardCopy?.Invoke(this, e);
            return e.Handled;
        }

        internal void RaiseClipboardPaste(GridCutPasteEventArgs e) => ClipboardPaste?.Invoke(this, e);

        private void Set(ref int field, int value)
        {
            field = value;
            Invalidate();
        }
    }
}

namespace Syncfusion.Windows.Controls.Grid.Converter
{
    /// <summary>Keeps the namespace the callers import; it holds no member they use.</summary>
    internal static class NamespaceHolder
    {
    }
}
