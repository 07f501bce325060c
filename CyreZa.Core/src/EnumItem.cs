using Valvario.Common;
using System;
using System.Security.Cryptography;
using System.Xml;

namespace CyreZa.Core
{
    /// <summary>
    /// Describes an Enum Item.
    /// </summary>
    /// <remarks>
    /// This is a very generic and flexible item - and the UI uses these items a lot,
    /// hence the long form description of its properties.
    /// </remarks>
    public class EnumItem : IEnumItem, IXmlReadWritable, IListable
    {
        #region Properties

        public IEnumList ParentList => _parentList;

        /// <summary>
        /// A unique string identifier for this Enum Item.
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// The value that associates with this Enum Item. Is commonly a number.
        /// </summary>
        public long Value { get; private set; }

        /// <summary>
        /// The verbose label, that is displayed in the UI.
        /// </summary>
        public string Label
        {
            get
            {
                // The translated label wins whenever one was found, so setting Label has no
                // visible effect while a translation exists.
                if (_labelTranslated != null)
                    return _labelTranslated;

                return _label;
            }

            private set => _label = value;
        }

        /// <summary>
        /// Return the Value as an integer.
        /// </summary>
        public int ID => (int)Value;

        /// <summary>
        /// The ARGB colour of the status in HTML format
        /// </summary>
        public string Colour
        {
            get
            {
                // An empty colour shows as opaque white. Otherwise the stored name is mapped to a
                // status colour.
                if (_colour.HasData())
                    return ColorStrings.GetStatusColour(_colour);

                return "#FFFFFFFF";
            }
        }

        #endregion

        #region Fields

        private IEnumList _parentList;
        private string _label;
        private string _labelTranslated = null;
        private string _colour;

        #endregion

        #region Constructors

        public EnumItem(IEnumList parentList, long value, string label, string colour = null, string key = null)
        {
            _parentList = parentList;
            _label = label;
            _colour = colour;
            Value = value;
            Key = key;

            // If no key is given, it is derived from the label. A null label throws here.
            if (Key == null)
                Key = _label.RemoveSpecialCharacters();

            _labelTranslated = Languages.Language.FindStatusString(Key, _label);
        }

        public EnumItem(IEnumList parentList, XmlNode itemNode)
        {
            // A missing Value attribute becomes 0, and a missing Label becomes the value text. For
            // example, Value 7 gives the label "7".
            long val = XMLParser.AttributeToLong(itemNode, "Value", 0);

            _parentList = parentList;
            Value = val;
            _colour = XMLParser.AttributeToString(itemNode, "Colour", string.Empty);
            _label = XMLParser.AttributeToString(itemNode, "Label", Value.ToString());
            Key = XMLParser.AttributeToString(itemNode, "Key", _label.RemoveSpecialCharacters());

            _labelTranslated = Languages.Language.FindStatusString(Key, _label);
        }
        #endregion

        
        #region Public Functions
        public void UpdateIdentity(int id, string label)
        {
            // A negative id means "keep the current value", and a null label means "keep the
            // current label".
            if (id >= 0)
                Value = id;

            if (label != null)
                Label = label;
        }

        /// <summary>
        /// Writes out this model into an XML Writer, which will create an XML 
        /// file or a component of a larger file.
        /// </summary>
        /// <param name="xmlWriter">The writer object passed in.</param>
        public void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Enum");
            xmlWriter.WriteAttributeString("Value", Value.ToString());
            // The untranslated label is written so that reloading can translate it again.
            xmlWriter.WriteAttributeString("Label", _label);
            // This mirrors the load rule. An empty key is replaced by one derived from the label,
            // so a file always carries a Key.
            if (Key.HasData())
                xmlWriter.WriteAttributeString("Key", Key);
            else
                xmlWriter.WriteAttributeString("Key", _label.RemoveSpecialCharacters());
            
            if (_colour.HasData())
                xmlWriter.WriteAttributeString("Colour", _colour);

            xmlWriter.WriteEndElement();
        }
        #endregion // Functions
    }
}
