/*
 * Holds a pointer, by name or by ID, to a runtime on a device, plus chart display settings that
 * can override the runtime's own values. The Runtime getter resolves the target lazily through
 * FindRuntime, which asks Factory.AppController and caches the result until Reset or Dispose
 * clears it. Limits, warning bounds and colour use sentinel defaults meaning unset, and in that
 * case defer to the resolved runtime. XML reading and writing carry only values that differ from
 * those defaults, and changes to marker style, size or colour axis raise a static event shared by
 * all instances.
 */
using System.Globalization;
using Valvario.Common.MVVM;
using System.Xml;
using System.Text.Json.Serialization;
using Valvario.Common;
using CyreZa.Core.Languages;

namespace CyreZa.Core
{
    public class RuntimeReference : BindableBase, IXmlReadWritable, IDisposable
    {
        /// <summary>
        /// Static, so one subscription hears every instance; it is raised by
        /// RaisePropertiesChanged, which the UseColourAxis, PointSize and PointMarkerType setters
        /// call after every assignment, even when the value is unchanged.
        /// </summary>
        public static event EventHandler<RuntimeReferenceEventArgs> ReferencePropertiesChanged;


        private bool disposed = false;
        /// <summary>
        /// Set only by FindRuntime, so it stays false until a lookup has run, and Reset or Dispose
        /// leave it at its last value.
        /// </summary>
        private bool _runtimeExists = false;

        public bool RuntimeExists { get { return _runtimeExists; } }

        private int _id = -1;
        [JsonIgnore]
        public IRuntime? Runtime
        {
            get
            {
                // While nothing is cached every read runs FindRuntime again, so an unresolved
                // reference queries the app controller on each access and picks up a runtime that
                // appears later.
                if (_runtime != null) { return _runtime; }
                FindRuntime();
                return _runtime;
            }
        }

        [JsonIgnore]
        public string? Label
        {
            get
            {
                // An unresolved reference shows the stored Name, which is empty when the reference
                // was built from an ID alone.
                return Runtime != null ? Runtime.Label : Name;
            }
        }
        [JsonIgnore]
        public string? UnitsString
        {
            get
            {
                return Runtime != null ? Runtime.UnitsString : "";
            }
        }

        [JsonIgnore]
        public string? LabelWithUnits
        {
            get
            {
                return Runtime != null ? Runtime.LabelWithUnits : Name;
            }
        }

        public int ID
        {
            get { return _id; }
            set { SetProperty(ref _id, value); }
        }

        private string _name = "";
        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value); }
        }
        private string _device = "";
        public string Device
        {
            get { return _device; }
            set { SetProperty(ref _device, value); }
        }

        [JsonIgnore]
        public double DisplayValue
        {
            get { return Runtime != null ? Runtime.DisplayValue : 0; }
        }

        [JsonIgnore]
        public string DisplayValueString
        {
            get { return Runtime != null ? Runtime.DisplayValueString : StringsGeneral.RuntimeNoData; }
        }

        /// <summary>
        /// double.MinValue is the unset marker, so an override equal to it cannot be told from no
        /// override. Example: DisplayMin set to 0 returns 0; left at MinValue it returns the
        /// runtime's DisplayMin, or MinValue if no runtime resolves. The other three limits follow
        /// the same pattern with their own sentinels.
        /// </summary>
        private double _displayMin = double.MinValue;
        public double DisplayMin
        {
            get
            {
                //if _displayMin was explicitly set (not default), use it
                if (_displayMin != double.MinValue) { return _displayMin; }
                //if _displayMin is at default, ask the actual runtime
                return Runtime != null ? Runtime.DisplayMin : double.MinValue;
            }
            set { SetProperty(ref _displayMin, value); }
        }
        private double _displayMax = double.MaxValue;
        public double DisplayMax
        {
            get
            {
                //if _displayMax was explicitly set (not default), use it
                if (_displayMax != double.MaxValue) { return _displayMax; }
                //if _displayMax is at default, ask the actual runtime
                return Runtime != null ? Runtime.DisplayMax : double.MaxValue;
            }
            set { SetProperty(ref _displayMax, value); }
        }
        /// <summary>
        /// The field is named _warningMin but is exposed, read and written as WarningLow;
        /// WarningHigh maps _warningMax the same way.
        /// </summary>
        private double _warningMin = double.MinValue;
        public double WarningLow
        {
            get
            {
                //if _warningMin was explicitly set (not default), use it
                if (_warningMin != double.MinValue) { return _warningMin; }
                //if _warningMin is at default, ask the actual runtime
                return Runtime != null ? Runtime.WarningMin : double.MinValue;
            }
            set { SetProperty(ref _warningMin, value); }
        }
        private double _warningMax = double.MaxValue;
        public double WarningHigh
        {
            get
            {
                //if _warningMax was explicitly set (not default), use it
                if (_warningMax != double.MaxValue) { return _warningMax; }
                //if _warningMax is at default, ask the actual runtime
                return Runtime != null ? Runtime.WarningMax : double.MaxValue;
            }
            set { SetProperty(ref _warningMax, value); }
        }
        private string? _colour = "";
        public string? Colour
        {
            get
            {
                //if _colour was explicitly set, use it
                if (_colour.HasData(false)) { return _colour; }
                // With no explicit colour and no resolved runtime the result is a fixed ARGB hex
                // string, the same fallback ValueColour uses.
                return Runtime != null ? Runtime.Colour : "#FFA9A9A9";
            }
            set { SetProperty(ref _colour, value); }
        }
        [JsonIgnore]
        public string? ValueColour
        {
            get { return Runtime != null ? Runtime.ValueColour : "#FFA9A9A9"; }
        }
        private bool _useColourAxis = false;
        public bool UseColourAxis
        {
            get { return _useColourAxis; }
            set { SetProperty(ref _useColourAxis, value); RaisePropertiesChanged(); }
        }
        private double _pointSize = 6;
        public double PointSize
        {
            get { return _pointSize; }
            // The value passes through LimitToRange(1, 20) before it is stored, and the event
            // fires after the set.
            set { SetProperty(ref _pointSize, value.LimitToRange(1, 20)); RaisePropertiesChanged(); }
        }
        private PointMarkerTypes _pointMarkerType = PointMarkerTypes.Circle;
        public PointMarkerTypes PointMarkerType
        {
            get { return _pointMarkerType; }
            set
            {
                SetProperty(ref _pointMarkerType, value);
                RaisePropertiesChanged();
            }
        }

        public RuntimeReference()
        {

        }

        public RuntimeReference(int id, string? device = null)
        {
            this.ID = id;
            if (device != null)
            {
                Device = device;
            }
        }
        public RuntimeReference(string name, string? device = null)
        {
            this.Name = name;
            if (device != null)
            {
                Device = device;
            }
        }

        public RuntimeReference(XmlNode rtNode)
        {
            // Identity fields are assigned directly, bypassing change notification, while the rest
            // go through their setters, so PointSize is limited to 1 to 20 and the ColourAxis
            // assignment raises ReferencePropertiesChanged during construction. Missing attributes
            // fall back to the same sentinels the fields start with.
            _id = rtNode.AttributeToInt("ID", -1, false);
            _name = rtNode.AttributeToString("Name", "", false);
            _device = rtNode.AttributeToString("Device", "", false);
            this.Colour = rtNode.AttributeToString("Colour", "", false);
            this.DisplayMin = rtNode.AttributeToDouble("DisplayMin", double.MinValue, false);
            this.DisplayMax = rtNode.AttributeToDouble("DisplayMax", double.MaxValue, false);
            this.WarningLow = rtNode.AttributeToDouble("WarningLow", double.MinValue, false);
            this.WarningHigh = rtNode.AttributeToDouble("WarningHigh", double.MaxValue, false);
            this.PointSize = rtNode.AttributeToDouble("PointSize", 6, false);
            this.UseColourAxis = rtNode.AttributeToBool("ColourAxis", false, false);
            string pointType = rtNode.AttributeToString("PointType", PointMarkerTypes.Circle.ToString(), false);
            // Enum.TryParse writes the field directly, skipping the setter and its event; for a
            // name it cannot parse it leaves the enum's zero value.
            Enum.TryParse(pointType, out _pointMarkerType);
        }

        /// <summary>
        /// The finalizer only runs Dispose, which drops the cached runtime; nothing else is
        /// released.
        /// </summary>
        ~RuntimeReference()
        {
            Dispose();
        }

        //runtime pointer that this refernece is based on. If null, need to find it.
        [JsonIgnore]
        IRuntime? _runtime;
        /// <summary>
        /// Clearing the cache makes the next Runtime read run FindRuntime again; RuntimeExists
        /// keeps its old value until that happens.
        /// </summary>
        public void Reset()
        {
            _runtime = null;
        }

        public override bool Equals(object? obj)
        {
            RuntimeReference r = obj as RuntimeReference;
            // Equality compares Name only, and the hash uses Name only to match.
            return r is not null && r.Name == Name;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Name);
        }

        private void RaisePropertiesChanged()
        {
            ReferencePropertiesChanged?.Invoke(this, new RuntimeReferenceEventArgs(this));
        }

        public bool FindRuntime()
        {
            // Name takes priority over ID. Example: Name empty, ID 12 and a match found, so the
            // lookup goes by 12 and Name becomes the runtime's Abbreviation, after which later
            // lookups and WriteSelfToXML go by name. Both back-fills go through setters and raise
            // change notification.
            if (Name.HasData(false))
            {
                _runtime = Factory.AppController.FindRuntime(Name, Device);
                if (_runtime != null)
                { //populate the ID
                    ID = _runtime.ID;
                }
            }
            else
            {
                _runtime = Factory.AppController.FindRuntime(ID, Device);
                if (_runtime != null)
                {//populate the name
                    Name = _runtime.Abbreviation;
                }
            }

            if (_runtime != null)
            {
                _runtimeExists = true;
            }
            else
            {
                _runtimeExists = false;
            }
            return _runtimeExists;
        }

        public void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
            // Name wins over ID, so only one identity attribute is written, and a reference with
            // neither produces no element. Each optional attribute appears only when its backing
            // field differs from its default, matching the defaults the XmlNode constructor reads
            // with.
            if (!Name.HasData(false) && ID < 0) { return; }//not a valid configuration
            xmlWriter.WriteStartElement("Runtime");
            if (Name.HasData(false))
            {
                xmlWriter.WriteAttributeString("Name", Name);
            }
            else
            {
                xmlWriter.WriteAttributeString("ID", ID.ToString());
            }
            if (Device.HasData(false)) { xmlWriter.WriteAttributeString("Device", Device); }
            if (_colour.HasData(false)) { xmlWriter.WriteAttributeString("Colour", this.Colour); }
            // Invariant culture keeps the number format fixed regardless of the current culture
            // setting.
            if (_displayMin != double.MinValue) { xmlWriter.WriteAttributeString("DisplayMin", this.DisplayMin.ToString(CultureInfo.InvariantCulture)); }
            if (_displayMax != double.MaxValue) { xmlWriter.WriteAttributeString("DisplayMax", this.DisplayMax.ToString(CultureInfo.InvariantCulture)); }
            if (_warningMin != double.MinValue) { xmlWriter.WriteAttributeString("WarningLow", this.WarningLow.ToString(CultureInfo.InvariantCulture)); }
            if (_warningMax != double.MaxValue) { xmlWriter.WriteAttributeString("WarningHigh", this.WarningHigh.ToString(CultureInfo.InvariantCulture)); }

            if (_pointSize != 6) { xmlWriter.WriteAttributeString("PointSize", this.PointSize.ToString(CultureInfo.InvariantCulture)); }
            if (_useColourAxis) { xmlWriter.WriteAttributeString("ColourAxis", this.UseColourAxis.ToString()); }
            if (_pointMarkerType != PointMarkerTypes.Circle) { xmlWriter.WriteAttributeString("PointType", this.PointMarkerType.ToString()); }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Copying through the setters applies the PointSize limit again, and the marker-type and
        /// colour-axis setters each raise ReferencePropertiesChanged for the new copy.
        /// </summary>
        public RuntimeReference Copy()
        {
            // The cached channel is not carried over, so the copy looks it up again.
            return new RuntimeReference
            {
                ID = this._id,
                Name = this._name,
                Device = this._device,
                PointMarkerType = this._pointMarkerType,
                Colour = this._colour,
                DisplayMin = this._displayMin,
                DisplayMax = this._displayMax,
                WarningLow = this._warningMin,
                WarningHigh = this._warningMax,
                PointSize = this._pointSize,
                UseColourAxis = this._useColourAxis
            };
        }

        public void Dispose()
        {
            // The disposed flag makes repeat calls do nothing. Only the cache is dropped, so a
            // later Runtime read still runs FindRuntime.
            if (!disposed)
            {
                _runtime = null;
                disposed = true;
            }
        }
    }
}
