// Stands in for Syncfusion.Tools.WPF (Syncfusion.Windows.Tools.Controls: DockingManager and its
// attached settings): a control that lays its children out by their dock state, side and desired
// size, and reports state changes. Docked children take their desired width (left side) or height
// (bottom side), documents fill what is left, auto-hidden children are collapsed. Written from the
// callers (TuningView.xaml, TuningView, CANStudioView, ViewLayout).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Tools.Controls")]

namespace Syncfusion.Windows.Tools.Controls
{
    /// <summary>
    /// The state of a child of a docking manager. The values match CyreZa.Core.DockStates.
    /// </summary>
    public enum DockState
    {
        /// <summary>Docked to a side.</summary>
        Dock = 0,

        /// <summary>Hidden at the side until needed; collapsed here.</summary>
        AutoHidden = 3,

        /// <summary>Filling the document area.</summary>
        Document = 4,
    }

    /// <summary>
    /// The side a child is docked to.
    /// </summary>
    public enum DockSide
    {
        /// <summary>The left side.</summary>
        Left,

        /// <summary>The bottom side.</summary>
        Bottom,
    }

    /// <summary>
    /// Tells the new state of a child whose dock state changed.
    /// </summary>
    public class DockStateEventArgs : EventArgs
    {
        internal DockStateEventArgs(DockState newState)
        {
            NewState = newState;
        }

        /// <summary>The state the child is in now.</summary>
        public DockState NewState { get; }
    }

    /// <summary>
    /// Handles a change of a child's dock state; sender is the child.
    /// </summary>
    public delegate void DockStateChangedEventHandler(FrameworkElement sender, DockStateEventArgs e);

    /// <summary>
    /// Holds dockable children and lays them out by their attached state, side and desired size.
    /// </summary>
    [ContentProperty(nameof(Children))]
    public class DockingManager : Control
    {
        /// <summary>Identifies the attached State property.</summary>
        public static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State", typeof(DockState), typeof(DockingManager),
                new FrameworkPropertyMetadata(DockState.Dock, FrameworkPropertyMetadataOptions.AffectsParentArrange, OnStateChanged));

        /// <summary>Identifies the attached SideInDockedMode property.</summary>
        public static readonly DependencyProperty SideInDockedModeProperty =
            DependencyProperty.RegisterAttached("SideInDockedMode", typeof(DockSide), typeof(DockingManager),
                new FrameworkPropertyMetadata(DockSide.Left, FrameworkPropertyMetadataOptions.AffectsParentArrange));

        /// <summary>Identifies the attached DesiredWidthInDockedMode property.</summary>
        public static readonly DependencyProperty DesiredWidthInDockedModeProperty =
            DependencyProperty.RegisterAttached("DesiredWidthInDockedMode", typeof(double), typeof(DockingManager),
                new FrameworkPropertyMetadata(200.0, FrameworkPropertyMetadataOptions.AffectsParentArrange));

        /// <summary>Identifies the attached DesiredHeightInDockedMode property.</summary>
        public static readonly DependencyProperty DesiredHeightInDockedModeProperty =
            DependencyProperty.RegisterAttached("DesiredHeightInDockedMode", typeof(double), typeof(DockingManager),
                new FrameworkPropertyMetadata(200.0, FrameworkPropertyMetadataOptions.AffectsParentArrange));

        private readonly DockHost _host;

        /// <summary>Creates an empty docking manager.</summary>
        public DockingManager()
        {
            _host = new DockHost(this);
            AddVisualChild(_host);
        }

        /// <summary>Raised when a child's dock state changes.</summary>
        public event DockStateChangedEventHandler? DockStateChanged;

        /// <summary>The dockable children.</summary>
        public UIElementCollection Children => _host.Children;

        /// <summary>Whether documents are shown in a document container. Kept as a setting.</summary>
        public bool UseDocumentContainer { get; set; }

        /// <summary>The dock state of a child.</summary>
        public static DockState GetState(DependencyObject obj) => (DockState)obj.GetValue(StateProperty);

        /// <summary>Sets the dock state of a child; the manager reports the change.</summary>
        public static void SetState(DependencyObject obj, DockState value) => obj.SetValue(StateProperty, value);

        /// <summary>The side a child docks to.</summary>
        public static DockSide GetSideInDockedMode(DependencyObject obj) => (DockSide)obj.GetValue(SideInDockedModeProperty);

        /// <summary>Sets the side a child docks to.</summary>
        public static void SetSideInDockedMode(DependencyObject obj, DockSide value) => obj.SetValue(SideInDockedModeProperty, value);

        /// <summary>The width of a child docked to the left.</summary>
        public static double GetDesiredWidthInDockedMode(DependencyObject obj) => (double)obj.GetValue(DesiredWidthInDockedModeProperty);

        /// <summary>Sets the width of a child docked to the left.</summary>
        public static void SetDesiredWidthInDockedMode(DependencyObject obj, double value) => obj.SetValue(DesiredWidthInDockedModeProperty, value);

        /// <summary>The height of a child docked to the bottom.</summary>
        public static double GetDesiredHeightInDockedMode(DependencyObject obj) => (double)obj.GetValue(DesiredHeightInDockedModeProperty);

        /// <summary>Sets the height of a child docked to the bottom.</summary>
        public static void SetDesiredHeightInDockedMode(DependencyObject obj, double value) => obj.SetValue(DesiredHeightInDockedModeProperty, value);

        /// <inheritdoc/>
        protected override int VisualChildrenCount => 1;

        /// <inheritdoc/>
        protected override Visual GetVisualChild(int index) => _host;

        /// <inheritdoc/>
        protected override Size MeasureOverride(Size constraint)
        {
            _host.Measure(constraint);
            return _host.DesiredSize;
        }

        /// <inheritdoc/>
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _host.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement element)
            {
                element.SetCurrentValue(VisibilityProperty, (DockState)e.NewValue == DockState.AutoHidden ? Visibility.Collapsed : Visibility.Visible);
            }
            if (d is FrameworkElement child && child.Parent is DockHost host)
            {
                host.Owner.DockStateChanged?.Invoke(child, new DockStateEventArgs((DockState)e.NewValue));
            }
        }

        /// <summary>
        /// The panel holding the children: docked ones along their side, documents in the rest.
        /// </summary>
        private sealed class DockHost : Panel
        {
            public DockHost(DockingManager owner)
            {
                Owner = owner;
            }

            public DockingManager Owner { get; }

            protected override Size MeasureOverride(Size availableSize)
            {
                foreach (UIElement child in InternalChildren)
                {
                    child.Measure(availableSize);
                }
                return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
                    double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                var rest = new Rect(finalSize);
                var documents = new List<UIElement>();
                foreach (UIElement child in InternalChildren)
                {
                    var state = GetState(child);
                    if (state == DockState.Document)
                    {
                        documents.Add(child);
                    }
                    else if (state == DockState.AutoHidden)
                    {
                        child.Arrange(new Rect());
                    }
                    else if (GetSideInDockedMode(child) == DockSide.Bottom)
                    {
                        double height = Math.Min(GetDesiredHeightInDockedMode(child), rest.Height);
                        child.Arrange(new Rect(rest.X, rest.Bottom - height, rest.Width, height));
                        rest.Height -= height;
                    }
                    else
                    {
                        double width = Math.Min(GetDesiredWidthInDockedMode(child), rest.Width);
                        child.Arrange(new Rect(rest.X, rest.Y, width, rest.Height));
                        rest.X += width;
                        rest.Width -= width;
                    }
                }
                foreach (var document in documents)
                {
                    document.Arrange(rest);
                }
                return finalSize;
            }
        }
    }
}
