/*
 * Represents a named user device that owns a collection of runtimes, loaded from and saved to an
 * XML file whose root element is ValvarioUserDevice, with a Runtimes child holding one Runtime
 * element per runtime. The constructor can load runtimes straight from a file. SaveDeviceToFile
 * builds the target path and hands the device to an XML handler, which writes it through
 * WriteSelfToXML. Runtimes can also be generated from logged data, each given a random colour.
 * Equality and hashing use Name alone, and the logging layout path is kept in application config
 * under a key built from that name.
 */
using System;
using System.Security.Cryptography;
using System.Xml;
using Valvario.Common;

namespace CyreZa.Core
{
    public class UserDevice : IXmlReadWritable
    {
        #region Properties

        public string Name { get; set; }
        public RuntimesCollection Runtimes => _runtimesCollection;

        public string LoggingLayoutPath
        {
            // The config key embeds Name, so each device has its own entry; after Name changes,
            // reads and writes go to a different key and the earlier value is no longer found.
            get => AppConfig.Read("Paths", $"UserDeviceLoggingLayoutPath_{Name}", null);
            set => AppConfig.Write("Paths", $"UserDeviceLoggingLayoutPath_{Name}", value);
        }

        #endregion // Properties

        #region Fields

        private readonly RuntimesCollection _runtimesCollection;

        #endregion // Fields

        #region Constructors

        public UserDevice(string name, string filePath = null)
        {
            // Created before any load, so LoadRuntimesFromFile always has a collection to add to.
            _runtimesCollection = new RuntimesCollection();

            Name = name;

            if (filePath.HasData())
                LoadRuntimesFromFile(filePath);
        }

        #endregion // Constructors

        #region Public Methods

        public override bool Equals(object obj)
        {
            var userDevice = obj as UserDevice;

            if (userDevice == null) return false;

            // Two distinct instances with the same Name compare equal, which is what lets
            // UserDeviceCollection reject a second device with an existing name.
            return Name.Equals(userDevice.Name);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Name);
        }

        public void LoadRuntimesFromFile(string filePath)
        {
            Factory.Logger.Log($"Loading user device \"{Name}\" runtimes from file...", LogLevel.Informative);
            if (!filePath.HasData() || !System.IO.File.Exists(filePath))
            {
                Factory.Logger.Log($"File does not exist: {filePath}", LogLevel.Informative);
            }

            try
            {
                using (var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(fileStream);
                    // The root element must be ValvarioUserDevice, the same name WriteSelfToXML
                    // writes; a missing Runtimes element or no Runtime children simply loads
                    // nothing.
                    var root = xmlDoc.SelectSingleNode("ValvarioUserDevice");

                    if (root == null)
                        throw (new Exception("User Device file does not contain a User Device description."));

                    var runtimesNode = root.SelectSingleNode("Runtimes");

                    if (runtimesNode != null)
                    {
                        var runtimeNodes = runtimesNode.SelectNodes("Runtime");
                        if (runtimeNodes != null)
                        {
                            foreach (XmlNode runtimeNode in runtimeNodes)
                            {
                                // Runtimes are created with no parent and added to this device's
                                // collection; the result of AddRuntime is not checked here.
                                IRuntime userRun = Factory.CreateRuntime(null, runtimeNode);
                                Runtimes.AddRuntime(userRun);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure opening or parsing the file, including the missing-root case above,
                // is logged as an error rather than thrown, so the device is still constructed
                // with whatever runtimes were added before the failure.
                Factory.Logger.Log(ex, LogLevel.Error);
            }
        }

        public bool SaveDeviceToFile(string directory)
        {
            Factory.Logger.Log($"Saving user device \"{Name}\" to file...", LogLevel.Informative);

            if (!directory.HasData())
            {
                Factory.Logger.Log("Error: No save directory given.", LogLevel.Informative);
                return false;
            }

            // Example: directory Data, Name Pump1 and extension abc give Data\Pump1.abc; the
            // separator is a literal backslash.
            string filePath = $"{directory}\\{Name}.{Factory.Files.UserDeviceFile.ExtensionWithoutDot}";

            var xmlWriter = new XMLHandler();
            return xmlWriter.WriteUserDeviceToXML(this, filePath);
        }

        public void CreateRuntimesFromLoggedData(LogFileData logFileData)
        {
            if(logFileData == null)
                return;

            var random = new Random();

            foreach (var dataSeries in logFileData.DataSeriesCollection.Values)
            {
                var newRun = Factory.CreateRuntime(parent: null,
                    dataSeries.TargetRuntimeId,
                    label: dataSeries.SeriesName,
                    abreviation: dataSeries.TargetRuntimeAbbreviation,
                    type: dataSeries.DataType
                    );

                newRun.DataType = Valvario.Common.RuntimeTypes.Float32; //a lot of the use cases don't work with uint32. Just make it simple for now. Can be edited later.

                // Colour and decimals are only set when AddRuntime accepts the runtime; a rejected
                // one is left unconfigured.
                if (Runtimes.AddRuntime(newRun))
                {
                    // Three random bytes become red, green and blue after a fixed FF alpha, with
                    // green raised to at least 100. Example: hex bytes 12, 20, AB have green 0x20
                    // = 32, raised to 100 = 0x64, giving #FF1264AB.
                    var colours = new byte[3];
                    random.NextBytes(colours);

                    //some guards for very dark colours
                    if (colours[1] < 100) colours[1] = 100;

                    string colour = "#FF";

                    for (int i = 0; i < colours.Length; i++)
                        colour += colours[i].ToString("X2");

                    newRun.Colour = colour;
                    newRun.Decimals = dataSeries.Decimals;
                }
            }
        }

        /// <summary>
        /// Writes out this User Device as an child node of an XML tree
        /// </summary>
        /// <param name="xmlWriter"></param>
        public void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("ValvarioUserDevice");
            xmlWriter.WriteAttributeString("Name", Name);
            // CreationDate is the time of writing, in the current culture's format, not when the
            // device was made.
            xmlWriter.WriteAttributeString("CreationDate", DateTime.Now.ToString());

            xmlWriter.WriteStartElement("Runtimes");
            foreach (var runtime in Runtimes.Runtimes)
                runtime.WriteSelfToXML(ref xmlWriter);
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
        }
        #endregion
    }
}
