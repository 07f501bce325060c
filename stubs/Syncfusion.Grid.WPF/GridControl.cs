// Stands in for Syncfusion.Grid.WPF (GridControlBase, GridControl, GridCurrentCell,
// MouseControllerDispatcher): a WPF control that draws the cells of its model, asking QueryCellInfo
// for each cell's value and look; selects cells with the mouse and arrow keys; raises the cell click,
// current-cell key and clipboard events; and scrolls past frozen rows and columns. Cells are not
// edited in place. Written from the callers (Table4DViewModel, AxisEditor, CANStreamView, ...).
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Syncfusion.Windows.Controls.Cells;
using Syncfusion.Windows.Controls.Scroll;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Controls.Grid")]

namespace Syncfusion.Windows.Controls.Grid
{
    /// <summary>
    /// A handler of mouse input on a grid.
    /// </summary>
    public interface IMouseController
    {
    }

    /// <summary>
    /// The mouse controllers of a grid. The stand-in grid resizes no lines by mouse, so it has no
    /// controller to find or remove.
    /// </summary>
    public class MouseControllerDispatcher
    {
        /// <summary>The controller with the name, or null.</summary>
        public IMouseController? Find(string name) => null;

        /// <summary>Removes the controller; false when the grid does not have it.</summary>
        public bool Remove(IMouseController? controller) => false;
    }

    /// <summary>
    /// The cell that has the keyboard focus.
    /// </summary>
    public class GridCurrentCell
    {
        private readonly GridControlBase _grid;

        internal GridCurrentCell(GridControlBase grid)
        {
            _grid = grid;
        }

        internal int RowIndex { get; private set; }

        internal int ColumnIndex { get; private set; }

        /// <summary>Makes the cell current and scrolls it into view.</summary>
        public void MoveTo(int rowIndex, int columnIndex)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
            _grid.ScrollInView(new RowColumnIndex(rowIndex, columnIndex));
        }
    }

    /// <summary>
    /// A grid of cells drawn from its model.
    /// </summary>
    public class GridControlBase : Control
    {
        private static readonly Pen GridLinePen = CreateGridLinePen();
        private (int Row, int Column) _anchor;
        private (int Row, int Column) _dragCell;
        private bool _dragging;

        /// <summary>Creates an empty grid.</summary>
        public GridControlBase()
        {
            Model = new GridModel();
            CurrentCell = new GridCurrentCell(this);
            Focusable = true;
            Model.Invalidated += (_, _) =>
            {
                InvalidateMeasure();
                InvalidateVisual();
            };
            Model.SelectionChanging += (_, e) => SelectionChanging?.Invoke(this, e);
            Model.SelectionChanged += (_, e) =>
            {
                SelectionChanged?.Invoke(this, e);
                InvalidateVisual();
            };
        }

        /// <summary>Raised for each cell drawn; handlers fill in its value and look.</summary>
        public event EventHandler<GridQueryCellInfoEventArgs>? QueryCellInfo;

        /// <summary>Raised for each cell drawn, before QueryCellInfo.</summary>
        public event EventHandler<GridQueryCellModelEventArgs>? QueryCellModel;

        /// <summary>Raised when a cell is clicked.</summary>
        public event EventHandler<GridCellClickEventArgs>? CellClick;

        /// <summary>Raised first for a key pressed in the grid.</summary>
        public event EventHandler<GridCellKeyEventArgs>? CurrentCellPreviewKeyDown;

        /// <summary>Raised for a key pressed in the grid that the preview handlers left.</summary>
        public event EventHandler<GridCellKeyEventArgs>? CurrentCellKeyDown;

        /// <summary>Raised before the selection changes; a handler may cancel.</summary>
        public event EventHandler<GridSelectionChangingEventArgs>? SelectionChanging;

        /// <summary>Raised after the selection changed.</summary>
        public event EventHandler<GridSelectionChangedEventArgs>? SelectionChanged;

        /// <summary>The grid's data.</summary>
        public GridModel Model { get; }

        /// <summary>The cell with the keyboard focus.</summary>
        public GridCurrentCell CurrentCell { get; }

        /// <summary>The mouse controllers.</summary>
        public MouseControllerDispatcher MouseControllerDispatcher { get; } = new MouseControllerDispatcher();

        /// <summary>The row heights.</summary>
        public LineSizeCollection RowHeights => Model.RowHeights;

        /// <summary>The total width of the columns.</summary>
        public double ExtentWidth => Model.ColumnWidths.Offset(Model.ColumnCount);

        /// <summary>The total height of the rows.</summary>
        public double ExtentHeight => RowHeights.Offset(Model.RowCount);

        /// <summary>The width shown.</summary>
        public double ViewportWidth => ActualWidth;

        /// <summary>The height shown.</summary>
        public double ViewportHeight => ActualHeight;

        /// <summary>How far the unfrozen columns are scrolled left.</summary>
        public double HorizontalOffset { get; private set; }

        /// <summary>How far the unfrozen rows are scrolled up.</summary>
        public double VerticalOffset { get; private set; }

        /// <summary>Has every cell drawn again.</summary>
        public void InvalidateCells() => InvalidateVisual();

        /// <summary>Scrolls so that the cell is shown.</summary>
        public void ScrollInView(RowColumnIndex cell)
        {
            HorizontalOffset = ScrollOffset(Model.ColumnWidths, cell.ColumnIndex, Model.FrozenColumns, HorizontalOffset, ViewportWidth);
            VerticalOffset = ScrollOffset(RowHeights, cell.RowIndex, Model.FrozenRows, VerticalOffset, ViewportHeight);
            InvalidateVisual();
        }

        /// <summary>Called before each cell is drawn.</summary>
        protected virtual void OnPrepareRenderCell(GridPrepareRenderCellEventArgs e)
        {
        }

        /// <inheritdoc/>
        protected override Size MeasureOverride(Size constraint)
        {
            return new Size(Math.Min(ExtentWidth, constraint.Width), Math.Min(ExtentHeight, constraint.Height));
        }

        /// <inheritdoc/>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var viewport = new Rect(RenderSize);
            drawingContext.DrawRectangle(Background ?? Brushes.Transparent, null, viewport);
            drawingContext.PushClip(new RectangleGeometry(viewport));
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            // Scrolled cells first, so the frozen ones are drawn over them.
            foreach (bool frozen in new[] { false, true })
            {
                for (int row = 0; row < Model.RowCount; row++)
                {
                    for (int column = 0; column < Model.ColumnCount; column++)
                    {
                        var rect = CellRect(row, column);
                        if (IsFrozen(row, column) == frozen && rect.IntersectsWith(viewport))
                        {
                            DrawCell(drawingContext, row, column, rect, pixelsPerDip);
                        }
                    }
                }
            }

            if (Model.Options.HighlightSelectionBorder is Brush border)
            {
                var pen = new Pen(border, Model.Options.HighlightSelectionBorderWidth);
                foreach (var range in Model.SelectedRanges)
                {
                    drawingContext.DrawRectangle(null, pen, Rect.Union(CellRect(range.Top, range.Left), CellRect(range.Bottom, range.Right)));
                }
            }
            drawingContext.Pop();
        }

        /// <inheritdoc/>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (!HitCell(e.GetPosition(this), out int row, out int column))
            {
                return;
            }

            var click = new GridCellClickEventArgs(e.ClickCount);
            CellClick?.Invoke(this, click);
            if (click.Handled)
            {
                e.Handled = true;
                return;
            }

            bool extend = e.ChangedButton == MouseButton.Left && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            if (!extend)
            {
                _anchor = (row, column);
                CurrentCell.MoveTo(row, column);
            }
            var reason = e.ChangedButton == MouseButton.Right ? GridSelectionReason.ContextClick : default;
            SelectTo(row, column, reason);
            if (e.ChangedButton == MouseButton.Left)
            {
                _dragCell = (row, column);
                _dragging = CaptureMouse();
            }
        }

        /// <inheritdoc/>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging && e.LeftButton == MouseButtonState.Pressed && HitCell(e.GetPosition(this), out int row, out int column)
                && (row, column) != _dragCell)
            {
                _dragCell = (row, column);
                SelectTo(row, column, default);
            }
        }

        /// <inheritdoc/>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (_dragging)
            {
                _dragging = false;
                ReleaseMouseCapture();
            }
        }

        /// <inheritdoc/>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            double maxOffset = Math.Max(0, ExtentHeight - ViewportHeight);
            VerticalOffset = Math.Clamp(VerticalOffset - e.Delta / 120.0 * 3 * RowHeights.DefaultLineSize, 0, maxOffset);
            InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>
        /// Raises CurrentCellPreviewKeyDown, then CurrentCellKeyDown, then acts on the key unless a
        /// handler handled or cancelled it.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            var preview = new GridCellKeyEventArgs(e);
            CurrentCellPreviewKeyDown?.Invoke(this, preview);
            if (preview.Handled || preview.Cancel)
            {
                e.Handled |= preview.Handled;
                return;
            }

            var keyDown = new GridCellKeyEventArgs(e);
            CurrentCellKeyDown?.Invoke(this, keyDown);
            if (keyDown.Handled || keyDown.Cancel)
            {
                e.Handled |= keyDown.Handled;
                return;
            }

            e.Handled = ProcessKey(e.Key, Keyboard.Modifiers);
        }

        /// <summary>Acts on a key; true for the clipboard keys, which the grid consumes.</summary>
        private bool ProcessKey(Key key, ModifierKeys modifiers)
        {
            bool control = modifiers.HasFlag(ModifierKeys.Control);
            bool shift = modifiers.HasFlag(ModifierKeys.Shift);
            var option = Model.Options.CopyPasteOption;
            switch (key)
            {
                case Key.C when control:
                    return (option & (CopyPaste.Copy | CopyPaste.AllowCopy | CopyPaste.AllowCopyCells | CopyPaste.CurrentCellCopy)) != 0 && Copy();
                case Key.X when control:
                    return option.HasFlag(CopyPaste.Cut) && Copy();
                case Key.V when control:
                    return (option & (CopyPaste.Paste | CopyPaste.PasteOver)) != 0 && Paste();
                case Key.A when control:
                    if (Model.Options.AllowSelection != GridSelectionFlags.None)
                    {
                        Model.Select(GridRangeInfo.Table(Model.RowCount, Model.ColumnCount), default, GridRangeInfo.Empty, true);
                    }
                    return true;
                case Key.Up:
                    MoveCurrentCell(-1, 0, shift);
                    return false;
                case Key.Down:
                    MoveCurrentCell(1, 0, shift);
                    return false;
                case Key.Left:
                    MoveCurrentCell(0, -1, shift);
                    return false;
                case Key.Right:
                    MoveCurrentCell(0, 1, shift);
                    return false;
                case Key.Enter when Model.Options.EnterKeyBehaviour == EnterKeyBehaviour.MoveDown:
                    MoveCurrentCell(1, 0, false);
                    return false;
                default:
                    return false;
            }
        }

        private void MoveCurrentCell(int rows, int columns, bool extend)
        {
            int row = Math.Clamp(CurrentCell.RowIndex + rows, 0, Math.Max(0, Model.RowCount - 1));
            int column = Math.Clamp(CurrentCell.ColumnIndex + columns, 0, Math.Max(0, Model.ColumnCount - 1));
            CurrentCell.MoveTo(row, column);
            if (!extend)
            {
                _anchor = (row, column);
            }
            SelectTo(row, column, default);
        }

        /// <summary>Selects from the anchor cell to the given one, when selection is allowed.</summary>
        private void SelectTo(int row, int column, GridSelectionReason reason)
        {
            if (Model.Options.AllowSelection == GridSelectionFlags.None)
            {
                return;
            }
            var clicked = GridRangeInfo.Cells(row, column, row, column);
            Model.Select(GridRangeInfo.Cells(_anchor.Row, _anchor.Column, row, column), reason, clicked, true);
        }

        /// <summary>The ranges the clipboard keys work on: the selection, else the current cell.</summary>
        private GridCutPasteEventArgs ClipboardArgs()
        {
            var ranges = new GridRangeInfoList();
            ranges.Add(Model.SelectedCells.IsEmpty
                ? GridRangeInfo.Cells(CurrentCell.RowIndex, CurrentCell.ColumnIndex, CurrentCell.RowIndex, CurrentCell.ColumnIndex)
                : Model.SelectedCells);
            return new GridCutPasteEventArgs(ranges);
        }

        /// <summary>Raises ClipboardCopy; unless handled, puts the active range's values on the clipboard, tab separated.</summary>
        private bool Copy()
        {
            var args = ClipboardArgs();
            if (!Model.RaiseClipboardCopy(args))
            {
                var range = args.RangeList.ActiveRange;
                var lines = Enumerable.Range(range.Top, range.Height).Select(row =>
                    string.Join("\t", Enumerable.Range(range.Left, range.Width).Select(column => Convert.ToString(QueryStyle(row, column).CellValue, CultureInfo.CurrentCulture))));
                Clipboard.SetText(string.Join(Environment.NewLine, lines));
            }
            return true;
        }

        /// <summary>Raises ClipboardPaste. Cells are not edited in place, so pasting is left to the handlers.</summary>
        private bool Paste()
        {
            Model.RaiseClipboardPaste(ClipboardArgs());
            return true;
        }

        /// <summary>The style of a cell: table style, header style for headers, the cell's own, then QueryCellInfo.</summary>
        private GridStyleInfo QueryStyle(int row, int column)
        {
            var style = new GridStyleInfo();
            style.ApplyFrom(Model.TableStyle);
            if (row < Model.HeaderRows || column < Model.HeaderColumns)
            {
                style.ApplyFrom(Model.HeaderStyle);
            }
            if (Model.StoredStyle(row, column) is GridStyleInfo stored)
            {
                style.ApplyFrom(stored);
            }
            QueryCellModel?.Invoke(this, new GridQueryCellModelEventArgs());
            QueryCellInfo?.Invoke(this, new GridQueryCellInfoEventArgs(new RowColumnIndex(row, column), style));
            return style;
        }

        private void DrawCell(DrawingContext drawingContext, int row, int column, Rect rect, double pixelsPerDip)
        {
            var style = QueryStyle(row, column);
            OnPrepareRenderCell(new GridPrepareRenderCellEventArgs());
            drawingContext.DrawRectangle(style.Background, style.Borders.All ?? GridLinePen, rect);
            if (Model.SelectedRanges.Any(range => range.Contains(row, column)))
            {
                drawingContext.DrawRectangle(Model.Options.HighlightSelectionAlphaBlend, null, rect);
            }

            string text = Convert.ToString(style.CellValue, CultureInfo.CurrentCulture);
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            var typeface = new Typeface(style.Font.FontFamily ?? FontFamily, FontStyle, FontWeight, FontStretch);
            double size = style.Font.FontSize > 0 ? style.Font.FontSize : FontSize;
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size,
                style.Foreground ?? Foreground, pixelsPerDip)
            {
                MaxTextWidth = Math.Max(1, rect.Width - 4),
                MaxTextHeight = Math.Max(1, rect.Height),
                Trimming = TextTrimming.CharacterEllipsis,
            };
            double x = style.HorizontalAlignment switch
            {
                HorizontalAlignment.Center => rect.X + (rect.Width - formatted.Width) / 2,
                HorizontalAlignment.Right => rect.Right - 2 - formatted.Width,
                _ => rect.X + 2,
            };
            double y = style.VerticalAlignment switch
            {
                VerticalAlignment.Top => rect.Y,
                VerticalAlignment.Bottom => rect.Bottom - formatted.Height,
                _ => rect.Y + (rect.Height - formatted.Height) / 2,
            };
            drawingContext.DrawText(formatted, new Point(x, y));
        }

        private bool IsFrozen(int row, int column) => row < Model.FrozenRows || column < Model.FrozenColumns;

        /// <summary>Where a cell is drawn; unfrozen lines are shifted by the scroll offsets.</summary>
        private Rect CellRect(int row, int column)
        {
            double x = Model.ColumnWidths.Offset(column) - (column >= Model.FrozenColumns ? HorizontalOffset : 0);
            double y = RowHeights.Offset(row) - (row >= Model.FrozenRows ? VerticalOffset : 0);
            return new Rect(x, y, Model.ColumnWidths[column], RowHeights[row]);
        }

        /// <summary>The cell under a point, frozen cells first as they are drawn on top.</summary>
        private bool HitCell(Point point, out int row, out int column)
        {
            foreach (bool frozen in new[] { true, false })
            {
                for (row = 0; row < Model.RowCount; row++)
                {
                    for (column = 0; column < Model.ColumnCount; column++)
                    {
                        if (IsFrozen(row, column) == frozen && CellRect(row, column).Contains(point))
                        {
                            return true;
                        }
                    }
                }
            }
            row = column = -1;
            return false;
        }

        /// <summary>The scroll offset that shows a line, past the frozen lines; frozen lines need none.</summary>
        private static double ScrollOffset(LineSizeCollection sizes, int line, int frozenLines, double offset, double viewport)
        {
            if (line < frozenLines)
            {
                return offset;
            }
            double frozen = sizes.Offset(frozenLines);
            double start = sizes.Offset(line) - frozen;
            double end = start + sizes[line];
            double visible = Math.Max(0, viewport - frozen);
            if (start < offset)
            {
                return start;
            }
            return end > offset + visible ? Math.Max(0, end - visible) : offset;
        }

        private static Pen CreateGridLinePen()
        {
            var pen = new Pen(Brushes.LightGray, 1);
            pen.Freeze();
            return pen;
        }
    }

    /// <summary>
    /// A grid of cells.
    /// </summary>
    public class GridControl : GridControlBase
    {
    }
}
