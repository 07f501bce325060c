/*
 * Describes one firmware file on disk and parses its version from the file name. The name takes
 * the form abbreviation, underscore, four dot-separated numbers, then the extension.
 */
using Valvario.Common;
using CyreZa.Core.Languages;
using System;
using System.Collections.Generic;

namespace CyreZa.Core
{
    public class FirmwareFile : IFirmwareFile
    {
        private VersionInfo _version;
        private bool _isLatest;
        private string _notes;
        private string _deviceName;
        private string _abreviation;
        private string _extension;

        public string VersionString => _deviceName + " v" + Version.VersionString;
        public bool IsLatest { get => _isLatest; set => _isLatest = value; }
        public string FilePath { get; private set; }
        public string FileName => System.IO.Path.GetFileName(FilePath);
        public VersionInfo Version => _version;
        public string Notes
        {
            get
            {
                // Files marked latest get their notes prefixed with the localised 'Latest' word in
                // brackets.
                string latest = (IsLatest == true) ? "(" + StringsGeneral.Latest + ") " : "";
                return latest + _notes;
            }
            set => _notes = value;
        }


        public FirmwareFile(string deviceName, string abreviation, string extension, string path)
        {
            _deviceName = deviceName;
            _abreviation = abreviation;
            _extension = extension;
            FilePath = path;
            try
            {
                string prefix = _abreviation + "_";
                string postfix = "." + _extension;
                string versionString = FileName.Remove(0, prefix.Length);
                versionString = versionString.Replace(postfix, "");
                int[] versionParts = versionString.SplitToIntArray('.');
                _version = new VersionInfo((ushort)versionParts[0], (ushort)versionParts[1], (ushort)versionParts[2], (ushort)versionParts[3]);
            }
            catch (Exception ex)
            {
                // Any parsing failure, such as fewer than four parts, is rethrown as a
                // DisplayableException carrying the original message.
                throw new DisplayableException("Firmware filename format not valid. " + ex.Message, false);
            }
        }
    }
}
