/*
 * Describes one device type: an id, names, a root folder and file extensions, all set once in the
 * constructor. The two layout path properties combine the application base directory, the root
 * folder and the abbreviation into default layout file paths, so a device's layouts live under
 * Device\<root>\layouts.
 */
using Valvario.Common;
using System;
using System.IO;

namespace CyreZa.Core
{
    public class DeviceConstants
    {
        public int ID { get; private set; }
        public string? Name { get; private set; }
        public string? Abbreviation { get; private set; }

        public string? RootPath { get; private set; }

        public string? DeviceDefinitionExtension { get; private set; }
        public string? FirmwareExtension { get; private set; }

        /// <summary>
        /// Recomputed on each read; for example, RootPath "abc" and Abbreviation "x" give
        /// &lt;base&gt;\Device\abc\layouts\logging_default_x.llf, and a null part formats as an
        /// empty string.
        /// </summary>
        public string DefaultLoggingLayoutPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.Format(@"Device\{0}\layouts\logging_default_{1}.llf", RootPath, Abbreviation)); } }
        public string DefaultGaugeLayoutPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.Format(@"Device\{0}\layouts\gauges_default_{1}.glf", RootPath, Abbreviation)); } }
 
        /// <summary>
        /// Every value is stored as given, with no checks; setters are private, so an instance
        /// cannot be changed after construction.
        /// </summary>
        public DeviceConstants(int id, string? name, string? abbreviation, string? rootPath, string? defExt, string? fwExt)
        {
            this.ID = id;
            this.Name = name;
            this.Abbreviation = abbreviation;
            this.RootPath = rootPath;

            this.DeviceDefinitionExtension = defExt;
            this.FirmwareExtension = fwExt;
        }
    }
}
