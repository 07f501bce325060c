/*
 * Holds descriptive data about a device file (file name and date, device type, firmware, boot code
 * and hardware versions, serial number, comment and password) and moves it to and from a single
 * MetaData XML element. Writing emits only the fields that hold a value, and reading assigns every
 * field from the node's attributes. The two methods must agree on attribute names, which differ
 * from some property names, such as HardwareVersion for HardwarePrimaryVersionString.
 */
using Valvario.Common;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Xml;

namespace CyreZa.Core
{
    public class DeviceMetaData : IXmlReadWritable
    {
        public string FileName { get; set; } = "";
        public DateTime FileDate { get; set; } = DateTime.MinValue;
        public string DeviceType { get; set; } = "";
        public string FirmwareVersionString { get; set; } = "";
        public string BootCodeVersionString { get; set; } = "";
        public string HardwarePrimaryVersionString { get; set; } = "";
        public string HardwareSecondaryVersionString { get; set; } = "";
        public string ManufacturedDate { get; set; } = "";
        public int SerialNumber { get; set; }
        public string Comment { get; set; } = "";
        public string Password { get; set; } = "";
        /// <summary>
        /// Not written to or read from XML; it keeps the constructor value of 32 unless set in
        /// code.
        /// </summary>
        public int MaxPasswordLength { get; set; }

        public DeviceMetaData()
        {
            MaxPasswordLength = 32;
        }
        /// <summary>
        /// Opens and closes exactly one MetaData element; each attribute is written only when its
        /// string passes HasData, FileDate is later than DateTime.MinValue, or SerialNumber is
        /// positive, so defaults leave no attribute.
        /// </summary>
        public void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("MetaData");
            if (FileName.HasData()) { xmlWriter.WriteAttributeString("FileName", FileName); }
            // The "G" general format follows the current culture, and ReadDataFromXml parses with
            // DateTime.TryParse under the current culture, so a file reads back as written when
            // both run under the same culture.
            if (FileDate > DateTime.MinValue) { xmlWriter.WriteAttributeString("FileDate", FileDate.ToString("G")); }
            if (DeviceType.HasData()) { xmlWriter.WriteAttributeString("DeviceType", DeviceType); }
            if (FirmwareVersionString.HasData()) { xmlWriter.WriteAttributeString("FirmwareVersion", FirmwareVersionString); }
            if (BootCodeVersionString.HasData()) { xmlWriter.WriteAttributeString("BootCodeVersion", BootCodeVersionString); }
            if (HardwarePrimaryVersionString.HasData()) { xmlWriter.WriteAttributeString("HardwareVersion", HardwarePrimaryVersionString); }
            if (HardwareSecondaryVersionString.HasData()) { xmlWriter.WriteAttributeString("HardwareVersionSecondary", HardwareSecondaryVersionString); }
            if (ManufacturedDate.HasData()) { xmlWriter.WriteAttributeString("ManufacturedDate", ManufacturedDate); }
            if (SerialNumber > 0) { xmlWriter.WriteAttributeString("SerialNumber", SerialNumber.ToString()); }
            if (Comment.HasData()) { xmlWriter.WriteAttributeString("Comment", Comment); }
            if (Password.HasData()) { xmlWriter.WriteAttributeString("Password", Password); }
            xmlWriter.WriteEndElement();
        }
        /// <summary>
        /// Overwrites each string property and SerialNumber from the matching attribute, whatever
        /// the node holds; only FileDate is conditional.
        /// </summary>
        public void ReadDataFromXml(XmlNode node)
        {
            FileName = XMLParser.AttributeToString(node, "FileName"); 
            string datestring = XMLParser.AttributeToString(node, "FileDate");
            DateTime tryDateTime;
            // An empty or unparsable FileDate leaves the previous FileDate unchanged rather than
            // resetting it to DateTime.MinValue.
            if (datestring.HasData() && DateTime.TryParse(datestring, out tryDateTime)) { FileDate = tryDateTime; }
            DeviceType = XMLParser.AttributeToString(node, "DeviceType"); 
            FirmwareVersionString = XMLParser.AttributeToString(node, "FirmwareVersion");
            BootCodeVersionString = XMLParser.AttributeToString(node, "BootCodeVersion");
            HardwarePrimaryVersionString = XMLParser.AttributeToString(node, "HardwareVersion");
            HardwareSecondaryVersionString = XMLParser.AttributeToString(node, "HardwareVersionSecondary");
            ManufacturedDate = XMLParser.AttributeToString(node, "ManufacturedDate");
            SerialNumber = XMLParser.AttributeToInt(node, "SerialNumber"); 
            Comment = XMLParser.AttributeToString(node, "Comment"); 
            Password = XMLParser.AttributeToString(node, "Password"); 
        }
    }
}
