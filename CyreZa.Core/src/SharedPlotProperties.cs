/*
 * Keeps the title, axis runtimes and axis ranges shared by X-Y and histogram plots, as bindable
 * properties. Most setters call SaveIsRequired on the parent layout only when the stored value
 * changes, so an edit marks the layout as needing a save; values read by the XML constructor or
 * copied by CopyFrom go straight into the fields and raise neither notifications nor a save
 * request. The Y axis holds a list of runtimes, X and Z one each, and every axis has a range mode
 * with a minimum and maximum. Dispose releases the Y runtimes and detaches the layout.
 */
using Valvario.Common;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace CyreZa.Core
{
    /// <summary>
    /// This class stores properties that are shared by all the plot types: X-Y and Histogram.
    /// </summary>
    public class SharedPlotProperties : BindableBase, IXmlReadWritable, IDisposable
    {
        /// <summary>
        /// Set once by Dispose(bool), so repeated calls do nothing.
        /// </summary>
        private bool disposed = false;
        public ILoggingLayout ParentLayout { get; set; }

        #region Title
        public string Title
        {
            get => _title;
            set
            {
                // Title and ShowTitle each announce the other as well, so a binding that depends
                // on both is refreshed whichever one changes.
                if (SetProperty(ref _title, value))
                {
                    this.ParentLayout?.SaveIsRequired();
                    RaisePropertyChanged(nameof(this.ShowTitle));
                }
            }
        }
        public bool ShowTitle
        {
            get => _showTitle;
            set
            {
                if (SetProperty(ref _showTitle, value))
                {
                    this.ParentLayout?.SaveIsRequired();
                    RaisePropertyChanged(nameof(this.Title));
                }
            }
        }
        public int TitleSize
        {
            get => _titleSize;
            // The incoming value goes through LimitToRange with bounds 4 and 200 before being
            // stored; the XML constructor sets the field directly and skips that step.
            set { if (SetProperty(ref _titleSize, value.LimitToRange(4, 200))) { this.ParentLayout?.SaveIsRequired(); } }
        }
        #endregion

        #region Y
        public ObservableCollection<RuntimeReference> RuntimesY => _runtimesY;
        public AxisRangeModes YAxisRangeMode
        {
            get => _yAxisRangeMode;
            // Unlike the other setters, this one calls SaveIsRequired on every assignment, even
            // when the mode is unchanged, while YRangeIsCustom is re-announced only on a real
            // change. The X and Z modes follow the same pattern.
            set { if (SetProperty(ref _yAxisRangeMode, value)) { RaisePropertyChanged(nameof(this.YRangeIsCustom)); } this.ParentLayout?.SaveIsRequired(); }
        }
        public bool YRangeIsCustom
        {
            // True only for Custom; every other mode counts as not custom.
            get { if (this.YAxisRangeMode == AxisRangeModes.Custom) { return true; } else { return false; } }
        }
        public double YMin
        {
            get => _yMin;
            set
            {
                if (SetProperty(ref _yMin, value))
                {
                    this.ParentLayout?.SaveIsRequired();
                }
            }
        }
        public double YMax
        {
            get => _yMax;
            set
            {
                if (SetProperty(ref _yMax, value))
                {
                    this.ParentLayout?.SaveIsRequired();
                }
            }
        }
        #endregion

        #region X
        public RuntimeReference RuntimeX
        {
            get => _runtimeX;
            set { if (SetProperty(ref _runtimeX, value)) { this.ParentLayout?.SaveIsRequired(); } }
        }
        public AxisRangeModes XAxisRangeMode
        {
            get => _xAxisRangeMode;
            set { if (SetProperty(ref _xAxisRangeMode, value)) { RaisePropertyChanged(nameof(this.XRangeIsCustom)); } this.ParentLayout?.SaveIsRequired(); }
        }
        public bool XRangeIsCustom
        {
            get { if (this.XAxisRangeMode == AxisRangeModes.Custom) { return true; } else { return false; } }
        }
        public double XMin
        {
            get => _xMin;
            set { if (SetProperty(ref _xMin, value)) { this.ParentLayout?.SaveIsRequired(); } }
        }
        public double XMax
        {
            get => _xMax;
            set { if (SetProperty(ref _xMax, value)) { this.ParentLayout?.SaveIsRequired(); } }
        }
        #endregion

        #region Z
        public RuntimeReference RuntimeZ
        {
            get => _runtimeZ;
            set { if (SetProperty(ref _runtimeZ, value)) { this.ParentLayout?.SaveIsRequired(); } }
        }
        public AxisRangeModes ZAxisRangeMode
        {
            get => _zAxisRangeMode;
            set { if (SetProperty(ref _zAxisRangeMode, value)) { RaisePropertyChanged(nameof(this.ZRangeIsCustom)); } this.ParentLayout?.SaveIsRequired(); }
        }
        public bool ZRangeIsCustom
        {
            get { if (this.ZAxisRangeMode == AxisRangeModes.Custom) { return true; } else { return false; } }
        }
        public double ZMin
        {
            get => _zMin;
            set { if (SetProperty(ref _zMin, value)) { this.ParentLayout?.SaveIsRequired(); } }
        }
        public double ZMax
        {
            get => _zMax;
            set { if (SetProperty(ref _zMax, value)) { this.ParentLayout?.SaveIsRequired(); } }
        }
        #endregion

        #region Fields
        private string _title = "";
        private bool _showTitle = true;
        private int _titleSize = 50;

        /// <summary>
        /// Initialised here so a plot built with only a layout starts with an empty Y list;
        /// CopyRuntimesFromList replaces this instance and Dispose sets it to null.
        /// </summary>
        private ObservableCollection<RuntimeReference> _runtimesY = new ObservableCollection<RuntimeReference>();
        private AxisRangeModes _yAxisRangeMode;
        /// <summary>
        /// Each axis defaults to a range of 0 to 100, the same fallbacks the XML constructor uses.
        /// </summary>
        private double _yMin = 0;
        private double _yMax = 100;

        private RuntimeReference _runtimeX;
        private AxisRangeModes _xAxisRangeMode;
        private double _xMin = 0;
        private double _xMax = 100;

        private RuntimeReference _runtimeZ;
        private AxisRangeModes _zAxisRangeMode;
        private double _zMin = 0;
        private double _zMax = 100;
        #endregion

        #region Constructors
        public SharedPlotProperties(ILoggingLayout parentLayout) { this.ParentLayout = parentLayout; }
        /// <summary>
        /// Reads every value from attributes of the plot node into the backing fields, so no change
        /// notifications or save requests happen while loading.
        /// </summary>
        public SharedPlotProperties(XmlNode plotNode, ILoggingLayout parentLayout)
        {
            this.ParentLayout = parentLayout;
            this._title = XMLParser.AttributeToString(plotNode, "Title", "", false);
            this._showTitle = XMLParser.AttributeToBool(plotNode, "ShowTitle", true, false);
            this._titleSize = XMLParser.AttributeToInt(plotNode, "TitleSize", 50, false);

            this._yMin = XMLParser.AttributeToDouble(plotNode, "YMin", 0, false);
            this._yMax = XMLParser.AttributeToDouble(plotNode, "YMax", 100, false);
            this._yAxisRangeMode = AxisRangeModes.Auto;
            // Only the exact text Custom selects the custom range; a missing attribute or any
            // other value leaves Auto.
            string yRangeMode = plotNode.Attributes.GetNamedItem("RangeY")?.Value;
            if (yRangeMode != null) { if (yRangeMode == "Custom") { this._yAxisRangeMode = AxisRangeModes.Custom; } }

            this._xMin = XMLParser.AttributeToDouble(plotNode, "XMin", 0, false);
            this._xMax = XMLParser.AttributeToDouble(plotNode, "XMax", 100, false);
            this._xAxisRangeMode = AxisRangeModes.Auto;
            string xRangeMode = plotNode.Attributes.GetNamedItem("RangeX")?.Value;
            if (xRangeMode != null) { if (xRangeMode == "Custom") { this._xAxisRangeMode = AxisRangeModes.Custom; } }
            string hrtX = XMLParser.AttributeToString(plotNode, "RuntimeX", "", false);
            // An empty or missing RuntimeX attribute leaves the X runtime null; RuntimeZ below
            // works the same way.
            if (hrtX.HasData())
            {
                this._runtimeX = new RuntimeReference(hrtX);
            }

            this._zMin = XMLParser.AttributeToDouble(plotNode, "ZMin", 0, false);
            this._zMax = XMLParser.AttributeToDouble(plotNode, "ZMax", 100, false);
            this._zAxisRangeMode = AxisRangeModes.Auto;
            string zRangeMode = plotNode.Attributes.GetNamedItem("RangeZ")?.Value;
            if (zRangeMode != null) { if (zRangeMode == "Custom") { this._zAxisRangeMode = AxisRangeModes.Custom; } }
            string hrtZ = XMLParser.AttributeToString(plotNode, "RuntimeZ", "", false);
            if (hrtZ.HasData())
            {
                this._runtimeZ = new RuntimeReference(hrtZ);
            }

            // Y Runtimes
            string yStr = XMLParser.AttributeToString(plotNode, "Runtimes", "", false);
            // Runtime child elements take precedence: the Runtimes attribute is used only when
            // there are none, and then each integer it yields becomes one RuntimeReference.
            XmlNodeList hrtL = plotNode.SelectNodes("Runtime");

            if (hrtL.Count > 0)
            {
                foreach (XmlNode hrtNode in hrtL)
                {
                    this._runtimesY.Add(new RuntimeReference(hrtNode));
                }
            }
            else if (yStr.HasData())
            {
                int[] split = yStr.SplitToIntArray();
                for (int i = 0; i < split.Length; i++)
                {
                    this._runtimesY.Add(new RuntimeReference(split[i]));
                }
            }
        }

        /// <summary>
        /// The finalizer only marks the instance as disposed and leaves managed references alone.
        /// </summary>
        ~SharedPlotProperties()
        {
            Dispose(false);
        }
        #endregion
        /// <summary>
        /// Returns false without touching the list when an equal reference is already present;
        /// otherwise it adds the reference, marks the layout for saving and re-announces RuntimesY.
        /// </summary>
        public bool AddRuntimeY(RuntimeReference runtimeReference)
        {
            if (_runtimesY.Contains(runtimeReference)) { return false; }
            else
            {
                _runtimesY.Add(runtimeReference);
                this.ParentLayout?.SaveIsRequired();
                RaisePropertyChanged(nameof(this.RuntimesY));
                return true;
            }

        }
        public bool RemoveRuntimeY(RuntimeReference runtimeReference)
        {
            if (!_runtimesY.Contains(runtimeReference)) { return false; }
            else
            {
                // The save request is made before the removal, and only when the item is present.
                this.ParentLayout?.SaveIsRequired();
                bool result = _runtimesY.Remove(runtimeReference);
                RaisePropertyChanged(nameof(this.RuntimesY));
                return result;
            }
        }
        public void ClearRuntimesY()
        {
            // Unlike Add and Remove, clearing does not mark the layout for saving and does not
            // dispose the removed references.
            _runtimesY.Clear();
            RaisePropertyChanged(nameof(this.RuntimesY));
        }

        /// <summary>
        /// Every reference currently held is disposed before the list is cleared, so callers must
        /// stop using them. The new list holds the same objects as sourceList, in the same order,
        /// and a null sourceList makes the ObservableCollection constructor throw.
        /// </summary>
        public void CopyRuntimesFromList(IEnumerable<RuntimeReference> sourceList)
        {
            if (this._runtimesY != null)
            {
                foreach (RuntimeReference item in this._runtimesY)
                {
                    item.Dispose();
                }
                this._runtimesY.Clear();
            }
            // A new collection is assigned rather than refilled, and the change is announced so
            // bound views pick up the new instance.
            this._runtimesY = new ObservableCollection<RuntimeReference>(sourceList);
            RaisePropertyChanged(nameof(this.RuntimesY));
        }

        /// <summary>
        /// Make certain the ranges are sensible.
        /// </summary>
        public void NormaliseRanges()
        {
            // Uses the property setters, so a fix-up raises notifications and marks the layout for
            // saving; for example YMin 5 with YMax 5 or 3 gives YMax 6.
            if (YMax <= YMin) { YMax = YMin + 1; }
            if (XMax <= XMin) { XMax = XMin + 1; }
            if (ZMax <= ZMin) { ZMax = ZMin + 1; }
        }

        #region Copy
        /// <summary>
        /// A null source yields a default instance with no layout. Otherwise the fields are
        /// assigned directly, so nothing is announced and the layout is not marked. The new
        /// instance starts with an empty Y list, so CopyRuntimesFromList disposes nothing, and the
        /// copy then shares the source's Y, X and Z RuntimeReference objects rather than cloning
        /// them.
        /// </summary>
        public static SharedPlotProperties CopyFrom(SharedPlotProperties source)
        {
            SharedPlotProperties copyTo = new SharedPlotProperties(source?.ParentLayout);
            if (source == null) { return copyTo; }

            copyTo._title = source.Title;
            copyTo._showTitle = source.ShowTitle;
            copyTo._titleSize = source.TitleSize;

            copyTo.CopyRuntimesFromList(source.RuntimesY);
            copyTo._yAxisRangeMode = source.YAxisRangeMode;
            copyTo._yMin = source.YMin;
            copyTo._yMax = source.YMax;

            copyTo._runtimeX = source.RuntimeX;
            copyTo._xAxisRangeMode = source.XAxisRangeMode;
            copyTo._xMin = source.XMin;
            copyTo._xMax = source.XMax;

            copyTo._runtimeZ = source.RuntimeZ;
            copyTo._zAxisRangeMode = source.ZAxisRangeMode;
            copyTo._zMin = source.ZMin;
            copyTo._zMax = source.ZMax;

            return copyTo;
        }
        #endregion Copy

        #region XMLReadWrite
        public void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
        }
        #endregion
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization after the managed cleanup keeps the finalizer from running
            // Dispose(false) for an instance that was disposed explicitly.
            GC.SuppressFinalize(this);
        }
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Only an explicit Dispose touches managed objects: each Y runtime is disposed,
                // the list is cleared through Factory.RunDispatcherAction, and the field and
                // parent layout are then set to null.
                if (disposing && this._runtimesY != null)
                {
                    foreach (RuntimeReference item in this._runtimesY)
                    {
                        item.Dispose();
                    }
                    // The null-conditional keeps the queued action harmless if the field is
                    // already null when it runs.
                    Factory.RunDispatcherAction(() => { this._runtimesY?.Clear(); });
                }
                if (disposing)
                {
                    // After this RuntimesY returns null, and AddRuntimeY, RemoveRuntimeY and
                    // ClearRuntimesY would throw on the null list; CopyRuntimesFromList checks for
                    // null and installs a new list.
                    this._runtimesY = null;
                    this.ParentLayout = null;
                }
                this.disposed = true;
            }
        }
    }
}
