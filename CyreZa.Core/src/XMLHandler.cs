/*
 * Reads and writes the application's XML files: full calibration files and calibration modules
 * packed into password-set zip archives, firmware definition files, logging and gauge layouts,
 * user devices, log metadata and CAN networks. Writers build XML with XmlWriter. Some write into a
 * MemoryStream that the zip routines rewind and add as an entry, and the rest write straight to a
 * file path. Readers load an XmlDocument from a raw file or from a stream pulled out of a zip, and
 * IsXmlFile sniffs the file header to choose between the two. Loading a cal file with no device
 * builds one through ReadValvarioDeviceFirmwareFromXml before applying values, and both cal
 * readers wrap value loading in CalDataImportBegin and CalDataImportEnd on the device. Long reads
 * report through an IProgressDialog whose cancel token is checked between stages, and the
 * OperationCanceledException it throws is caught by the readers.
 */
using Ionic.Zip;
using Valvario.Common;
using CyreZa.Core.Languages;
using System.Diagnostics;
using System.IO;
using System.Net.Mime;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Windows;
using System.Xml;

namespace CyreZa.Core
{
    /// <summary>
    /// Declares no fields, so every method works only from its arguments and the shared Factory
    /// services, and calls do not affect each other through instance state.
    /// </summary>
    public class XMLHandler
    {
        #region Cal File Loading / Saving

        /// <summary>
        /// Saves a Valvario Cal file for the specified device.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="fileName"></param>
        public bool WriteCalSettingsToXML(IValvarioDevice device, string fileName)
        {
            // A null device is logged as a warning and rejected before the target name is stored
            // anywhere.
            if (device == null)
            {
                Factory.Logger.Log("WriteCalSettingsToXML: Device is null!", LogLevel.Warning);
                return false;
            }

            // The device keeps only the bare name of the target path, so saving to "tune.zip"
            // stores "tune".
            var calFileName = Path.GetFileNameWithoutExtension(fileName);
            // The name is stored before either XML stream is built, so both streams are produced
            // after the device already carries the new name.
            device.SetCalFileName(calFileName);
            // Comes back null when the firmware is not IValvarioFirmware; nothing is written to
            // disk and the method returns false.
            var xmlStream = WriteCalXmlStream(device);
            if (xmlStream == null)
            {
                return false;
            }
            // The writer leaves the stream at its end, so it is rewound here and the zip entry is
            // read from the first byte.
            xmlStream.Position = 0;
            // Besides building the metadata XML, this refreshes the device metadata and stamps its
            // FileDate as side effects.
            var metaStream = WriteCalMetaXmlStream(device);

            // Create the zip file and add our files i.e. cal file and meta file
            // Also differentiate the cal files by device and firmware version
            // i.e. Cal_Slim_1_2, Cal_Slim_2_0, etc. and Cal_Slim_1_2_Enc, Cal_Slim_2_0_Enc, etc.
            using (var calZip = new ZipFile())
            {
                // The archive-wide password is kept in a local so it can be put back after the cal
                // entry is added under a different one.
                var zipPassword = FileHandler.GetZipPassword();
                calZip.Password = zipPassword;
                // The metadata entry is named "_metadata" and is protected by the archive-wide
                // password. ReadCalSettingsFromXML extracts it first to learn whether a user
                // password is needed for the cal entry.
                if (metaStream != null)
                {
                    metaStream.Position = 0;
                    calZip.AddEntry("_metadata", metaStream);
                }
                // A Slim device with firmware 2.0 gives "Cal_Slim_2_0". A null firmware makes both
                // version parts empty, giving "Cal_Slim__".
                var calFileNamePrefix = $"Cal_{device.DeviceType.ToString()}_{device?.Firmware?.Version.Major}_{device?.Firmware?.Version.Minor}";
                var extension = ".mcf";
                // When the metadata carries a password, the cal entry is protected with it and
                // named ".enc" instead of ".mcf". Readers find the entry by its "Cal_" prefix
                // either way.
                if (device.MetaData.Password.HasData(false))
                {
                    calZip.Password = device.MetaData.Password;
                    extension = ".enc";
                }
                // The entry takes whichever password is current at this moment, so it must be
                // added between setting the device password and restoring the archive password.
                calZip.AddEntry($"{calFileNamePrefix}{extension}", xmlStream);
                calZip.Password = zipPassword;
                // Save reads the added streams, so they stay open until after this call and are
                // closed only once the using block has ended.
                calZip.Save(fileName);
            }
            // Both memory streams are released on the success path. The early returns above leave
            // the stream they hold unreleased.
            metaStream?.Close();
            metaStream?.Dispose();
            xmlStream?.Close();
            xmlStream?.Dispose();
            return true;
        }

        /// <summary>
        /// Builds the full cal XML in memory, writing every firmware variable. Returns null when
        /// there is no device or its firmware is not Valvario firmware. The returned stream is
        /// positioned at its end.
        /// </summary>
        private Stream? WriteCalXmlStream(IValvarioDevice device)
        {
            if (device == null)
            {
                return null;
            }

            // The pattern both rejects non-Valvario firmware and binds the typed reference that is
            // used for the version and the variable list.
            if (device.Firmware is not IValvarioFirmware firmmware)
            {
                return null;
            }

            // Using XmlWriter to use less memory than XmlDocument
            XmlWriterSettings settings = new();
            settings.Indent = true;
            // With CloseOutput false, closing the writer flushes it but leaves the MemoryStream
            // open, so the caller can still rewind and read it.
            settings.CloseOutput = false;
            settings.Async = true;

            MemoryStream? stream = new();
            XmlWriter writer = XmlWriter.Create(stream, settings);
            writer.WriteStartDocument();
            writer.WriteStartElement("ValvarioCalibrationFile");
            // The creation time is written in UTC with the "u" universal sortable pattern, so it
            // reads the same in any locale.
            writer.WriteAttributeString("CreationDate", DateTime.Now.ToUniversalTime().ToString("u"));
            writer.WriteStartElement("Device");
            // The readers parse this ID back into a DeviceTypes value, and that value is what
            // identifies the device type on load. The Type attribute written next is not read back
            // by them.
            writer.WriteAttributeString("ID", device.ID.ToString());
            writer.WriteAttributeString("Name", device.Name);
            writer.WriteAttributeString("Type", device.DeviceType.ToString());
            writer.WriteAttributeString("Serial", device.SerialNumber.ToString());
            writer.WriteAttributeString("BootCode", device.BootCode.ToString());
            writer.WriteAttributeString("Hardware", device.HardwareVersion.ToString());
            writer.WriteStartElement("Firmware");
            writer.WriteAttributeString("Version", firmmware.VersionString);
            // This is the total variable count of the firmware. The readers count the Variable
            // nodes and do not use this attribute.
            writer.WriteAttributeString("Variables", firmmware.Variables.Count.ToString());
            // Each variable writes its own markup through the shared writer. The readers look for
            // "Variable" children of Firmware, so each variable must emit its data under that
            // element name.
            foreach (IVariable variable in firmmware.Variables)
            {
                variable.WriteCalSettings(ref writer);
            }
            // The first call closes Firmware and the second closes Device. WriteEndDocument then
            // closes the root element.
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            // Close flushes the writer's buffered output into the MemoryStream. Without it the
            // stream could end before the XML does.
            writer.Close();
            writer.Dispose();
            return stream;
        }

        /// <summary>
        /// Builds the XML for the "_metadata" zip entry. It refreshes the device metadata, sets
        /// FileDate to local time, and lets the metadata object write itself under a
        /// ValvarioDeviceMetaData root, where ReadDeviceMetaDataFromXmlStream expects a MetaData
        /// child. It returns null only for a null device, and the stream is left at its end.
        /// </summary>
        private Stream? WriteCalMetaXmlStream(IValvarioDevice device)
        {
            if (device == null)
            {
                return null;
            }

            // UpdateMetaData runs first so the written metadata reflects the device's current
            // state rather than what it held at its last save.
            device.UpdateMetaData();
            device.MetaData.FileDate = DateTime.Now;
            XmlWriterSettings settings = new();
            settings.Indent = true;
            settings.CloseOutput = false;
            settings.Async = true;

            MemoryStream? stream = new();
            XmlWriter writer = XmlWriter.Create(stream, settings);
            writer.WriteStartDocument();
            writer.WriteStartElement("ValvarioDeviceMetaData");
            device.MetaData.WriteSelfToXML(ref writer);
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();
            writer.Dispose();
            return stream;
        }

        #endregion

        #region Cal Module Saving

        /// <summary>
        /// Saves a Valvario Calibration Module file for the specified device
        /// given a list of variable IDs to include.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="fileName"></param>
        public bool WriteCalModuleSettingsToXML(IValvarioDevice device, string fileName, HashSet<int> exportIds)
        {
            // Unlike a full cal save, a module save stores no metadata entry and no user password.
            // It holds only the selected variables.
            if (device == null)
            {
                Factory.Logger.Log("Write Cal Module Settings: Device is null!", LogLevel.Warning);
                return false;
            }

            // Create module XML stream
            var xmlStream = WriteCalModuleXmlStream(device, exportIds);
            if (xmlStream == null)
            {
                return false;
            }
            // The stream is rewound so the zip entry starts at the first byte of the XML.
            xmlStream.Position = 0;

            // Save zip file with module XML
            using (var calZip = new ZipFile())
            {
                // Only the archive-wide password is used. ReadCalModuleSettingsFromXML extracts
                // the entry without asking for a password, which matches this.
                calZip.Password = FileHandler.GetZipPassword();

                // Filename: CalModule_<DeviceType>_<Major>_<Minor>.mcm
                var moduleFileNamePrefix =
                    $"CalModule_{device.DeviceType.ToString()}_{device?.Firmware?.Version.Major}_{device?.Firmware?.Version.Minor}";
                // A Slim device on firmware 2.0 gets the entry "CalModule_Slim_2_0.mcm". Readers
                // locate it by the "CalModule_" prefix.
                var extension = ".mcm";

                calZip.AddEntry($"{moduleFileNamePrefix}{extension}", xmlStream);
                // Save reads the module stream, so the stream is closed only after the using block
                // ends.
                calZip.Save(fileName);
            }

            xmlStream?.Close();
            xmlStream?.Dispose();
            return true;
        }

        /// <summary>
        /// Builds the same header as the full cal XML under a ValvarioCalModuleFile root. It then
        /// writes only the variables whose IDs are in exportIds, and returns null for a null device
        /// or non-Valvario firmware.
        /// </summary>
        private Stream? WriteCalModuleXmlStream(IValvarioDevice device, HashSet<int> exportIds)
        {
            if (device == null)
            {
                return null;
            }

            if (device.Firmware is not IValvarioFirmware firmware)
            {
                return null;
            }

            // Using XmlWriter to use less memory than XmlDocument
            XmlWriterSettings settings = new();
            settings.Indent = true;
            settings.CloseOutput = false;
            settings.Async = true;

            MemoryStream? stream = new();
            XmlWriter writer = XmlWriter.Create(stream, settings);
            writer.WriteStartDocument();
            writer.WriteStartElement("ValvarioCalModuleFile");
            writer.WriteAttributeString("CreationDate", DateTime.Now.ToUniversalTime().ToString("u"));
            writer.WriteStartElement("Device");
            writer.WriteAttributeString("ID", device.ID.ToString());
            writer.WriteAttributeString("Name", device.Name);
            writer.WriteAttributeString("Type", device.DeviceType.ToString());
            writer.WriteAttributeString("Serial", device.SerialNumber.ToString());
            writer.WriteAttributeString("BootCode", device.BootCode.ToString());
            writer.WriteAttributeString("Hardware", device.HardwareVersion.ToString());
            writer.WriteStartElement("Firmware");
            writer.WriteAttributeString("Version", firmware.VersionString);
            // This still holds the firmware's full count, not the number exported. For example,
            // 500 firmware variables with three selected IDs give "500" with at most three
            // Variable entries.
            writer.WriteAttributeString("Variables", firmware.Variables.Count.ToString());

            // Write only the selected variables
            foreach (var variableId in exportIds)
            {
                var variable = firmware.FindVariableByID(variableId);
                if (variable != null)
                {
                    variable.WriteCalSettings(ref writer);
                }
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            // Closing flushes into the MemoryStream while leaving it open, because CloseOutput is
            // false. The stream is returned at its end position.
            writer.Close();
            writer.Dispose();
            return stream;
        }

        #endregion

        #region Cal File Reading

        /// <summary>
        /// Returns the device meta data from the specified cal file stream
        /// </summary>
        /// <param name="xmlStream"></param>
        /// <returns></returns>
        public DeviceMetaData ReadDeviceMetaDataFromXmlStream(Stream xmlStream)
        {
            // A null stream yields null without logging.
            if (xmlStream == null)
            {
                return null;
            }

            Factory.Logger.Log("Reading device meta data from file...");

            // A missing root or MetaData node leaves the default object in place, and that object
            // is returned. Only an exception while loading or reading turns the result into null.
            var data = new DeviceMetaData();

            var cDoc = new XmlDocument(); //Create an XML document object
            try
            {
                // Loading happens inside the try block, so malformed XML is logged and reported as
                // null rather than thrown to the caller.
                cDoc.Load(xmlStream); // Load the XML Cal Settings document from file
                var xRoot = cDoc?.SelectSingleNode("ValvarioDeviceMetaData");
                var xML = xRoot?.SelectSingleNode("MetaData");
                if (xML != null)
                {
                    data?.ReadDataFromXml(xML);
                }
            }
            catch (Exception e)
            {
                Factory.Logger.Log(e, "Error reading device meta data from file.");
                data = null;
            }
            return data;
        }

        /// <summary>
        /// Cals a device from the specified cal XML file.
        /// If no device is specified, will attempt to connect to the device type and firmware version with the current firmware definition file.
        /// If no device firmware definition file is found, it will attempt to load one from file.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="extension"></param>
        /// <param name="device"></param>
        /// <returns></returns>
        public bool ReadCalSettingsFromXML(string fileName, string extension, IProgressDialog progress, IValvarioDevice device = null)
        {
            // The full cal load proceeds in this order. It obtains the XML, either raw or from the
            // zip (with a password if the metadata requires one), and reads the device header. It
            // then checks or builds the device, confirms the firmware version, and applies each
            // Variable node. Every failure path returns false, and cancellation is reported as
            // false through the OperationCanceledException handler.
            var success = false;
            var cDoc = new XmlDocument(); // Create an XML document object

            try
            {
                if (progress == null)
                {
                    throw new Exception("Load Cal File: Progress window is null!");
                }
                // Stops before any file access if the dialog was already cancelled.
                progress.CancelToken.ThrowIfCancellationRequested();

                Stream metaStream = null;
                Stream stream = null;
                DeviceMetaData deviceMetaData = null;

                // Anything whose first bytes are not an XML declaration is treated as a zip
                // archive.
                var isRawXml = IsXmlFile(fileName);
                if (isRawXml == false)
                {
                    // Extract meta data first so that we can decrypt as necessary
                    metaStream = FileHandler.ExtractStreamFromZip(fileName, "_metadata");
                    if (metaStream != null)
                    {
                        deviceMetaData = ReadDeviceMetaDataFromXmlStream(metaStream);
                    }
                    
                    // If encrypted, ask for the user-provided password
                    if (deviceMetaData?.Password?.HasData(false) == true)
                    {
                        string? pass = null;
                        // The prompt runs through the dispatcher and the call waits for it, so
                        // pass is set before extraction continues.
                        Factory.RunDispatcherActionAndWait(() => { pass = Factory.Dialogs.GetPassword(Languages.StringsGeneral.Password, 32); });

                        stream = FileHandler.ExtractStreamFromZip(fileName, "Cal_", pass);
                        // An empty password and a failed extraction are treated alike: the
                        // password-incorrect message is logged, the progress dialog is cancelled,
                        // and false is returned.
                        if (pass.HasData(false) && (stream != null))
                        {
                            // We found a matching cal file!
                        }
                        else
                        {
                            Factory.Logger.Log(Languages.StringsGeneral.FilePasswordIncorrect, LogLevel.Error);
                            progress.Cancel();
                            return false;
                        }

                    }

                    // Else - Extract cal file with no password
                    if (stream == null)
                    {
                        stream = FileHandler.ExtractStreamFromZip(fileName, "Cal_");
                    }

                }
                else
                {
                    // A raw XML file has no metadata entry, so no password is requested and
                    // deviceMetaData stays null.
                    var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                    stream = fs;
                }

                // Covers both a zip without a "Cal_" entry and a failed password-free extraction.
                if (stream == null)
                {
                    Factory.Logger.Log("Unable to read Cal File.", LogLevel.Warning);
                    progress?.Cancel();
                    return false;
                }

                try
                {
                    // A stream that is not well-formed XML is logged, the dialog is cancelled, and
                    // the method returns false before any device is touched.
                    cDoc.Load(stream); // Load the XML Cal Settings document from file
                }
                catch (Exception e)
                {
                    Factory.Logger.Log(e, "Error loading cal file stream.");
                    progress.Cancel();
                    return false;
                }

                var deviceId = -1;
                var devSerial = -1;
                var scFwVersion = "";
                var bootCode = 0;
                var hardware = 0;
                DeviceTypes deviceTypeFromFile;
                XmlNode scFirmware;
                int[] version;

                // Determine device type
                try
                {
                    var root = cDoc.SelectSingleNode("ValvarioCalibrationFile");
                    var scDevice = root.SelectSingleNode("Device");
                    deviceId = XMLParser.AttributeToInt(scDevice, "ID", -1, true);
                    devSerial = XMLParser.AttributeToInt(scDevice, "Serial");
                    // The numeric device ID is parsed as a DeviceTypes value. For example, ID 3
                    // becomes the member with value 3, and Enum.Parse also accepts a number with
                    // no named member.
                    deviceTypeFromFile = (DeviceTypes)Enum.Parse(typeof(DeviceTypes), deviceId.ToString());
                    bootCode = XMLParser.AttributeToInt(scDevice, "BootCode");
                    hardware = XMLParser.AttributeToInt(scDevice, "Hardware");

                    scFirmware = scDevice.SelectSingleNode("Firmware");
                    scFwVersion = XMLParser.AttributeToString(scFirmware, "Version", "", true);
                    version = scFwVersion.SplitToIntArray('.');
                }
                catch (Exception e)
                {
                    Factory.Logger.Log(e, "Unable to determine cal file's device type.", LogLevel.Warning);
                    throw;
                }

                progress.CancelToken.ThrowIfCancellationRequested();

                // When a device is passed in, a file for another device type is rejected before
                // any definition is loaded or any value is changed.
                if (device != null)
                {
                    // Verify device type is same
                    if (deviceTypeFromFile != device.DeviceType)
                    {
                        // Break early, trying to load a cal file from a different device type is not supported
                        Factory.Logger.Log($"{Languages.StringsGeneral.CalUploadDeviceMismatch}\n{Languages.StringsGeneral.Device}: {device.DeviceType.ToString()}\n{Languages.StringsGeneral.File}: {deviceTypeFromFile}", LogLevel.Warning);
                        return false;
                    }
                }

                // Load the device firmware file
                var constants = Devices.GetDeviceConstants(deviceTypeFromFile);
                // Only major and minor are in the path. For version 2.0 this is the application
                // folder followed by Device\<RootPath>\fw_<Abbreviation>_2.0.mdef.
                var fwFileName = $@"{AppDomain.CurrentDomain.BaseDirectory}\Device\{constants.RootPath}\fw_{constants.Abbreviation}_{version[0]}.{version[1]}.mdef";

                var newDeviceConnected = false;
                // Auto-connect to device with specified firmware version if no existing device was passed in
                if (device == null)
                {
                    // Load device and firmware definition
                    try
                    {
                        // Keeps the dialog open between loading the definition and loading the cal
                        // values. The setting is switched back on just before the variable loop.
                        progress.CloseOnComplete = false;
                        device = ReadValvarioDeviceFirmwareFromXml(deviceTypeFromFile, progress, fwFileName, version[0], version[1], -1, null);

                        // Update device meta data if we were able to read it
                        if ((device != null) && (deviceMetaData != null))
                        {
                            // The metadata read from the file replaces the metadata of the newly
                            // built device.
                            device.MetaData = deviceMetaData;
                        }

                        // Set device variables from options we found in the file that we did not have before downloading
                        if (device != null)
                        {
                            device.SerialNumber = (uint)devSerial;
                            // Boot code and hardware version from the file overwrite the
                            // definition's values only when they are positive. A zero or missing
                            // value keeps the definition's value.
                            if (bootCode > 0)
                            {
                                device.BootCode = bootCode;
                            }
                            if (hardware > 0)
                            {
                                device.HardwareVersion = hardware;
                            }
                        }

                        // Marks that this call created the device. That turns off the
                        // readonly-skip check in the loop and makes the device the application's
                        // current device at the end.
                        newDeviceConnected = true;
                    }
                    catch (Exception e)
                    {
                        // A missing definition file or a failed parse is rethrown here and ends in
                        // the outer handler with false.
                        Factory.Logger.Log(e, "Read device firmware failed!");
                        throw;
                    }
                }

                // Only major and minor are compared, so a difference in build or revision alone
                // raises no prompt. Declining calls progress.Cancel() and does not return at this
                // point.
                if (device?.Firmware.Version.Minor != version[1] || device.Firmware.Version.Major != version[0])
                {
                    if (!Factory.Dialogs.AskQuestion(title: "Firmware Mismatch", question: $"{StringsGeneral.FirmwareMismatchNotice}\n" +
                    $"Device: {device.Firmware.Version.Major}.{device.Firmware.Version.Minor}.X.X\n" +
                    $"File: {version[0]}.{version[1]}.X.X\n" +
                    $"{StringsGeneral.FirmwareAllVariablesMayNotBeUpdated}", "OK", "Cancel"))
                    {
                        progress.Cancel();
                    }
                }

                if (device?.IsConnected == false)
                {
                    device.Firmware.Version = new VersionInfo(device.Firmware.Version.Major, device.Firmware.Version.Minor, (ushort)version[2], (ushort)version[3]);
                }

                // Marks the start of the import on the device. It is paired with CalDataImportEnd
                // after the loop, and the variable loop reads CalImportInProgress between the two.
                device?.CalDataImportBegin();

                progress.CancelToken.ThrowIfCancellationRequested();
                
                if (device == null)
                {
                    throw new NullReferenceException("Load Cal File: Failed to load device firmware definition.");
                }

                device?.UpdateMetaData();

                // Reopens the dialog for the value-loading phase and restores CloseOnComplete,
                // which was cleared before the firmware load.
                if (progress != null)
                {
                    progress.UpdateMessage("Loading Cal Data...");
                    progress.Show();
                    progress.UpdateProgress(0);
                    progress.CloseOnComplete = true;
                }

                // Variables are taken as direct children of the Firmware node whose attributes
                // were read above.
                var nodeList = scFirmware.SelectNodes("Variable");
                var totalNodes = nodeList.Count;
                var n = 0;
                // With 1,000 variables this gives 200, so progress and cancellation are checked at
                // 200, 400 and so on. With 50,000 variables it gives 500.
                var progressNodeTotal = Math.Max(200, totalNodes / 100); // Only update progress every 1% (or every 200 variables if there are less than 20000)
                var firmware = device.Firmware as IValvarioFirmware;
                foreach (XmlNode scChildVar in nodeList)
                {
                    var ver = scChildVar.Attributes.GetNamedItem("ID").Value;
                    var varId = XMLParser.AttributeToInt(scChildVar, "ID", -1);
                    IVariable? variable = firmware != null ? firmware.FindVariableByID(varId) : null;
                    // A variable is loaded only when the firmware has one with the same ID.
                    if ((variable != null) && (variable.ID == varId))
                    {

                        // Readonly variables are skipped only when the device was passed in, an
                        // import is in progress, and the variable is marked SkippedDuringImport.
                        // An auto-built device loads every variable it knows.
                        if ((newDeviceConnected == false) && device.CalImportInProgress && variable.SkippedDuringImport)
                        {
                            // Skip this readonly variable; we don't want to cal it since we didn't connect to the device and read it first.
                            // This is a new feature to allow latitude and longitude to be triggered through GPS even though the firmware is readonly
                            Factory.Logger.Log($"Skipping load of readonly variable {variable.Label}", LogLevel.Debug);
                        }
                        else
                        {
                            variable.LoadFromCalFile(scChildVar);
                            // Clearing DownloadRequired marks the value as taken from the file
                            // rather than from the device.
                            variable.DownloadRequired = false;
                        }
                    }
                    else
                    {
                        // IDs missing from the definition are logged and skipped, but they still
                        // count toward progress.
                        Factory.Logger.Log($"Variable ID {varId} not found in current firmware definition.", LogLevel.Error);
                    }
                    n++;
                    // Cancellation is checked only at these progress steps, so a cancel takes
                    // effect within at most progressNodeTotal variables.
                    if (n % progressNodeTotal == 0)
                    {
                        progress?.CancelToken.ThrowIfCancellationRequested();
                        progress?.UpdateProgress(n, totalNodes);
                    }
                }

                if (newDeviceConnected)
                {
                    // If we auto-connected to a device, sync the app's current device with the one we just downloaded
                    Factory.AppController.SetDevice(device);
                }

                // The single-argument overload sets the bar to its final value, because the last
                // partial step in the loop may not have reported.
                progress.UpdateProgress(100);
                success = true;
                device.CalDataImportEnd();
            }
            catch (OperationCanceledException)
            {
                success = false;
                Factory.Logger.Log("Open Cal file operation cancelled.");
            }
            catch (Exception e)
            {
                // Errors rethrown from the header and firmware stages land here. The dialog is
                // cancelled, a warning is logged and false is returned.
                progress.Cancel();
                Factory.Logger.Log(e, "Error reading cal file.", LogLevel.Warning);
                return false;
            }

            return success;
        }

        #endregion

        #region Cal Module Reading

        /// <summary>
        /// Applies a module's values to the application's current device only. Unlike a full cal
        /// load, it never builds a device. The skipIo flag leaves input-source and
        /// output-assignment variables untouched.
        /// </summary>
        public bool ReadCalModuleSettingsFromXML(string filePath, IProgressDialog progress, bool skipIo)
        {
            var device = Factory.AppController.CurrentDevice;
            // With no current device there is nothing to import into, so the method returns false
            // before touching the file.
            if (device == null)
            {
                return false;
            }

            var success = false;
            var xDoc = new XmlDocument();
            try
            {
                if (progress == null)
                {
                    throw new Exception("Import Cal Module File: Progress window is null!");
                }

                progress.CancelToken.ThrowIfCancellationRequested();

                Stream stream = null;

                var isRawXml = IsXmlFile(filePath);
                if (isRawXml == false)
                {
                    // Cal Module files are currently always in zip/raw format and not encrypted
                    stream = FileHandler.ExtractStreamFromZip(filePath, "CalModule_");
                }
                else
                {
                    var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                    stream = fs;
                }

                if (stream == null)
                {
                    Factory.Logger.Log("Unable to read Cal Module File.", LogLevel.Warning);
                    progress?.Cancel();
                    return false;
                }

                // Malformed XML is logged, the dialog is cancelled and false is returned.
                try
                {
                    xDoc.Load(stream);
                }
                catch (Exception e)
                {
                    Factory.Logger.Log(e, "Error importing cal module file stream.");
                    progress.Cancel();
                    return false;
                }

                var deviceId = -1;
                var devSerial = -1;
                var fwVersionString = "";
                var bootCode = 0;
                var hardware = 0;
                DeviceTypes deviceTypeFromFile;
                XmlNode scFirmware;
                VersionInfo fileFwVersion;

                // Determine device type
                try
                {
                    var root = xDoc.SelectSingleNode("ValvarioCalModuleFile");
                    var scDevice = root.SelectSingleNode("Device");
                    deviceId = XMLParser.AttributeToInt(scDevice, "ID", -1, true);
                    devSerial = XMLParser.AttributeToInt(scDevice, "Serial");
                    deviceTypeFromFile = (DeviceTypes)Enum.Parse(typeof(DeviceTypes), deviceId.ToString());
                    bootCode = XMLParser.AttributeToInt(scDevice, "BootCode");
                    hardware = XMLParser.AttributeToInt(scDevice, "Hardware");

                    scFirmware = scDevice.SelectSingleNode("Firmware");
                    fwVersionString = XMLParser.AttributeToString(scFirmware, "Version", "", true);
                    var fwVersionArray = fwVersionString.SplitToIntArray('.');
                    // The module header must carry a four-part version. A shorter string throws,
                    // is logged and rethrown, and the outer handler returns false.
                    fileFwVersion = new VersionInfo((ushort)fwVersionArray[0], (ushort)fwVersionArray[1], (ushort)fwVersionArray[2], (ushort)fwVersionArray[3]);
                }
                catch (Exception e)
                {
                    Factory.Logger.Log(e, "Unable to determine cal module file's device type.", LogLevel.Warning);
                    throw;
                }

                progress.CancelToken.ThrowIfCancellationRequested();

                // Verify device type is same (breaks early if module from a different device type is loaded; which is not supported)
                if (deviceTypeFromFile != device.DeviceType)
                {
                    // Break early, trying to load a cal module file from a different device type is not supported
                    Factory.Logger.Log($"{Languages.StringsGeneral.CalUploadDeviceMismatch}\n{Languages.StringsGeneral.Device}: {device.DeviceType.ToString()}\n{Languages.StringsGeneral.File}: {deviceTypeFromFile}", LogLevel.Warning);
                    return false;
                }

                // If the module contains variables from a new firmware version than what is loaded, ask user if they would like to continue loading or abort
                if (fileFwVersion.IsNewerThan(device.Firmware.Version))
                {
                    if (!Factory.Dialogs.AskQuestion(title: "Firmware Mismatch", question: $"{StringsGeneral.CalModuleFirmwareMismatchNotice}\n" +
                    $"Device: {device.Firmware.Version.Major}.{device.Firmware.Version.Minor}.X.X\n" +
                    $"File: {fileFwVersion.Major}.{fileFwVersion.Minor}.X.X\n" +
                    $"{StringsGeneral.FirmwareAllVariablesMayNotBeUpdated}", "OK", "Cancel"))
                    {
                        progress.Cancel();
                    }
                }

                // Starts the device's import phase, which is ended by CalDataImportEnd after the
                // loop.
                device?.CalDataImportBegin();

                progress.CancelToken.ThrowIfCancellationRequested();

                // Main import of cal module variables
                if (progress != null)
                {
                    progress.UpdateMessage("Importing Cal Module Data...");
                    progress.Show();
                    progress.UpdateProgress(0);
                    progress.CloseOnComplete = true;
                }

                // Variable nodes are read from the module's Firmware element. The progress step
                // follows the same 1% or 200-variable rule as the full cal load.
                var nodeList = scFirmware.SelectNodes("Variable");
                var totalNodes = nodeList.Count;
                var n = 0;
                var progressNodeTotal = Math.Max(200, totalNodes / 100); // Only update progress every 1% (or every 200 variables if there are less than 20000)
                var firmware = device.Firmware as IValvarioFirmware;
                foreach (XmlNode?scChildVar in nodeList)
                {
                    // Get the variable and check that we know we have it from the FW definition loaded
                    var ver = scChildVar.Attributes.GetNamedItem("ID").Value;
                    var varId = XMLParser.AttributeToInt(scChildVar, "ID", -1);
                    IVariable? variable = firmware != null ? firmware.FindVariableByID(varId) : null;
                    if ((variable != null) && (variable.ID == varId))
                    {
                        if (variable.SkippedDuringImport)
                        {
                            Factory.Logger.Log($"Skipping import of readonly variable {variable.Label}", LogLevel.Debug);
                        }

                        if (skipIo)
                        {
                            // With skipIo set, input-source and output-assignment variables keep
                            // their current values. The continue moves straight to the next node.
                            if (variable.IsInputSource() || variable.IsOutputAssignment())
                            {
                                Factory.Logger.Log($"Skipping import of IO variable {variable.Label}", LogLevel.Debug);
                                continue;
                            }
                        }

                        // Loads the value with the second argument set to true, which the full cal
                        // load does not pass. DownloadRequired is then cleared as in the full
                        // load.
                        variable.LoadFromCalFile(scChildVar, true);
                        variable.DownloadRequired = false;

                    }
                    else
                    {
                        // IDs that the current definition lacks are logged as errors and the
                        // import carries on.
                        Factory.Logger.Log($"Variable ID {varId} not found in current firmware definition.", LogLevel.Error);
                    }
                    n++;
                    if (n % progressNodeTotal == 0)
                    {
                        progress?.CancelToken.ThrowIfCancellationRequested();
                        progress?.UpdateProgress(n, totalNodes);
                    }
                }

                progress.UpdateProgress(100);
                success = true;
                device.CalDataImportEnd();
            }
            catch (OperationCanceledException)
            {
                success = false;
                Factory.Logger.Log("Import Cal Module operation cancelled.");
            }
            catch (Exception e)
            {
                // Header and other unexpected failures arrive here. The dialog is cancelled and
                // the method returns false.
                progress.Cancel();
                Factory.Logger.Log(e, "Error reading cal module file.", LogLevel.Warning);
                return false;
            }

            return success;
        }

        #endregion

        #region Device Firmware Loading / Saving

        /// <summary>
        /// Cals a device device/firmware definition version from the specified XML file.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public IValvarioDevice ReadValvarioDeviceFirmwareFromXml(DeviceTypes deviceType, IProgressDialog progress,  string fileName, int fwMajor, int fwMinor = -1, int fwRevision = -1, IValvarioDevice device = null)
        {
            // Builds a device, or refits the one passed in, from a firmware definition file. The
            // file's major version must equal fwMajor. A negative fwMinor or fwRevision accepts
            // any value for that part.
            Factory.Logger.Log("Loading " + deviceType.ToString() + " firmware from file: " + fileName, LogLevel.Verbose);
            // A missing file cancels the dialog and throws FileNotFoundException to the caller
            // rather than returning null.
            if (!File.Exists(fileName))
            {
                progress.Cancel();
                Factory.Logger.Log("Device firmware file does not exits: " + fileName, LogLevel.Error);
                throw new FileNotFoundException("Firmware definition file not found!", fileName);
            }

            var isRawXml = IsXmlFile(fileName);
            Stream? stream = null;
            if (isRawXml == false)
            {
                Factory.Logger.Log("Reading Mdef file...");
                // Zipped definitions are found by the "mdef_" entry prefix.
                stream = FileHandler.ExtractStreamFromZip(fileName, "mdef_");
            }
            else
            {
                var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                stream = fs;
            }

            if (stream == null)
            {
                Factory.Logger.Log("Failed to load Mdef stream.", LogLevel.Verbose);
                return null;
            }

            // The stream is rewound in case it was handed over at its end rather than at the
            // start.
            stream.Position = 0; // Set the reader back to the start before trying to parse it
            var cDoc = new XmlDocument(); //Create an XML document object
            XmlNode? root = null;
            try
            {
                cDoc.Load(stream); // Load the XML document from the stream
            }
            catch (Exception e)
            {
                Factory.Logger.Log(e, Errors.FirmwareLoadFailed, LogLevel.Warning);
                stream?.Close();
                stream?.Dispose();
                // Unparseable XML closes the stream and throws FileFormatException to the caller.
                throw new FileFormatException();
            }

            root = cDoc.SelectSingleNode("ValvarioFirmwareDefinition");
            // A passed-in device of another type is rejected with null before its firmware is
            // touched.
            if ((device != null) && deviceType != device.DeviceType)
            {
                Factory.Logger.Log(Errors.FirmwareDeviceMismatch, LogLevel.Error);
                return null;
            }

            // Load new device from firmware file
            try
            {
                progress.CancelToken.ThrowIfCancellationRequested();

                // Read Device/Firmware Information from File
                var scDevice = root.SelectSingleNode("Device");
                // The Device node's ID must equal the requested DeviceTypes value, or null is
                // returned. Revision defaults to 1 when absent and is used only when a new device
                // is created.
                var id = int.Parse(scDevice.Attributes.GetNamedItem("ID").Value);
                uint rev = (uint)XMLParser.AttributeToInt(scDevice, "Revision", 1);
                string? name = scDevice.Attributes.GetNamedItem("Name").Value;
                string? type = scDevice.Attributes.GetNamedItem("Type").Value;
                string? comms = scDevice.Attributes.GetNamedItem("Comms").Value;

                // if device type casts correctly then create a new/update existing
                if (id == (int)deviceType)
                {
                    if (device == null)
                    {
                        device = Factory.CreateDevice(deviceType, (int)rev);
                    }

                    // Remove old firmware
                    device.Firmware = null;
                }
                else
                {
                    return null;
                }

                // Read firmware information
                var scFirmware = scDevice.SelectSingleNode("Firmware");
                var versionString = scFirmware.Attributes.GetNamedItem("Version").Value;
                var userStreamsString = scFirmware.Attributes.GetNamedItem("UserCANStreams")?.Value;

                var version = versionString.SplitToIntArray('.');

                int major = 0;
                var minor = 0;
                var build = 0;
                var revision = 0;
                var userStreams = 0;
                if (userStreamsString != null)
                {
                    userStreams = int.Parse(userStreamsString);
                }
                var isBeta = false;
                var match = false; // true if this firmware definition matches what we are trying to load
                if (version.Length == 4)
                {
                    major = version[0];
                    minor = version[1];
                    build = version[2];
                    revision = version[3];
                    if (major == fwMajor)
                    {
                        var minorMatch = false;
                        if (fwMinor < 0) { minorMatch = true; }
                        else if (minor == fwMinor) { minorMatch = true; }

                        var revisionMatch = false;
                        if (fwRevision < 0) { revisionMatch = true; }
                        else if (build == fwRevision) { revisionMatch = true; }
                        if (minorMatch && revisionMatch)
                        {
                            match = true;
                        }
                    }
                }

                if (match == false)
                {
                    Factory.Logger.Log(Errors.FirmwareDefinitionMismatch, LogLevel.Warning);
                    stream.Close();
                    stream.Dispose();
                    return null;
                }

                progress.CancelToken.ThrowIfCancellationRequested();


                // Create device firmware definition blank loaded with device constants
                // These flashing blocks will be replaced by the ones we just read from file
                var firmware = Factory.CreateValvarioFirmware(device, major, minor, build, revision, isBeta);
                device.Firmware = firmware;

                // EnumLists, Variables, Runtimes and Navigation are read without null checks.
                // CANFrames and ErrorCodes are optional and are skipped when absent.
                var scEnumLists = scFirmware.SelectSingleNode("EnumLists");
                var enumListNodes = scEnumLists.SelectNodes("EnumList");

                var scVariables = scFirmware.SelectSingleNode("Variables");
                var variableNodes = scVariables.SelectNodes("Variable");

                var scRuntimes = scFirmware.SelectSingleNode("Runtimes");
                var runtimeNodes = scRuntimes.SelectNodes("Runtime");

                var scNavigation = scFirmware.SelectSingleNode("Navigation");
                var navNodes = scNavigation.SelectNodes("NavTreeItem");

                var scCanFrames = scFirmware.SelectSingleNode("CANFrames");
                XmlNodeList? canFrameNodes = null;
                if (scCanFrames != null)
                {
                    canFrameNodes = scCanFrames.SelectNodes("CANFrame");
                }

                var scErrorCodes = scFirmware.SelectSingleNode("ErrorCodes");
                XmlNodeList? errorCodeNodes = null;
                if (scErrorCodes != null)
                {
                    errorCodeNodes = scErrorCodes.SelectNodes("ErrorCode");
                }

                // The total covers every section so the bar advances smoothly across all of them.
                // nodeProgress accumulates across sections rather than restarting.
                var totalNodes = 0;
                var nodeProgress = 0;
                totalNodes += enumListNodes.Count;
                totalNodes += variableNodes.Count;
                totalNodes += runtimeNodes.Count;
                totalNodes += navNodes.Count;
                if (canFrameNodes != null)
                {
                    totalNodes += canFrameNodes.Count;
                }
                if (errorCodeNodes != null)
                {
                    totalNodes += errorCodeNodes.Count;
                }

                progress.UpdateMessage("Loading Device Firmware Definition...");
                progress.UpdateProgress(0);
                progress.CancelToken.ThrowIfCancellationRequested();

                // Every 1% we will update the progress
                var progressNodeTotal = Math.Max(200, totalNodes / 100);

                // Load EnumLists
                firmware?.EnumLists?.ClearEnumLists();
                foreach (XmlNode node in enumListNodes)
                {
                    var enumList = Factory.CreateEnumList(firmware, node);
                    if (enumList != null)
                    {
                        firmware?.EnumLists?.AddEnumList(enumList);

                        // Special case for the WriteableRuntimes enum list, if we have one
                        if (enumList?.Key == "WriteableRuntimes")
                        {
                            firmware.WriteableRuntimesListId = enumList.ID;
                        }

                        // Only enum lists that were created are counted, so a node the factory
                        // rejects does not move the bar.
                        nodeProgress += 1;
                        if (nodeProgress % progressNodeTotal == 0)
                        {
                            progress.UpdateProgress(nodeProgress, totalNodes);
                        }
                    }
                }
                progress.CancelToken.ThrowIfCancellationRequested();
                progress.UpdateProgress(nodeProgress, totalNodes);

                // Load runtimes
                firmware?.Runtimes?.ClearRuntimes();
                foreach (XmlNode node in runtimeNodes)
                {
                    var runtime = Factory.CreateRuntime(firmware, node);
                    firmware?.Runtimes?.AddRuntime(runtime);

                    nodeProgress += 1;
                    if (nodeProgress % progressNodeTotal == 0)
                    {
                        progress.UpdateProgress(nodeProgress, totalNodes);
                    }
                }
                progress.CancelToken.ThrowIfCancellationRequested();
                progress.UpdateProgress(nodeProgress, totalNodes);

                // Load device/firmware variables
                firmware.Variables.Clear();
                foreach (XmlNode node in variableNodes)
                {
                    // Determine type
                    var datType = XMLParser.AttributeToEnum<VariableTypes>(node, "DataType", VariableTypes.None);
                    if (datType != VariableTypes.None)
                    {
                        IVariable variable = null;
                        // A variable that fails to build is logged and dropped without stopping
                        // the load, but its node still counts toward progress.
                        try
                        {
                            variable = Factory.CreateVariable(firmware, node, datType);
                        }
                        catch (Exception e)
                        {
                            Factory.Logger.Log(e);
                        }

                        if (variable != null)
                        {
                            firmware.Variables.Add(variable);
                        }

                        nodeProgress += 1;
                        if (nodeProgress % progressNodeTotal == 0)
                        {
                            progress.UpdateProgress(nodeProgress, totalNodes);
                        }
                    }
                }
                progress.CancelToken.ThrowIfCancellationRequested();
                progress.UpdateProgress(nodeProgress, totalNodes);

                // Load CAN
                firmware.CANFrames.Clear();
                if (canFrameNodes != null)
                {
                    foreach (XmlNode node in canFrameNodes)
                    {
                        CanFrame? canFrame = null;
                        // A CAN frame that fails to build is logged at verbose level and left out.
                        // The remaining frames still load.
                        try
                        {
                            canFrame = Factory.CreateCANFrame(firmware, node);
                        }
                        catch (Exception e)
                        {
                            Factory.Logger.Log(e, "Failed to load CAN Frame", LogLevel.Verbose);
                        }
                        if (canFrame != null)
                        {
                            firmware.CANFrames.Add(canFrame);
                        }

                        nodeProgress += 1;
                        if (nodeProgress % progressNodeTotal == 0)
                        {
                            progress.UpdateProgress(nodeProgress, totalNodes);
                        }
                    }
                }
                progress.CancelToken.ThrowIfCancellationRequested();
                progress.UpdateProgress(nodeProgress, totalNodes);

                // Load Navigation Tree
                firmware.NavigationTree.Clear();
                foreach (XmlNode node in navNodes)
                {
                    var item = Factory.CreateTuningNavTreeItem(firmware, node);
                    firmware.NavigationTree.Add(item);

                    nodeProgress += 1;
                    if (nodeProgress % progressNodeTotal == 0)
                    {
                        progress.UpdateProgress(nodeProgress, totalNodes);
                    }
                }
                progress.CancelToken.ThrowIfCancellationRequested();

                // Load error codes
                firmware.ErrorCodes.Clear();
                if (errorCodeNodes != null)
                {
                    foreach (XmlNode node in errorCodeNodes)
                    {
                        // Error codes build directly from their nodes. The enumerations derived
                        // from them are created only when an ErrorCodes section exists.
                        var item = new ErrorCode(node);
                        firmware.ErrorCodes.Add(item);

                        nodeProgress += 1;
                        if (nodeProgress % progressNodeTotal == 0)
                        {
                            progress.UpdateProgress(nodeProgress, totalNodes);
                        }
                    }
                    firmware.CreateErrorCodeEnumerations();
                }

                // Refresh all exported (public) dependencies so IO can remap variables to other variables.
                foreach (var runtime in firmware?.Runtimes?.Runtimes)
                {
                    runtime.RefreshDependencies();
                }
                foreach (var variable in firmware?.Variables)
                {
                    variable.RefreshDependencies();
                }

                progress.UpdateProgress(nodeProgress, totalNodes); 
            }
            catch (OperationCanceledException)
            {
                // Cancellation turns the result into null, while the stream is still released in
                // the finally block.
                device = null;
            }
            catch (Exception e)
            {
                device = null;
                // Any other failure is logged and also yields null rather than an exception,
                // unlike the missing-file and bad-XML cases above.
                Factory.Logger.Log(e, Errors.FirmwareLoadFailed);
            }
            finally
            {
                // Releases the stream on every path out of the try, including the early null
                // returns inside it.
                stream?.Close();
                stream?.Dispose();
            }

            if (device != null)
            {
                Factory.Logger.Log(deviceType.ToString() + " " + Errors.FirmwareLoadSuccess, LogLevel.Success);
            }

            return device;
        }

        /// <summary>
        /// Writes a Valvario firmware definition to disk
        /// </summary>
        /// <param name="device"></param>
        public bool WriteValvarioDeviceFirmwareToXml(IValvarioDevice device, bool writeUnits = false)
        {
            // Writes the device's firmware definition to the application folder, using the same
            // path pattern ReadCalSettingsFromXML builds. For firmware 2.0 this is
            // device\<RootPath>\fw_<Abbreviation>_2.0.mdef, and an existing file is overwritten.
            if (device == null)
            {
                return false;
            }

            // Only valvario firmware types supported for now
            if (device.Firmware is not IValvarioFirmware firmware)
            {
                return false;
            }

            var success = false;
            var fileName = $@"{System.AppDomain.CurrentDomain.BaseDirectory}\device\{device.RootPath}\fw_{device.Abbreviation}_{firmware.Version.Major}.{firmware.Version.Minor}.mdef";

            // Open stream
            XmlWriterSettings settings = new()  {Indent = true,  CloseOutput = true, Async = true};
            XmlWriter writer = XmlWriter.Create(fileName, settings);
            writer.WriteStartDocument();
            writer.WriteStartElement("ValvarioFirmwareDefinition");
            // Unlike the cal files, this timestamp uses local time and the current culture's
            // default format.
            writer.WriteAttributeString("CreationDate", DateTime.Now.ToString());

            writer.WriteStartElement("Device");
            writer.WriteAttributeString("ID", device.ID.ToString());
            writer.WriteAttributeString("Name", device.Name);
            writer.WriteAttributeString("Type", device.DeviceType.ToString());
            writer.WriteAttributeString("Comms", device.ConnectionType.ToString());
            // if firmware was downloaded then insert it into device[name]
            if (firmware != null)
            {
                writer.WriteStartElement("Firmware");
                writer.WriteAttributeString("Version", firmware.VersionString); //[Major.Minor.x.x]
                // These counts are written for reference. ReadValvarioDeviceFirmwareFromXml counts
                // the child nodes itself and does not read them.
                writer.WriteAttributeString("Units", firmware.Units.UnitsList.Count.ToString()); //Override current variables count, with present count.
                writer.WriteAttributeString("EnumLists", firmware.EnumLists.Count.ToString()); //Override current variables count, with present count.
                writer.WriteAttributeString("Runtimes", firmware.Runtimes.Count.ToString()); //Override current criteria count, with present count.
                writer.WriteAttributeString("Variables", firmware.Variables.Count.ToString()); //Override current variables count, with present count.

                // Sections are written as Navigation, EnumLists, optional Units, Variables,
                // CANFrames, then Runtimes. The reader selects each one by name, so their order
                // does not matter to it.
                writer.WriteStartElement("Navigation");
                foreach (INavTreeItem navItem in firmware?.NavigationTree)
                {
                    navItem.WriteSelfToXML(ref writer);
                }
                writer.WriteEndElement();

                writer.WriteStartElement("EnumLists");
                foreach (var enumList in firmware?.EnumLists?.EnumLists)
                {
                    enumList.WriteSelfToXML(ref writer);
                }
                writer.WriteEndElement();

                // At least for firmware version <= 2.3, some maps used overlapping variable IDs for units, so we will have to save units separately
                // so that they can be reassigned a new ID. This is only necessary if the variables are changed so we can keep the original
                // unit ID for variables that did not change. 
                if (writeUnits)
                {
                    // Units are written only on request, through the firmware's Units object,
                    // which writes its own section.
                    firmware?.Units.WriteSelfToXML(ref writer);
                }

                writer.WriteStartElement("Variables");
                foreach (IVariable variable in firmware?.Variables)
                {
                    variable.WriteSelfToXML(ref writer);
                }
                writer.WriteEndElement();

                writer.WriteStartElement("CANFrames");
                foreach (var frame in firmware?.CANFrames)
                {
                    frame.WriteSelfToXML(ref writer);
                }
                writer.WriteEndElement();

                writer.WriteStartElement("Runtimes");
                foreach (var runtime in firmware?.Runtimes?.Runtimes)
                {
                    runtime.WriteSelfToXML(ref writer);
                }
                writer.WriteEndElement();

                // Firmware
                writer.WriteEndElement();
            }
            
            writer.WriteEndElement();//Device
            writer.WriteEndElement();//ValvarioFirmwareDefinition
            writer.WriteEndDocument();
            // Closing flushes everything to disk and closes the file. Exceptions from any step
            // propagate to the caller.
            writer.Close();
            success = true;

            return success;
        }

        #endregion

        #region Layouts

        /// <summary>
        /// Reads a logging layout from the specified XML file
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        /// <exception cref="FileNotFoundException"></exception>
        public LoggingLayout ReadLoggingLayoutFromXML(string filePath)
        {
            // A null or missing path throws FileNotFoundException. XML and factory errors also
            // propagate, since nothing here catches them.
            if (filePath == null || !File.Exists(filePath))
            {
                throw new FileNotFoundException();
            }
            LoggingLayout layout = null;

            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // Now, we will create an XML document from the stream, constructed from file
                var cDoc = new XmlDocument();
                cDoc.Load(stream);

                // Get the root ValvarioLoggingLayout node (there should only be one)
                var node = cDoc.SelectSingleNode("ValvarioLoggingLayout");
                if (node == null)
                {
                    // A file without a ValvarioLoggingLayout root is rejected with an exception
                    // rather than a null result.
                    throw new Exception("Logging layout does not contain a layout description.");
                }

                // Create the layout from the XML we just loaded
                layout = Factory.CreateLoggingLayout(node);
            }
            return layout;
        }

        /// <summary>
        /// Writes a logging layout to the specified XML file
        /// </summary>
        /// <param name="layout"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool WriteLoggingLayoutToXML(LoggingLayout layout, string filePath)
        {
            // A null layout returns false before the path is logged or touched.
            if (layout == null)
            {
                return false;
            }
            var success = false;
            Factory.Logger.Log("Writing logging layout to file: " + filePath);

            XmlWriter writer = null;
            try
            {
                // Open or create the asset
                XmlWriterSettings settings = new()
                {
                    Indent = true,
                    CloseOutput = true,
                    Async = true
                };
                // Creates or overwrites the file. The layout writes its own root element between
                // the document start and end.
                writer = XmlWriter.Create(filePath, settings);
                writer.WriteStartDocument();
                layout.WriteSelfToXML(ref writer);
                writer.WriteEndDocument();
                writer.Close();
                success = true;

            }
            catch (Exception e)
            {
                // Write failures are logged and returned as false. The writer is still disposed in
                // the finally block.
                Factory.Logger.Log(e, LogLevel.Error);
                return false;
            }
            finally
            {
                writer?.Dispose();
            }

            Factory.Logger.Log("Logging layout writen to file.", LogLevel.Success);
            return success;
        }

        /// <summary>
        /// Unlike the logging-layout reader, this never throws. A missing file, a missing root or
        /// any load error is logged and gives null.
        /// </summary>
        public GaugesLayout ReadGaugeLayoutFromXML(string filePath)
        {
            if (filePath == null || !File.Exists(filePath))
            {
                Factory.Logger.Log("Layout file does not exist", LogLevel.Error);
                return null;
            }

            GaugesLayout layout = null;
            try
            {
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // Now, we will create an XML document from the stream, constructed from file
                    var cDoc = new XmlDocument();
                    cDoc.Load(stream);

                    // Get the root ValvarioGaugeLayout node (there should only be one)
                    var node = cDoc.SelectSingleNode("ValvarioGaugeLayout");
                    // A missing ValvarioGaugeLayout root is logged and leaves the result null.
                    if (node == null)
                    {
                        Factory.Logger.Log("Gauge layout does not contain a layout description.", LogLevel.Error);
                    }
                    else
                    {

                        // Create the layout from the XML we just loaded
                        layout = Factory.CreateGaugesLayout(node);
                    }
                }
            }
            catch (Exception e)
            {
                Factory.Logger.Log(e, LogLevel.Error);
                layout = null;
            }
            return layout;
        }

        /// <summary>
        /// Writes a layout to the specified XML file
        /// </summary>
        /// <param name="layout"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool WriteGaugeLayoutToXML(GaugesLayout layout, string filePath)
        {
            var success = false;

            // A null layout returns false without logging.
            if (layout == null)
            {
                return false;
            }

            Factory.Logger.Log("Writing Gauge Layout to file: " + filePath);

            XmlWriter writer = null;
            try
            {
                // Open or create the asset
                XmlWriterSettings settings = new XmlWriterSettings() { Indent = true, CloseOutput = true, Async = true };
                // Creates or overwrites the target file. CloseOutput true makes closing the writer
                // close the file.
                writer = XmlWriter.Create(filePath, settings);
                writer.WriteStartDocument();
                layout.WriteSelfToXML(ref writer);
                writer.WriteEndDocument();
                writer.Close();
                success = true;

            }
            catch (Exception e)
            {
                Factory.Logger.Log(e, "Error writing Gauge Layout to file");
                // Write errors are logged and then rethrown to the caller, so false is returned
                // only for a null layout.
                throw;
            }
            finally
            {
                writer?.Dispose();
            }

            if (success)
            {
                Factory.Logger.Log("Gauge Layout written to file.", LogLevel.Success);
            }
            return success;
        }

        #endregion

        #region User Device
        /// <summary>
        /// Writes a User Device device description to disk
        /// </summary>
        /// <param name="userDevice"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool WriteUserDeviceToXML(UserDevice userDevice, string filePath)
        {
            // Follows the same pattern as the gauge-layout writer. The object writes its own root,
            // errors are logged and rethrown, and the success message appears only after a
            // completed write.
            var success = false;

            if (userDevice == null)
            {
                return false;
            }

            Factory.Logger.Log("Writing User Device \"" + userDevice.Name + "\" to file: " + filePath);

            XmlWriter writer = null;
            try
            {
                // Open or create the asset
                XmlWriterSettings settings = new XmlWriterSettings() { Indent = true, CloseOutput = true, Async = true };
                writer = XmlWriter.Create(filePath, settings);
                writer.WriteStartDocument();
                // The user device writes its own root element, and this method supplies only the
                // document start and end.
                userDevice.WriteSelfToXML(ref writer);
                writer.WriteEndDocument();
                writer.Close();
                success = true;
            }
            catch (Exception e)
            {
                Factory.Logger.Log(e, "Error writing User Device to file");
                throw;
            }
            finally
            {
                writer?.Dispose();
            }

            if (success)
            {
                Factory.Logger.Log("User Device \"" + userDevice.Name + "\" written to file.", LogLevel.Success);
            }

            return success;
        }



        #endregion User Device

        #region Log Meta Data

        /// <summary>
        /// Reads log metadata from a ValvarioLogMetaData root with a MetaData child. A null stream
        /// gives null, a missing node leaves the default object, and a load error is logged and
        /// gives null.
        /// </summary>
        public LogFileMetaData ReadLogMetaDataFromXmlStream(Stream xmlStream)
        {
            if (xmlStream == null)
            {
                return null;
            }
            Factory.Logger.Log("Reading log meta data from file...");

            var data = new LogFileMetaData();
            var cDoc = new XmlDocument(); //Create an XML document object
            try
            {
                cDoc.Load(xmlStream); // Load the XML log document from file
                var node = cDoc?.SelectSingleNode("ValvarioLogMetaData");
                var xML = node?.SelectSingleNode("MetaData");
                if (xML != null)
                {
                    // The node is passed by reference as the loader's signature requires.
                    data?.LoadFromXml(ref xML);
                }
            }
            catch (Exception e)
            {
                Factory.Logger.Log(e, "Error reading log meta data from file.");
                data = null;
            }
            return data;
        }

        /// <summary>
        /// Builds log metadata XML in a MemoryStream that stays open after the writer closes. It is
        /// returned at its end position, so the caller must rewind before reading it or adding it
        /// to an archive.
        /// </summary>
        public Stream WriteLogMetaXmlStream(LogFileMetaData metaData)
        {
            if (metaData == null)
            {
                return null;
            }
            // Using XmlWriter to use less memory than XmlDocument
            XmlWriterSettings settings = new();
            settings.Indent = true;
            settings.CloseOutput = false;
            settings.Async = true;

            MemoryStream? stream = new();
            XmlWriter writer = XmlWriter.Create(stream, settings);
            writer.WriteStartDocument();
            writer.WriteStartElement("ValvarioLogMetaData");
            // The metadata writes its own MetaData element inside the ValvarioLogMetaData root
            // that ReadLogMetaDataFromXmlStream expects.
            metaData.WriteSelfToXML(ref writer);
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();
            writer.Dispose();
            return stream;
        }

        #endregion Log Meta Data

        #region CAN Network

        /// <summary>
        /// Writes a CAN network description to the given path, creating or overwriting the file.
        /// Write errors are logged and returned as false, and the writer is disposed in every case.
        /// </summary>
        public bool WriteCanNetworkToXML(ICanNetwork network, string filePath)
        {
            var success = false;

            if (network == null)
            {
                return false;
            }

            Factory.Logger.Log("Writing CAN Network to file: " + filePath);

            XmlWriter writer = null;
            try
            {
                // Open or create the asset
                XmlWriterSettings settings = new XmlWriterSettings() { Indent = true, CloseOutput = true, Async = true };
                writer = XmlWriter.Create(filePath, settings);
                writer.WriteStartDocument();
                // The network writes its own root element. ReadCanNetworkFromXML expects that root
                // to be named CanNetwork.
                network.WriteSelfToXML(ref writer);
                writer.WriteEndDocument();
                writer.Close();
                success = true;

            }
            catch (Exception e)
            {
                success = false;
                Factory.Logger.Log(e, LogLevel.Error);
            }
            finally
            {
                writer?.Dispose();
            }

            Factory.Logger.Log("CAN Network writen to file.", LogLevel.Success);
            return success;
        }

        /// <summary>
        /// Reads a CAN Network description from the specified XML file
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        /// <exception cref="FileNotFoundException"></exception>
        public ICanNetwork ReadCanNetworkFromXML(string filePath)
        {
            // A null or missing path throws FileNotFoundException. Parse and factory errors
            // propagate to the caller.
            if (filePath == null || !File.Exists(filePath))
            {
                throw new FileNotFoundException();
            }
            ICanNetwork network = null;

            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // Now, we will create an XML document from the stream, constructed from file
                var cDoc = new XmlDocument();
                cDoc.Load(stream);

                // Get the root CanNetwork node (there should only be one)
                var node = cDoc.SelectSingleNode("CanNetwork");
                // A file without a CanNetwork root is rejected with an exception.
                if (node == null)
                {
                    throw new Exception("File does not contain a CAN Network description.");
                }

                // Create the network from the XML we just loaded
                network = Factory.CreateCanNetwork(node);
            }
            return network;
        }

        #endregion

        /// <summary>
        /// Decides whether a file is raw XML or should be treated as a zip. It is called by every
        /// reader that accepts both forms, and a missing file makes File.Open throw.
        /// </summary>
        public static bool IsXmlFile(string filePath)
        {
            var isRawXml = false;
            using (var f = File.Open(filePath, FileMode.Open, FileAccess.Read))
            {
                var header = new Byte[32];
                // Reads at most 32 bytes. An empty file gives readCount 0 and counts as not XML.
                var readCount = f.Read(header, 0, 32);
                // The whole 32-byte buffer is decoded. A short file leaves trailing zero bytes,
                // which decode to null characters and do not affect the search.
                var headerText = UTF8Encoding.UTF8.GetString(header);
                // The declaration must appear within the first 32 bytes. A file starting with
                // "<?xml version=" returns true, while a zip starting with the "PK" signature, or
                // XML without a declaration, returns false.
                if ((readCount > 0) && (headerText.Contains("<?xml version=")))
                {
                    Factory.Logger.Log("File is raw XML.", LogLevel.Debug);
                    isRawXml = true;
                }
            }
            return isRawXml;
        }
    }
}
