/*
 * Holds one named item's user display overrides (label, colour, display range, warning range,
 * units mode) and stores them as a "RuntimeOverride" XML element. The XML constructor fills unset
 * attributes with the same sentinels (empty string, float.MinValue, float.MaxValue,
 * UnitsStandardsOptions.Default) that WriteSelfToXML leaves out, so a write-then-read round trip
 * keeps every value. Each property setter raises the BindableBase change notification, sets the
 * static SaveRequired flag shared by all instances, and fires UserOverridesChanged. CopyFrom
 * writes the fields directly and skips all three of those steps.
 */
using System.Globalization;
using Valvario.Common;
using Valvario.Common.MVVM;
using System;
using System.Xml;

namespace CyreZa.Core
{
    public class RuntimeUserOverrides : BindableBase, IXmlReadWritable
    {
        /// <summary>
        /// flips on when any one RuntimeUserOverride changes
        /// </summary>
        public static bool SaveRequired { get; set; }

        /// <summary>
        /// Identifies the overridden item; it is set only by a constructor and CopyFrom
        /// deliberately leaves it alone.
        /// </summary>
        private readonly string _name;
        /// <summary>
        /// An empty string counts as "not set": WriteSelfToXML writes Label and Colour only when
        /// HasData() is true.
        /// </summary>
        private string _colour = "";
        private string _label = "";
        private float _displayMin = float.MinValue; // variable's native value range by default
        private float _displayMax = float.MaxValue;
        private float _warningMin = float.MinValue; // disable warnings by default
        private float _warningMax = float.MaxValue;
        private DeviceTypes _deviceType;
        private UnitsStandardsOptions _unitsMode;

        /// <summary>
        /// The argument carries this instance, so one handler can serve many overrides and still
        /// tell which one changed.
        /// </summary>
        public event EventHandler<RuntimeUserOverridesEventArgs> UserOverridesChanged;

        public RuntimeUserOverrides(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Only "Name" is read with the fourth argument true; every other attribute is optional and
        /// falls back to the unset sentinel.
        /// </summary>
        public RuntimeUserOverrides(XmlNode node)
        {
            _name = XMLParser.AttributeToString(node, "Name", "", true);

            _label = XMLParser.AttributeToString(node, "Label", "", false);
            _colour = XMLParser.AttributeToString(node, "Colour", "", false);
            _displayMin = XMLParser.AttributeToFloat(node, "DisplayMin", float.MinValue, false); // use native range
            _warningMin = XMLParser.AttributeToFloat(node, "WarningMin", float.MinValue, false); // use native range
            _warningMax = XMLParser.AttributeToFloat(node, "WarningMax", float.MaxValue, false); // use native range
            _displayMax = XMLParser.AttributeToFloat(node, "DisplayMax", float.MaxValue, false); // use native range
            string unitsMode = XMLParser.AttributeToString(node, "UnitsMode", UnitsStandardsOptions.Default.ToString(), false);
            // If the text names no member, TryParse leaves _unitsMode at the enum's default value
            // rather than throwing.
            Enum.TryParse(unitsMode, out _unitsMode);
        }

        public string Name => _name;
        public DeviceTypes DeviceType => _deviceType;

        public string Colour
        {
            get => _colour;
            set
            {
                // The equality check keeps SaveRequired and the event from firing when the same
                // value is assigned again; the same pattern repeats in every setter below.
                if (_colour != value)
                {
                    SetProperty(ref _colour, value);
                    SaveRequired = true;
                    UserOverridesChanged?.Invoke(this, new RuntimeUserOverridesEventArgs(this));
                }
            }
        }

        public string Label
        {
            get => _label;
            set
            {
                if (_label != value)
                {
                    SetProperty(ref _label, value);
                    SaveRequired = true;
                    UserOverridesChanged?.Invoke(this, new RuntimeUserOverridesEventArgs(this));
                }
            }
        }

        public float DisplayMin
        {
            get => _displayMin;
            set
            {
                if (_displayMin != value)
                {
                    SetProperty(ref _displayMin, value);
                    SaveRequired = true;
                    UserOverridesChanged?.Invoke(this, new RuntimeUserOverridesEventArgs(this));
                }
            }
        }

        public float DisplayMax
        {
            get => _displayMax;
            set
            {
                if (_displayMax != value)
                {
                    SetProperty(ref _displayMax, value);
                    SaveRequired = true;
                    UserOverridesChanged?.Invoke(this, new RuntimeUserOverridesEventArgs(this));
                }
            }
        }

        public float WarningMin
        {
            get => _warningMin;
            set
            {
                if (_warningMin != value)
                {
                    SetProperty(ref _warningMin, value);
                    SaveRequired = true;
                    UserOverridesChanged?.Invoke(this, new RuntimeUserOverridesEventArgs(this));
                }
            }
        }

        public float WarningMax
        {
            get => _warningMax;
            set
            {
                if (_warningMax != value)
                {
                    SetProperty(ref _warningMax, value);
                    SaveRequired = true;
                    UserOverridesChanged?.Invoke(this, new RuntimeUserOverridesEventArgs(this));
                }
            }
        }

        public UnitsStandardsOptions UnitsMode
        {
            get => _unitsMode; set
            {
                if (_unitsMode != value)
                {
                    SetProperty(ref _unitsMode, value);
                    SaveRequired = true;
                    UserOverridesChanged?.Invoke(this, new RuntimeUserOverridesEventArgs(this));
                }
            }
        }

        /// <summary>
        /// Copies every override except the name straight into the fields, so no PropertyChanged,
        /// no UserOverridesChanged and no SaveRequired result; a null source leaves this instance
        /// unchanged.
        /// </summary>
        public void CopyFrom(RuntimeUserOverrides copyFrom)
        {
            if (copyFrom is null)
            {
                return;
            }

            //don't copy the _name, that persists forever
            _label = copyFrom.Label;
            _colour = copyFrom.Colour;
            _displayMin = copyFrom.DisplayMin;
            _displayMax = copyFrom.DisplayMax;
            _warningMin = copyFrom.WarningMin;
            _warningMax = copyFrom.WarningMax;
            _unitsMode = copyFrom.UnitsMode;
        }
        /// <summary>
        /// Writes only the values that differ from their unset sentinels, so a reload through the
        /// XML constructor restores the same state.
        /// </summary>
        public void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("RuntimeOverride");
            xmlWriter.WriteAttributeString("Name", Name);
            if (Label.HasData())
                xmlWriter.WriteAttributeString("Label", Label);
            if (Colour.HasData())
                xmlWriter.WriteAttributeString("Colour", Colour);
            // For example, DisplayMin 0 is written as "0", while float.MinValue is omitted and
            // reloads as float.MinValue; a NaN also fails this test and is omitted.
            if (DisplayMin > float.MinValue) //missing data will use minimum
                xmlWriter.WriteAttributeString("DisplayMin", DisplayMin.ToString(CultureInfo.InvariantCulture));
            if (WarningMin > float.MinValue) //missing data will use minimum
            {
                xmlWriter.WriteAttributeString("WarningMin", WarningMin.ToString(CultureInfo.InvariantCulture));
            }
            if (WarningMax < float.MaxValue) //missing data will use maximum
            {
                xmlWriter.WriteAttributeString("WarningMax", WarningMax.ToString(CultureInfo.InvariantCulture));
            }
            if (DisplayMax < float.MaxValue) //missing data will use maximum
                xmlWriter.WriteAttributeString("DisplayMax", DisplayMax.ToString(CultureInfo.InvariantCulture));
            // The enum's member name is written, and the XML constructor parses that name back
            // with Enum.TryParse.
            if (UnitsMode != UnitsStandardsOptions.Default)
            {
                xmlWriter.WriteAttributeString("UnitsMode", UnitsMode.ToString());
            }
            xmlWriter.WriteEndElement();
        }
    }
}
