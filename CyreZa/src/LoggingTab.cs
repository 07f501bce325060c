/*
 * Represents one tab of a logging layout. It holds a single root ILoggingView, which Factory
 * creates either empty or from the tab's View XML elements. Show passes through to the view, first
 * creating an empty one if none exists. WriteSelfToXML emits a Tab element with the name, the ID,
 * the device if set, and the view. Renaming through Name marks the layout as needing a save.
 */
using Syncfusion.SfSkinManager;
using System;
using System.Diagnostics.Metrics;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using Valvario.Common;
using CyreZa.Core;
using Prism.Mvvm;
using Syncfusion.Windows.Tools.Controls;

namespace CyreZa
{
    public class LoggingTab : BindableBase,
        ILoggingTab, ILoggingLayoutItem, IXmlReadWritable, IDisposable
    {
        private bool disposed = false;
        private int _id;
        private ILoggingView _view;

        #region Public Properties

        public ILoggingLayout ParentLayout { get; set; }

        public DataLoggingLayoutItemTypes Type => DataLoggingLayoutItemTypes.Tab;
        public static TabControl TabControl { get; set; }
        public LoggingPanelView LoggingPanel { get; set; }
        public int ID
        {
            get => _id;
            set => _id = value;
        }
        private string _title = "New Tab";
        public string Name
        {
            get => _title;
            // ParentLayout must be set before Name is assigned, because the setter marks the
            // layout unsaved; both constructors assign it first.
            set { SetProperty(ref _title, value); ParentLayout.SaveRequired = true; }
        }
        public ILoggingView View
        {
            get { return _view; }
            set { _view = value; }
        }

        private bool _isVisible = false;
        public bool IsVisible
        {
            get => _isVisible;
            set { SetProperty(ref _isVisible, value); }
        }
        public ILoggingLayoutItem Parent { get; set; }
        public DataLoggingChartSplitLocations PositionOnSplit
        {
            get; set;
        }

        public object Content
        {
            get
            {
                if (View is LoggingView loggingView)
                    return loggingView.Element;
                else
                    return null;
            }
        }

        private string _device = "";
        public string Device
        {
            get => _device;
            set => _device = value;
        }
        #endregion

        #region Constructors


        /// <summary>
        /// The header is written to the field directly, so creating a tab does not mark the layout
        /// unsaved.
        /// </summary>
        public LoggingTab(int id, ILoggingLayout parentLayout, string header = "New Tab")
        {
            ParentLayout = parentLayout;

            _id = id;
            IsVisible = true;
            _title = header;
            View = Factory.CreateLoggingView(ParentLayout, this);
        }
        public LoggingTab(XmlNode tabNode, ILoggingLayout parentLayout)
        {
            ParentLayout = parentLayout;
            IsVisible = true;

            // Goes through the Name setter, so loading a tab from XML marks the layout as needing
            // a save.
            Name = XMLParser.AttributeToString(tabNode, "Name", "New Tab");
            // The ID is read here; tabs saved without one get -1.
            ID = XMLParser.AttributeToInt(tabNode, "ID", -1);
            Device = XMLParser.AttributeToString(tabNode, "Device");

            // Each View child replaces the previous one, so only the last is kept; with none, View
            // stays null until Show creates one.
            foreach (XmlNode node in tabNode.SelectNodes(@"View"))
                View = Factory.CreateLoggingView(node, ParentLayout, this);            
        }

        #endregion

        #region Methods

        public void Show(bool force = false)
        {
            LoadChildren(force);
        }
        /// <summary>
        /// Clears the view, detaches from any parent and marks the layout unsaved; unless the tab
        /// is disposed, Show then runs again on the same view object.
        /// </summary>
        public void Clear()
        {
            // Delete all views first
            View?.Clear();
            Parent = null;

            ParentLayout.SaveRequired = true;

            if (!disposed)
            {
                Show(force: false);
            }

        }        
        /// <summary>
        /// Creates an empty view on first use, then asks the view to show itself.
        /// </summary>
        private void LoadChildren(bool force = false)
        {
            if (View == null)
                View = Factory.CreateLoggingView(ParentLayout, this);

            View.Show();
        }
        

        #endregion

        #region XML Read/Write

        /// <summary>
        /// An empty name is saved as Untitled Tab, and ID is always written, using XmlConvert for a
        /// culture-independent integer.
        /// </summary>
        public void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Tab");
            if (Name.HasData())
                xmlWriter.WriteAttributeString("Name", Name);
            else
                xmlWriter.WriteAttributeString("Name", "Untitled Tab");

            xmlWriter.WriteAttributeString("ID", XmlConvert.ToString(ID));

            if (Device.HasData())
                xmlWriter.WriteAttributeString("Device", Device);

            View?.WriteSelfToXML(ref xmlWriter);

            xmlWriter.WriteEndElement();
        }

        #endregion

        #region Disposal

        /// <summary>
        /// The disposed flag is set before Clear runs, so Clear skips its Show call.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                Clear();
            }
        }
        #endregion
    }
}
