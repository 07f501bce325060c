/*
 * Backs one panel of a logging layout. It works on the layout item it is given: splitting it,
 * removing the nearest removable split, or adding a time plot, scatter plot or runtime list. Each
 * change that adds content marks the parent layout for saving. After every command CanRemoveSplit
 * is raised again, because the item's split state may have changed. Commands do nothing unless the
 * item is an ILoggingView.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using CyreZa.Core;
using static CyreZa.Core.Factory;
using System.Windows;
using Syncfusion.UI.Xaml.Grid;
using SciChart.Charting.Visuals.Annotations;

namespace CyreZa
{
    public class LoggingPanelViewModel : BaseLoggingViewModel
    {

        private ILoggingLayoutItem _layoutItem;
        /// <summary>
        /// Setting this raises no change notification; bindings to CanRemoveSplit refresh only when
        /// one of the commands below raises it.
        /// </summary>
        public ILoggingLayoutItem LayoutItem 
        { 
            get => _layoutItem;
            set 
            { 
                _layoutItem = value;
            }
        }
        
        /// <summary>
        /// True when this item, its parent or its grandparent is a view that reports it can remove
        /// a split; it searches no higher than two levels up.
        /// </summary>
        public bool CanRemoveSplit
        {
            get 
            {
                bool rv = false;
                if (LayoutItem != null)
                {
                    // If this element is a split
                    if (LayoutItem is ILoggingView view)
                    {
                        if (view.CanRemoveSplit)
                        {
                            rv = true;
                        }
                        // If the PARENT of this element is a split
                        else if (view?.Parent != null && view.Parent is ILoggingView view1 && view1.CanRemoveSplit)
                        {
                            rv = true;
                        }
                        // If the PARENT of the PARENT of this element is a split
                        else if (view?.Parent?.Parent != null && view.Parent.Parent is ILoggingView view2 && view2.CanRemoveSplit)
                        {
                            rv = true;
                        }
                    }
                }

                return rv;
            }
        }


        //============================================
        #region commands ========================================================================

        public DelegateCommand CommandRemoveSplit { get; }
        public DelegateCommand CommandSplitHorizontal { get; }
        public DelegateCommand CommandSplitVertical { get; }
        public DelegateCommand CommandAddTimePlot { get; }
        public DelegateCommand CommandAddScatterPlot { get; }
        public DelegateCommand CommandAddRuntimeList { get; }
        #endregion

        public LoggingPanelViewModel() : base()
        {
            CommandRemoveSplit = new DelegateCommand(RemoveSplit);
            CommandSplitHorizontal = new DelegateCommand(SplitHorizontal);
            CommandSplitVertical = new DelegateCommand(SplitVertical);
            CommandAddTimePlot = new DelegateCommand(AddTimePlot);
            CommandAddScatterPlot = new DelegateCommand(AddScatterPlot);
            CommandAddRuntimeList = new DelegateCommand(AddRuntimeList);
        }

        /// <summary>
        /// Walks up from the item and removes the split at the first level that allows it: the item
        /// itself, then its parent, then the grandparent. The grandparent is checked only when the
        /// parent is itself an ILoggingView.
        /// </summary>
        public void RemoveSplit()
        {
            if (LayoutItem != null)
            {
                // If this element is a split
                if (LayoutItem is ILoggingView view)
                {
                    if (view.CanRemoveSplit)
                    {
                        view.RemoveSplit();
                    }
                    // If the PARENT of this element is a split
                    else if(view?.Parent != null && view.Parent is ILoggingView view1)
                    {
                        if(view1.CanRemoveSplit)
                        {
                            view1.RemoveSplit();
                        }
                        // If the PARENT of the PARENT of this element is a split
                        else if (view1?.Parent != null && view1.Parent is ILoggingView view2)
                        {
                            if (view2.CanRemoveSplit)
                            {
                                view2.RemoveSplit();
                            }
                        }
                    }
                }
            }

            RaisePropertyChanged(nameof(CanRemoveSplit));
        }

        public void SplitVertical()
        {
            if (LayoutItem != null)
            {
                if (LayoutItem is ILoggingView view)
                {
                    // The split itself is done by the view; this panel only refreshes the
                    // removable state afterwards.
                    view.SplitVertically();
                    RaisePropertyChanged(nameof(CanRemoveSplit));
                }
            }
        }

        public void SplitHorizontal()
        {
            if (LayoutItem != null)
            {
                if (LayoutItem is ILoggingView view)
                {
                    view.SplitHorizontally();
                    RaisePropertyChanged(nameof(CanRemoveSplit));
                }
            }
        }

        public void AddTimePlot()
        {
            if (LayoutItem != null)
            {
                if (LayoutItem is ILoggingView view)
                {
                    // The new chart is created with both the layout and this view as parent, then
                    // added as a child. Show(true) displays it, and SaveRequired ensures the
                    // changed layout gets saved.
                    view.Children.Add(Factory.CreateLoggingChart(DataLoggingChartTypes.TimePlot, view.ParentLayout, view));
                    view.Show(true);
                    view.ParentLayout.SaveRequired = true;
                    RaisePropertyChanged(nameof(CanRemoveSplit));
                }
            }
        }

        public void AddScatterPlot()
        {
            if (LayoutItem != null)
            {
                if (LayoutItem is ILoggingView view)
                {
                    // Same steps as AddTimePlot, with a scatter chart.
                    view.Children.Add(Factory.CreateLoggingChart(DataLoggingChartTypes.ScatterPlot, view.ParentLayout, view));
                    view.Show(true);
                    view.ParentLayout.SaveRequired = true;
                    RaisePropertyChanged(nameof(CanRemoveSplit));
                }
            }
        }

        public void AddRuntimeList()
        {
            if (LayoutItem != null)
            {
                // This one is easy - no need to do anything but forcibly display it as "show"
                if (LayoutItem is ILoggingView view)
                {
                    // Nothing is created here. The view is shown and the layout is flagged for
                    // saving.
                    view.Show(true);
                    view.ParentLayout.SaveRequired = true;
                    RaisePropertyChanged(nameof(CanRemoveSplit));
                }
            }
        }

    }

}
