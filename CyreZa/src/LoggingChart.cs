/*
 * Represents one chart in a logging layout tree. It is built either from a saved Chart XML element
 * or from a chosen chart type, and keeps its settings in a SharedPlotProperties object. The WPF
 * plot control is only created when Show is called. Split, remove-split and delete requests, as
 * well as PositionOnSplit, CanSplit and CanRemoveSplit, are all passed up to the parent when that
 * parent is an ILoggingView. WriteSelfToXML emits the Chart element, writing an attribute only
 * when its value differs from the default. Dispose runs Clear and then disposes the plot settings.
 */
using System.Globalization;
using Valvario.Common;
using CyreZa.Core;
using Prism.Mvvm;
using Syncfusion.SfSkinManager;
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Windows.Controls;
using System.Xml;
using Syncfusion.Windows.Tools.Controls;

namespace CyreZa
{
    public class LoggingChart : ILoggingChart, ILoggingLayoutItem, IXmlReadWritable, IDisposable
    {
        /// <summary>
        /// Makes Show do nothing after the first call unless force is set; Clear resets it so the
        /// next Show rebuilds the control.
        /// </summary>
        private bool _loaded = false;
        private bool disposed = false;
        private int _id;
        private DataLoggingChartSplitLocations _positionOnSplit = DataLoggingChartSplitLocations.None;
        /// <summary>
        /// Set only by the constructor that takes a chart type, so a newly created chart opens its
        /// properties panel once and a chart read from XML does not.
        /// </summary>
        private bool _showProperties;

        #region Public Properties

        /// <summary>
        /// Walks up the Parent chain and returns the first ancestor that is an ILoggingTab, or null
        /// if the chain ends first; the chart itself is not checked.
        /// </summary>
        public ILoggingTab ParentTab
        {
            get
            {
                ILoggingLayoutItem current = Parent;
                while (current != null)
                {
                    if (current is ILoggingTab tab)
                        return tab;
                    current = current.Parent;
                }
                return null;
            }
        }

        public ILoggingLayout ParentLayout { get; set; }

        /// <summary>
        /// Name is stored as the plot title, so renaming a chart changes its title; with no
        /// PlotProperties the getter returns null and the setter does nothing.
        /// </summary>
        public string Name
        {
            get
            {
                return PlotProperties?.Title;
            }
            set
            {
                if (PlotProperties != null)
                {
                    PlotProperties.Title = value;
                }
            }
        }
        public int ID
        {
            get => _id;
            set => _id = value;
        }

        public DataLoggingLayoutItemTypes Type => DataLoggingLayoutItemTypes.Chart;

        /// <summary>
        /// Property that defines what type of chart this is: ChartTimePlot or ChartScatterPlot.
        /// </summary>
        public DataLoggingChartTypes ChartType { get; private set; }        
        
        /// <summary>
        /// Property that represents the actual UI chart object.
        /// </summary>
        public System.Windows.UIElement Element { get; private set; }
        
        /// <summary>
        /// The underlying contents of the SCIChart that defines this element
        /// </summary>
        public SharedPlotProperties PlotProperties { get; set; }

        public ILoggingLayoutItem Parent { get; set; }

        /// <summary>
        /// While the chart is attached, the parent's location is returned and the stored value is
        /// ignored; the stored value is only returned once Parent is null, for example after Clear.
        /// </summary>
        public DataLoggingChartSplitLocations PositionOnSplit
        {
            get 
            {
                if (Parent != null)
                    return Parent.PositionOnSplit;
                else
                    return _positionOnSplit;
            }
            set => _positionOnSplit = value;
        }

        public bool CanSplit 
        { 
            get
            {
                // False when the chart is detached or its parent is not an ILoggingView; otherwise
                // the view decides.
                return (Parent != null && Parent is ILoggingView && ((ILoggingView)Parent).CanSplit);
            } 
        }

        public bool CanRemoveSplit
        { 
            get
            {
                if (Parent != null && Parent is ILoggingView)
                {
                    ILoggingView refChart = (ILoggingView)Parent;
                    return refChart.CanRemoveSplit;
                }
                else return false;
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// ID is one more than the parent's, so a parent with ID 4 gives 5, and parent must not be
        /// null. A missing Type attribute falls back to TimePlot, while a Type matching neither
        /// enum name leaves ChartType unchanged and PlotProperties null.
        /// </summary>
        public LoggingChart(XmlNode chartNode, ILoggingLayout parentLayout, ILoggingLayoutItem parent)
        {
            Parent = parent;
            ParentLayout = parentLayout;
            ID = parent.ID + 1;
            var chartTypeNode = chartNode.Attributes.GetNamedItem("Type");

            if (chartTypeNode != null)
            {
                var chartType = chartTypeNode.Value;
                if (chartType == DataLoggingChartTypes.TimePlot.ToString())
                {
                    ChartType = DataLoggingChartTypes.TimePlot;
                    PlotProperties = new SharedPlotProperties(chartNode, ParentLayout);
                }
                else if (chartType == DataLoggingChartTypes.ScatterPlot.ToString()) 
                {
                    ChartType = DataLoggingChartTypes.ScatterPlot;
                    PlotProperties = new SharedPlotProperties(chartNode, ParentLayout);
                }
            }
            else
            {
                ChartType = DataLoggingChartTypes.TimePlot;
                PlotProperties = new SharedPlotProperties(chartNode, ParentLayout);
            }
        }
        /// <summary>
        /// Both supported types get SharedPlotProperties built from the layout alone; any other
        /// type leaves PlotProperties null.
        /// </summary>
        public LoggingChart(DataLoggingChartTypes chartType, ILoggingLayout parentLayout, ILoggingLayoutItem parent)
        {
            Parent = parent;
            ParentLayout = parentLayout;
            ID = parent.ID + 1;
            ChartType = chartType;
            _showProperties = true;

            if (chartType == DataLoggingChartTypes.TimePlot)
            {
                PlotProperties = new SharedPlotProperties(ParentLayout);
            }
            else if (chartType == DataLoggingChartTypes.ScatterPlot)
            {
                PlotProperties = new SharedPlotProperties(ParentLayout);
            }
        }        

        #endregion

        /// <summary>
        /// Builds the plot control that matches ChartType, links it back to this object as both
        /// chart config and layout item, and stores it in Element. Element is nulled first so that
        /// an unmatched type ends with no element.
        /// </summary>
        public void Show(bool force = false)
        {
            if (_loaded && !force)
                return;

            _loaded = true;
            Element = null;

            if (ChartType == DataLoggingChartTypes.TimePlot)
            {
                ChartTimePlot newPlot = new ChartTimePlot();
                newPlot.Margin = new System.Windows.Thickness(0, 0, 0, 5);
                newPlot.ViewModel.ChartConfig = this;
                newPlot.LayoutItem = this;
                Element = newPlot;

                // The properties panel opens only on the first build of a newly created chart that
                // has no Y series yet.
                if (_showProperties && PlotProperties.RuntimesY.Count < 1)
                {
                    newPlot.ViewModel.ShowProperties();
                }
            }
            else if (ChartType == DataLoggingChartTypes.ScatterPlot)
            {
                ChartScatterPlot newPlot = new ChartScatterPlot();
                newPlot.Margin = new System.Windows.Thickness(0, 0, 0, 5);
                newPlot.VM.ChartConfig = this;
                newPlot.LayoutItem = this;
                Element = newPlot;

                if(_showProperties && PlotProperties.RuntimesY.Count < 1)
                {
                    newPlot.VM.ShowProperties();
                }
            }
            // Cleared after every build, so later forced rebuilds never reopen the panel.
            _showProperties = false;
        }
        /// <summary>
        /// Disposes the plot control if it implements IDisposable and then detaches from the
        /// parent, while PlotProperties is kept so Show can rebuild the chart. With Parent null,
        /// PositionOnSplit falls back to its stored value and the split and delete methods do
        /// nothing.
        /// </summary>
        public void Clear()
        {
            if (Element is IDisposable chart)
                chart.Dispose();
            Parent = null;
            Element = null;
            _loaded = false;
        }
        public void SplitVertically()
        {
            if (Parent != null && Parent is ILoggingView)
            {
                ILoggingView refChart = (ILoggingView)Parent;
                if (refChart.CanSplit )
                {
                    refChart.SplitVertically();
                    // The ID is derived again from the parent after the split, keeping the
                    // parent-plus-one rule: a parent with ID 7 gives 8.
                    ID = Parent.ID + 1;                   
                }
            }
        }

        public void SplitHorizontally()
        {
            if (Parent != null && Parent is ILoggingView)
            {
                ILoggingView refChart = (ILoggingView)Parent;
                if (refChart.CanSplit)
                {
                    refChart.SplitHorizontally();
                    ID = Parent.ID + 1;            
                }
            }
        }       
        
        public void RemoveSplit()
        {
            if (Parent != null && Parent is ILoggingView)
            {
                ILoggingView refChart = (ILoggingView)Parent;
                // The split is removed only if the parent view is split and holds fewer than two
                // children.
                if ( refChart.Split != ViewSplitDirections.None && refChart.Children.Count < 2 )
                {
                    refChart.RemoveSplit();
                }
            }
        }
        /// <summary>
        /// Removes this chart from the parent view's children, flags the layout for saving and
        /// redraws the parent with force; the chart itself is not cleared or disposed here.
        /// </summary>
        public void Delete()
        {
            if (Parent != null && Parent is ILoggingView)
            {
                ILoggingView refChart = (ILoggingView)Parent;
                refChart.Children.Remove(this);
                ParentLayout.SaveRequired = true;
                refChart.Show(true);
            }
        }        
        /// <summary>
        /// Attributes at their default values are left out: ShowTitle when true, range modes when
        /// Auto, minima when 0 and maxima when 100. Numbers use the invariant culture, so 12.5 is
        /// written as 12.5 in every locale. X and Z axis settings are written only for scatter
        /// plots, and each Y series writes its own child element inside Chart.
        /// </summary>
        public void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Chart");

            xmlWriter.WriteAttributeString("Type", ChartType.ToString());
            if (PlotProperties.Title.HasData()) xmlWriter.WriteAttributeString("Title", Name);
            if (PlotProperties.ShowTitle != true) xmlWriter.WriteAttributeString("ShowTitle", PlotProperties.ShowTitle.ToString());
            if (PlotProperties.YAxisRangeMode != AxisRangeModes.Auto)
            {
                xmlWriter.WriteAttributeString("RangeY", PlotProperties.YAxisRangeMode.ToString());
            }
            if (PlotProperties.YMin != 0) xmlWriter.WriteAttributeString("YMin", PlotProperties.YMin.ToString(CultureInfo.InvariantCulture));
            if (PlotProperties.YMax != 100) xmlWriter.WriteAttributeString("YMax", PlotProperties.YMax.ToString(CultureInfo.InvariantCulture));

            if (ChartType == DataLoggingChartTypes.ScatterPlot)
            {
                if (PlotProperties.RuntimeX != null) xmlWriter.WriteAttributeString("RuntimeX", PlotProperties.RuntimeX.Name.ToString());
                if (PlotProperties.XAxisRangeMode != AxisRangeModes.Auto)
                {
                    xmlWriter.WriteAttributeString("RangeX", PlotProperties.XAxisRangeMode.ToString());
                }
                if (PlotProperties.XMin != 0) xmlWriter.WriteAttributeString("XMin", PlotProperties.XMin.ToString(CultureInfo.InvariantCulture));
                if (PlotProperties.XMax != 100) xmlWriter.WriteAttributeString("XMax", PlotProperties.XMax.ToString(CultureInfo.InvariantCulture));

                if (PlotProperties.RuntimeZ != null) xmlWriter.WriteAttributeString("RuntimeZ", PlotProperties.RuntimeZ.Name.ToString());
                if (PlotProperties.ZAxisRangeMode != AxisRangeModes.Auto)
                {
                    xmlWriter.WriteAttributeString("RangeZ", PlotProperties.ZAxisRangeMode.ToString());
                }
                if (PlotProperties.ZMin != 0) xmlWriter.WriteAttributeString("ZMin", PlotProperties.ZMin.ToString(CultureInfo.InvariantCulture));
                if (PlotProperties.ZMax != 100) xmlWriter.WriteAttributeString("ZMax", PlotProperties.ZMax.ToString(CultureInfo.InvariantCulture));
            }

            foreach (var refs in PlotProperties.RuntimesY)
                refs.WriteSelfToXML(ref xmlWriter);

            xmlWriter.WriteEndElement();
        }
        /// <summary>
        /// Releases the plot control and the parent link through Clear, then drops the layout
        /// reference and disposes and clears the plot settings.
        /// </summary>
        public void Dispose()
        {
            // Guarded so a repeated call does not dispose twice.
            if (!disposed)
            {
                Clear();
                ParentLayout = null;
                PlotProperties?.Dispose();
                PlotProperties = null;
                disposed = true;
            }
        }
    }
}
