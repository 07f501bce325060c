/*
 * Holds the descriptive fields of a log, such as device, firmware, serial number, vehicle, driver
 * and a free comment, as bindable properties. Values arrive three ways: copied by Clone, parsed
 * line by line from a log header by ParseMetaData, or read from XML attributes by LoadFromXml, and
 * WriteSelfToXML writes them back as attributes of one MetaData element. Empty strings, -1 for the
 * device id and 0 for the serial mean a value is not yet known, and ParseMetaData fills a known
 * key only while its field still holds that value.
 */
using Valvario.Common;
using Prism.Mvvm;
using System;
using System.Xml;

namespace CyreZa.Core
{
    public class LogFileMetaData : BindableBase, IXmlReadWritable
    {
        private string _targetDeviceName = "";
        /// <summary>
        /// -1 marks the id as unknown; ParseMetaData accepts a Device ID line only while the id is
        /// below zero.
        /// </summary>
        private int _targetDeviceId = -1;
        /// <summary>
        /// 0 marks the serial as unknown, and both ParseMetaData and WriteSelfToXML treat 0 that
        /// way.
        /// </summary>
        private uint _deviceSerialNumber = 0;
        private string _deviceFirmware = "";
        private string _date = "";
        private string _vehicle = "";
        private string _engine = "";
        private string _ecu = "";
        private string _transmission = "";
        private string _driver = "";
        private string _venue = "";
        private string _weather = "";
        private string _systemComment = "";
        private string _comment = "";

        public string TargetDeviceName
        {
            get => this._targetDeviceName;
            set => SetProperty(ref _targetDeviceName, value);
        }
        public int TargetDeviceId
        {
            get => this._targetDeviceId;
            set => SetProperty(ref _targetDeviceId, value);
        }
        public uint DeviceSerialNumber
        {
            get => this._deviceSerialNumber;
            set => SetProperty(ref _deviceSerialNumber, value);
        }
        public string DeviceFirmware
        {
            get => this._deviceFirmware;
            set => SetProperty(ref _deviceFirmware, value);
        }
        public string Date
        {
            get => this._date;
            set => SetProperty(ref _date, value);
        }
        public string Vehicle
        {
            get => this._vehicle;
            set => SetProperty(ref _vehicle, value);
        }
        public string Engine
        {
            get => this._engine;
            set => SetProperty(ref _engine, value);
        }
        public string ECU
        {
            get => this._ecu;
            set => SetProperty(ref _ecu, value);
        }
        public string Transmission
        {
            get => this._transmission;
            set => SetProperty(ref _transmission, value);
        }
        public string Driver
        {
            get => this._driver;
            set => SetProperty(ref _driver, value);
        }
        public string Venue
        {
            get => this._venue;
            set => SetProperty(ref _venue, value);
        }
        public string Weather
        {
            get => this._weather;
            set => SetProperty(ref _weather, value);
        }
        public string SystemComment
        {
            get => this._systemComment;
            set => SetProperty(ref _systemComment, value);
        }
        public string Comment
        {
            get => this._comment;
            set => SetProperty(ref _comment, value);
        }

        public LogFileMetaData() { }

        /// <summary>
        /// Copies every property through its setter into a fresh instance, so the copy raises its
        /// own notifications but has no listeners yet; a null source gives null.
        /// </summary>
        public static LogFileMetaData Clone(LogFileMetaData copyFrom)
        {
            if (copyFrom == null) { return null; }
            LogFileMetaData newMetaData = new LogFileMetaData
            {
                TargetDeviceName = copyFrom.TargetDeviceName,
                TargetDeviceId = copyFrom.TargetDeviceId,
                DeviceSerialNumber = copyFrom.DeviceSerialNumber,
                DeviceFirmware = copyFrom.DeviceFirmware,
                Date = copyFrom.Date,
                Vehicle = copyFrom.Vehicle,
                Engine = copyFrom.Engine,
                ECU = copyFrom.ECU,
                Transmission = copyFrom.Transmission,
                Driver = copyFrom.Driver,
                Venue = copyFrom.Venue,
                Weather = copyFrom.Weather,
                SystemComment = copyFrom.SystemComment,
                Comment = copyFrom.Comment
            };
            return newMetaData;
        }

        public void ParseMetaData(string line, char commentChar = '#')
        {
            // Only the first character is removed, so "# Device: X" becomes " Device: X", which
            // matches no key and lands in Comment. A null line throws here.
            if (line.StartsWith(commentChar)) { line = line.Remove(0, 1); }

            // The prefix is eight characters long, so "Device: ABC" sets TargetDeviceName to ABC.
            // A Device ID line does not match, because the colon must follow Device directly.
            if (line.StartsWith("Device: ") && !TargetDeviceName.HasData())
            {
                TargetDeviceName = line.Remove(0, 8);
                return;
            }
            if (line.StartsWith("Device ID: ") && TargetDeviceId < 0)
            {
                // TryParse writes straight into the backing field, bypassing SetProperty, so the
                // change is announced by hand. When parsing fails the field is left at 0 and no
                // notification is raised; the line falls through to the later checks and ends up
                // in Comment, and from then on the guard above no longer accepts Device ID lines.
                if (int.TryParse(line.Remove(0, 11), out _targetDeviceId))
                {
                    RaisePropertyChanged(nameof(TargetDeviceId));
                    return;
                }
            }
            if (line.StartsWith("Firmware: ") && !DeviceFirmware.HasData())
            {
                DeviceFirmware = line.Remove(0, 10);
                return;
            }
            if (line.StartsWith("Serial: ") && DeviceSerialNumber == 0)
            {
                // Works like the device id: on success the notification is raised by hand; on
                // failure the serial is left at 0, and the line falls through and is appended to
                // Comment.
                if (uint.TryParse(line.Remove(0, 8), out _deviceSerialNumber))
                {
                    RaisePropertyChanged(nameof(DeviceSerialNumber));
                    return;
                }
            }
            if (line.StartsWith("Date: ") && !Date.HasData())
            {
                Date = line.Remove(0, 6);
                return;
            }
            // Any line not taken above, including a second Device or Date line once that field is
            // filled, is appended with a trailing newline, so Comment grows with each call.
            Comment = Comment + line + "\n";
        }

        #region Xml serialisation

        /// <summary>
        /// Missing attributes fall back to empty strings and 0, so an absent device id loads as 0,
        /// not the -1 that a new instance starts with.
        /// </summary>
        public void LoadFromXml(ref XmlNode node)
        {
            this.TargetDeviceName = XMLParser.AttributeToString(node, "TargetDeviceName", "", false);
            this.TargetDeviceId = XMLParser.AttributeToInt(node, "TargetDeviceId", 0, false);
            // Read as an int and cast to uint, so a negative attribute value wraps to a large
            // serial number.
            this.DeviceSerialNumber = (uint)XMLParser.AttributeToInt(node, "DeviceSerialNumber", 0, false);
            this.DeviceFirmware = XMLParser.AttributeToString(node, "DeviceFirmware", "", false);
            this.Date = XMLParser.AttributeToString(node, "Date", "", false);
            this.Vehicle = XMLParser.AttributeToString(node, "Vehicle", "", false);
            this.Engine = XMLParser.AttributeToString(node, "Engine", "", false);
            this.ECU = XMLParser.AttributeToString(node, "ECU", "", false);
            this.Transmission = XMLParser.AttributeToString(node, "Transmission", "", false);
            this.Driver = XMLParser.AttributeToString(node, "Driver", "", false);
            this.Venue = XMLParser.AttributeToString(node, "Venue", "", false);
            this.Weather = XMLParser.AttributeToString(node, "Weather", "", false);
            this.SystemComment = XMLParser.AttributeToString(node, "SystemComment", "", false);
            this.Comment = XMLParser.AttributeToString(node, "Comment", "", false);
        }

        /// <summary>
        /// Fields are written only when they hold something: strings when HasData accepts them, the
        /// id and serial only above 0. An unknown id of -1 is therefore omitted and comes back as 0
        /// through LoadFromXml.
        /// </summary>
        public void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("MetaData");
            if (TargetDeviceName.HasData()) { xmlWriter.WriteAttributeString("TargetDeviceName", this.TargetDeviceName); }
            if (TargetDeviceId > 0) { xmlWriter.WriteAttributeString("TargetDeviceId", TargetDeviceId.ToString()); }
            if (DeviceSerialNumber > 0) { xmlWriter.WriteAttributeString("DeviceSerialNumber", DeviceSerialNumber.ToString()); }
            if (DeviceFirmware.HasData()) { xmlWriter.WriteAttributeString("DeviceFirmware", this.DeviceFirmware); }
            if (Date.HasData()) { xmlWriter.WriteAttributeString("Date", this.Date); }
            if (Vehicle.HasData()) { xmlWriter.WriteAttributeString("Vehicle", this.Vehicle); }
            if (Engine.HasData()) { xmlWriter.WriteAttributeString("Engine", this.Engine); }
            if (ECU.HasData()) { xmlWriter.WriteAttributeString("ECU", this.ECU); }
            if (Transmission.HasData()) { xmlWriter.WriteAttributeString("Transmission", this.Transmission); }
            if (Driver.HasData()) { xmlWriter.WriteAttributeString("Driver", this.Driver); }
            if (Venue.HasData()) { xmlWriter.WriteAttributeString("Venue", this.Venue); }
            if (Weather.HasData()) { xmlWriter.WriteAttributeString("Weather", this.Weather); }
            if (SystemComment.HasData()) { xmlWriter.WriteAttributeString("SystemComment", this.SystemComment); }
            if (Comment.HasData()) { xmlWriter.WriteAttributeString("Comment", this.Comment); }

            xmlWriter.WriteEndElement();
        }
        #endregion
    }
}
