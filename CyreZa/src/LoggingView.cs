/*
 * Builds, shows and saves one node of a chart layout tree. Each LoggingView places up to two
 * children, nested views or charts, in the WPF grid of its LoggingPanelView, split vertically or
 * horizontally by a draggable GridSplitter. The XML constructor builds the subtree recursively
 * from View and Chart elements, and WriteSelfToXML writes the same shape back. The split and
 * remove-split methods change Children, Split and Size, then call Show(true) to rebuild the grid.
 * Size is the pixel extent of the first half and follows splitter drags so it can be saved. Clear
 * tears the subtree down on the UI dispatcher.
 */
namespace CyreZa
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using Valvario.Common;
    using CyreZa.Core;
    using System.Xml;
    using System.Windows.Media;

    public class LoggingView : ILoggingView, ILoggingLayoutItem, IXmlReadWritable, IDisposable
    {
        /// <summary>
        /// Pixel size of the first row or column when split. NaN means no split size is set, and
        /// LoadChildren then adds no second cell.
        /// </summary>
        private double _size = double.NaN;

        /// <summary>
        /// Flag if disposed already
        /// </summary>
        private bool disposed = false;
        private LoggingPanelView _panel;
        private GridSplitter _splitter;
        /// <summary>
        /// Set by LoadChildren and reset by Clear. While it is true, Show without force leaves the
        /// grid untouched, so a parent rebuilding itself does not rebuild children that are already
        /// shown.
        /// </summary>
        private bool _loaded = false;

        #region ILoggingView
        public ILoggingLayout ParentLayout { get; set; }

        public ILoggingLayoutItem Parent { get; set; }

        public DataLoggingLayoutItemTypes Type
        {
            get { return DataLoggingLayoutItemTypes.View; }
        }

        public ViewSplitDirections Split { get; set; }

        public double Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
            }
        }

        List<ILoggingLayoutItem> _items;

        public List<ILoggingLayoutItem> Children
        {
            get { return _items; }
            private set
            {
                _items = value;
            }
        }

        public string Name { get; set; }
        public int ID { get; set; }

        public System.Windows.UIElement Element { get { return _panel; } }

        /// <summary>
        /// A view splits only once. After a split both halves are views, and each of them must be
        /// split on its own.
        /// </summary>
        public bool CanSplit
        {
            get
            {
                if (Split == ViewSplitDirections.None)
                {
                    return true;
                }
                return false;
            }
        }

        public double Height { get { return GetHeight(); } }

        public double Width { get { return GetWidth(); } }

        public DataLoggingChartSplitLocations PositionOnSplit { get; set; }

        /// <summary>
        /// True only for a split view whose chart, as reported by ContainsChart, is not in the
        /// secondary half. For example, a split whose second child holds a chart marked Secondary
        /// cannot be removed, because RemoveSplit would clear and drop that second child.
        /// </summary>
        public bool CanRemoveSplit
        {
            get
            {
                bool can = false;
                if (Split != ViewSplitDirections.None)
                {
                    can = true;
                }
                if (ContainsChart == DataLoggingChartSplitLocations.Secondary
                    || ContainsChart == DataLoggingChartSplitLocations.Both)
                {
                    can = false;
                }
                return can;
            }
        }

        /// <summary>
        /// The first direct chart child ends the search with that chart's PositionOnSplit. A child
        /// view that has a chart somewhere below it contributes its own PositionOnSplit, and a
        /// later such view overwrites an earlier one. The result is None when nothing is found,
        /// including when Children is empty.
        /// </summary>
        public DataLoggingChartSplitLocations ContainsChart
        {
            get
            {
                DataLoggingChartSplitLocations indicator = DataLoggingChartSplitLocations.None;
                foreach (ILoggingLayoutItem item in Children)
                {
                    if (item is ILoggingChart)
                    {
                        indicator = item.PositionOnSplit;
                        break;
                    }
                    if (item is ILoggingView)
                    {
                        ILoggingView child = item as ILoggingView;
                        if (child.ContainsChart != DataLoggingChartSplitLocations.None)
                        {
                            indicator = child.PositionOnSplit;
                        }
                    }
                }
                return indicator;
            }
        }
        #endregion

        /// <summary>
        /// The parent must be non-null because ID is one more than the parent's ID, so the ID grows
        /// by one per level and siblings share the same ID.
        /// </summary>
        public LoggingView(ILoggingLayout parentLayout, ILoggingLayoutItem parent)
        {
            ParentLayout = parentLayout;
            Children = new List<ILoggingLayoutItem>();
            _panel = new LoggingPanelView();
            Parent = parent;
            ID = parent.ID + 1;
            Split = ViewSplitDirections.None;
            Size = double.NaN;
        }

        /// <summary>
        /// Recommended constructor wth XML input
        /// </summary>
        /// <param name="viewNode"></param>
        /// <param name="parentLayout"></param>
        /// <param name="parent"></param>
        public LoggingView(XmlNode viewNode, ILoggingLayout parentLayout, ILoggingLayoutItem parent)
        {
            ParentLayout = parentLayout;
            Children = new List<ILoggingLayoutItem>();
            _panel = new LoggingPanelView();
            Parent = parent;
            ID = parent.ID + 1;
            Split = ViewSplitDirections.None;
            Size = double.NaN;

            // Both attributes are optional: GetNamedItem returns null for a missing one, and ?.
            // turns that into a null string. double.Parse uses the current culture and throws on
            // text it cannot read.
            string splitString = viewNode.Attributes.GetNamedItem("Split")?.Value;
            string sizeString = viewNode.Attributes.GetNamedItem("Size")?.Value;
            if (sizeString != null)
            {
                Size = double.Parse(sizeString);
            }
            if (splitString != null)
            {
                // Any other Split text leaves the direction at None, but the size floor below
                // still applies.
                if (splitString == "Horizontal")
                {
                    Split = ViewSplitDirections.Horizontal;
                }
                else if (splitString == "Vertical")
                {
                    Split = ViewSplitDirections.Vertical;
                }
                // A split view needs a usable first-half size, so a missing size or one below 50
                // becomes 50. For example, Size="30" or no Size attribute at all gives 50 pixels,
                // which is also the lower bound WriteSelfToXML writes.
                if (double.IsNaN(Size) || Size < 50)
                {
                    Size = 50;
                }
            }

            // View children are added before Chart children whatever their order in the XML, so
            // Children[0] is a view whenever the node has both kinds. Each factory call receives
            // this view as its parent and recurses into the child node.
            foreach (XmlNode child in viewNode.SelectNodes("View"))
            {
                Children.Add(Factory.CreateLoggingView(child, ParentLayout, this));
            }
            foreach (XmlNode child in viewNode.SelectNodes("Chart"))
            {
                Children.Add(Factory.CreateLoggingChart(child, ParentLayout, this));
            }
        }

        ~LoggingView()
        {
            Dispose(false);
        }

        /// <summary>
        /// Show LoggingView
        /// </summary>
        /// <param name="force">Forces the loading of the children again</param>
        /// <returns></returns>
        public void Show(bool force = false)
        {
            LoadChildren(force);
        }

        /// <summary>
        /// Rebuilds the grid from Children. The first child takes the single star-sized cell, and a
        /// second row or column plus a splitter is added for the second child only when a split
        /// direction and a Size are both set.
        /// </summary>
        private void LoadChildren(bool force = false)
        {
            if (_loaded && !force)
            {
                return;
            }

            _loaded = true;
            _panel.LayoutItem = this;
            _splitter = null;

            _panel.grid.Children.Clear();
            _panel.grid.ColumnDefinitions.Clear();
            _panel.grid.RowDefinitions.Clear();
            if (Children?.Count > 0)
            {
                _panel.grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                _panel.grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                // The loop bound is the child count passed through LimitToRange(0, 2), and the
                // split code only ever gives cells to the first two children. Each child is shown
                // without force, so an already loaded child keeps its own grid and is simply
                // placed into this one.
                for (int i = 0; i < (Children.Count.LimitToRange(0, 2)); i++)
                {
                    if (Children[i] is ILoggingView)
                    {
                        LoggingView child = Children[i] as LoggingView;
                        child.Show(false);
                        _panel.grid.Children.Add(child.Element);
                    }
                    else if (Children[i] is ILoggingChart)
                    {
                        LoggingChart child = Children[i] as LoggingChart;
                        child.Show(false);
                        _panel.grid.Children.Add(child.Element);
                    }
                }
                // Add splitter or not
                if (_panel.grid.Children.Count > 0)
                {
                    if (Children[0] is ILoggingChart)
                    {
                        Children[0].PositionOnSplit = PositionOnSplit;
                    }
                    else
                    {
                        Children[0].PositionOnSplit = DataLoggingChartSplitLocations.Primary;
                    }
                    Grid.SetColumn(_panel.grid.Children[0], 0);
                    Grid.SetRow(_panel.grid.Children[0], 0);
                }

                // With Size at NaN, as RemoveSplit leaves it, no second row or column is created.
                // RemoveSplit therefore removes the second child before rebuilding.
                if (_panel.grid.Children.Count > 1)
                {
                    if (Split == ViewSplitDirections.Horizontal && !double.IsNaN(Size))
                    {
                        SetHorizontalChild();
                    }
                    else if (Split == ViewSplitDirections.Vertical && !double.IsNaN(Size))
                    {
                        SetVerticalChild();
                    }
                }
            }
        }
        /// <summary>
        /// Turns the single column into a fixed first column of Size pixels and a star second
        /// column, then puts the second grid child in column 1. Requiring exactly one column makes
        /// a repeat call do nothing until LoadChildren resets the grid. For example, Size 400 in a
        /// 1000-pixel panel gives columns of 400 and 600.
        /// </summary>
        private void SetVerticalChild(UIElement element = null)
        {
            if (_panel == null) { return; }
            if (_panel.grid.ColumnDefinitions.Count != 1) { return; }
            if (element != null)
            {
                _panel.grid.Children.Add(element);
            }
            _panel.grid.ColumnDefinitions[0].Width = new GridLength(Size, GridUnitType.Pixel);
            _panel.grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            SetSplitter(CreateVerticalSplitter());
            if (_panel.grid.Children.Count > 1)
            {
                Children[1].PositionOnSplit = DataLoggingChartSplitLocations.Secondary;
                Grid.SetColumn(_panel.grid.Children[1], 1);
                Grid.SetRow(_panel.grid.Children[1], 0);
            }
        }
        /// <summary>
        /// Horizontal counterpart of SetVerticalChild. The splitter is appended after both
        /// children, so grid child index 1 is still the second layout child, and it is moved to row
        /// 1.
        /// </summary>
        private void SetHorizontalChild(UIElement element = null)
        {
            if (_panel == null) { return; }
            if (_panel.grid.RowDefinitions.Count != 1) { return; }
            if (element != null)
            {
                _panel.grid.Children.Add(element);
            }
            _panel.grid.RowDefinitions[0].Height = new GridLength(Size, GridUnitType.Pixel);
            _panel.grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            SetSplitter(CreateHorizontalSplitter());
            if (_panel.grid.Children.Count > 1)
            {
                Children[1].PositionOnSplit = DataLoggingChartSplitLocations.Secondary;
                Grid.SetColumn(_panel.grid.Children[1], 0);
                Grid.SetRow(_panel.grid.Children[1], 1);
            }
        }

        /// <summary>
        /// Swaps in a new splitter and unhooks the old one's DragCompleted handler so the old
        /// splitter no longer updates this view. The splitter sits in cell 0,0. Its Bottom or Right
        /// alignment places it on that cell's edge, and BasedOnAlignment then resizes the first and
        /// second row or column together.
        /// </summary>
        private void SetSplitter(GridSplitter splitter)
        {
            if (_splitter != null)
            {
                _splitter.DragCompleted -= Splitter_DragCompleted;
            }
            _splitter = splitter;
            if (_splitter != null)
            {
                _panel.grid.Children.Add(_splitter);
                Grid.SetColumn(_splitter, 0);
                Grid.SetRow(_splitter, 0);
                Grid.SetColumnSpan(_splitter, 1);
                Grid.SetRowSpan(_splitter, 1);

                _splitter.DragCompleted += Splitter_DragCompleted;
            }
        }

        /// <summary>
        /// Copies the first row's height or first column's width into Size, so the next
        /// WriteSelfToXML saves the dragged size. It also flags the layout as needing a save.
        /// </summary>
        private void Splitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            ParentLayout.SaveRequired = true;
            if (Split == ViewSplitDirections.Horizontal && _panel?.grid?.RowDefinitions.Count > 1)
            {
                Size = _panel.grid.RowDefinitions[0].ActualHeight;
            }
            else if (Split == ViewSplitDirections.Vertical && _panel?.grid?.ColumnDefinitions.Count > 1)
            {
                Size = _panel.grid.ColumnDefinitions[0].ActualWidth;
            }
        }

        /// <summary>
        /// Three pixels tall with a two-pixel bottom margin, stretched along the bottom edge of the
        /// first row.
        /// </summary>
        public static GridSplitter CreateHorizontalSplitter()
        {
            return new GridSplitter()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = 3,
                ResizeBehavior = GridResizeBehavior.BasedOnAlignment,
                Background = new System.Windows.Media.SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF303030")),
                Margin = new Thickness(0, 0, 0, 2)
            };
        }

        public static GridSplitter CreateVerticalSplitter()
        {
            return new GridSplitter()
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Stretch,
                Width = 3,
                ResizeBehavior = GridResizeBehavior.BasedOnAlignment,
                Background = new System.Windows.Media.SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF303030")),
                Margin = new Thickness(0, 0, 0, 0)
            };
        }

        /// <summary>
        /// For a split view, refreshes _size from the panel's SplitHeight or SplitWidth before
        /// returning it. An unsplit view returns the stored value, which is normally NaN.
        /// </summary>
        public double GetSplitSize()
        {
            if (Split != ViewSplitDirections.None && _panel != null)
            {
                if (Split == ViewSplitDirections.Horizontal)
                {
                    _size = _panel.SplitHeight;
                }
                else if (Split == ViewSplitDirections.Vertical)
                {
                    _size = _panel.SplitWidth;
                }
            }
            return _size;
        }
        /// <summary>
        /// Sets the field directly. Unlike the split methods, it neither flags a save nor rebuilds
        /// the grid.
        /// </summary>
        public void SetSplitSize(double size)
        {
            _size = size;
        }

        /// <summary>
        /// ActualHeight is 0 until WPF has laid out the panel, and after Clear the null panel also
        /// gives 0.
        /// </summary>
        private double GetHeight()
        {
            if (_panel != null)
            {
                return _panel.ActualHeight;
            }
            return 0;
        }
        private double GetWidth()
        {
            if (_panel != null)
            {
                return _panel.ActualWidth;
            }
            return 0;
        }

        /// <summary>
        /// Splits at half the current width, so a panel 800 pixels wide gets Size 400, and one not
        /// yet laid out gets 0. A chart in the first slot is first moved into a new child view,
        /// with its Parent updated, so both halves are views that can be split further. A new empty
        /// view becomes the second half, and then the grid is rebuilt.
        /// </summary>
        public void SplitVertically()
        {
            if (!CanSplit)
            {
                return;
            }

            Split = ViewSplitDirections.Vertical;
            Size = GetWidth() / 2;
            if (Children.Count > 0 && Children[0] is ILoggingChart)
            {
                ILoggingView child = Factory.CreateLoggingView(ParentLayout, this);
                child.Children.Add(Children[0]);
                Children[0].Parent = child;
                Children[0] = child;
            }
            ILoggingView newChild = Factory.CreateLoggingView(ParentLayout, this);
            Children.Add(newChild);
            ParentLayout.SaveRequired = true;

            Show(true);
        }

        /// <summary>
        /// Same steps as SplitVertically, but the first row gets half the current height.
        /// </summary>
        public void SplitHorizontally()
        {
            if (!CanSplit)
            {
                return;
            }

            Split = ViewSplitDirections.Horizontal;
            Size = GetHeight() / 2;
            if (Children.Count > 0 && Children[0] is ILoggingChart)
            {
                ILoggingView child = Factory.CreateLoggingView(ParentLayout, this);
                child.Children.Add(Children[0]);
                Children[0].Parent = child;
                Children[0] = child;
            }
            ILoggingView newChild = Factory.CreateLoggingView(ParentLayout, this);
            Children.Add(newChild);
            ParentLayout.SaveRequired = true;

            Show(true);
        }

        /// <summary>
        /// The second half is cleared recursively and removed while the first child stays. The NaN
        /// Size then makes LoadChildren lay out a single cell.
        /// </summary>
        public void RemoveSplit()
        {
            if (Children.Count > 1)
            {
                Children[1].Clear();
                Children.RemoveAt(1);
            }
            Split = ViewSplitDirections.None;
            Size = double.NaN;
            ParentLayout.SaveRequired = true;

            Show(true);
        }

        public void Clear()
        {
            // The body runs synchronously on the UI dispatcher because it touches WPF elements,
            // and when Application.Current or its Dispatcher is null, ?. skips it entirely. The
            // subtree is cleared depth-first, the panel is disposed and set to null, and _loaded
            // is reset.
            Application.Current?.Dispatcher?.Invoke(delegate
            {
                foreach (ILoggingLayoutItem item in Children)
                {
                    item.Clear();
                }
                Children?.Clear();
                Parent = null;

                _panel?.grid?.Children.Clear();
                _panel?.Dispose();
                _panel = null;
                if (_splitter != null)
                {
                    _splitter.DragCompleted -= Splitter_DragCompleted;
                    _splitter = null;
                }
                _loaded = false;
            });
        }

        /// <summary>
        /// Writes a View element whose attributes match what the XML constructor reads. Split and
        /// Size are written only for a split view.
        /// </summary>
        public void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
            // Start self
            xmlWriter.WriteStartElement("View");
            if (Name.HasData())
            {
                xmlWriter.WriteAttributeString("Name", Name);
            }

            // Add the items as children, but in the correct order
            if (Split != ViewSplitDirections.None)
            {
                xmlWriter.WriteAttributeString("Split", Split.ToString());
                // Size is rounded to two decimals and passed through LimitToRange(50, 5000), so
                // 1234.567 is written as 1234.57. ToString uses the current culture, as
                // double.Parse does when the value is read back.
                xmlWriter.WriteAttributeString("Size", Math.Round(Size, 2).LimitToRange(50, 5000).ToString());
            }

            // Children are written in list order. Because the constructor reads View elements
            // before Chart elements, a chart written first would come back after a view sibling.
            foreach (ILoggingLayoutItem child in Children)
            {
                child.WriteSelfToXML(ref xmlWriter);
            }

            // End self
            xmlWriter.WriteEndElement();
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clear runs only on an explicit Dispose; when called from the finalizer, only the flag is
        /// set. The flag makes any repeat call do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Clear();
                }
                disposed = true;
            }
        }
        #endregion
    }
}
