/*
 * A single shared instance registers the application's file kinds (calibration, logs, layouts, CAN
 * traces, scripts, tables) and runs the open, save, import, export and close flows for them. Most
 * flows follow one path: get a path from an IFileType (a passed path or its dialog), normalise and
 * resolve it, raise the static FileOpeningEvent, do the work through XMLHandler, LogFileHandler or
 * a trace handler under a progress dialog, then raise FileOpenedEvent or FileSavedEvent and update
 * the AppConfig working file. Cal and log work runs through Factory.Task.Run and finishes in an
 * Await continuation, while layout and CAN network loads run on the dispatcher and are waited for.
 * InitFileTypes must run before any flow, because the IFileType properties are only assigned
 * there. The zip helpers at the end read and write the password-protected archives that log files
 * may be stored in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ionic.Zip;
using CyreZa.Core.Components.Files;
using Valvario.Common;

namespace CyreZa.Core
{
    /// <summary>
    /// Implements IFileManager through one shared instance; all state is the registered file types,
    /// the captured controller and the startup flag.
    /// </summary>
    public class FileHandler : IFileManager
    {
        /// <summary>
        /// Entry-name keys matched against zip entry names: OpenLogFile uses ValvarioPcLogKey for
        /// the log data entry and ValvarioMetaKey for its metadata, and ValvarioEncExtension in an
        /// entry name marks it as needing a caller-supplied password.
        /// </summary>
        public const string ValvarioMdefKey = "mdef_";
        public const string ValvarioCalKey = "Cal_";
        public const string ValvarioCalModuleKey = "CalModule_";
        public const string ValvarioPcLogKey = "PcLog_";
        public const string ValvarioDevLogKey = "DevLog_";
        public const string ValvarioEncExtension = ".enc";
        public const string ValvarioMetaKey = "_metadata";

        /// <summary>
        /// Not used as a password directly: GetZipPassword shifts its bytes before the archive
        /// reader gets it.
        /// </summary>
        private const string ValvarioFilePassword = "<zip-password>";


        /// <summary>
        /// Captured once in the constructor and never reassigned; most flows read CurrentDevice
        /// through this field rather than through Factory.
        /// </summary>
        private ApplicationController _appController;
        /// <summary>
        /// Created when the class is first used; with the constructor private this is the only
        /// instance, reached through GetFileHandler.
        /// </summary>
        private static readonly FileHandler _instance = new FileHandler();

        /// <summary>
        /// Set by RunStartupArgs so the command-line file is handled at most once.
        /// </summary>
        private bool _startupComplete;

        /// <summary>
        /// Returns the same instance on every call.
        /// </summary>
        public static FileHandler GetFileHandler => _instance;

        /// <summary>
        /// Catch-all type with extension "*", registered last in InitFileTypes so
        /// GetFileTypeByExtension can fall back to it.
        /// </summary>
        public IFileType DefaultFile { get; private set; }

        public IFileType CalFile { get; private set; }

        public IFileType LogFile { get; private set; }

        public IFileType LogAutoSave { get; private set; }

        public IFileType ValvarioTableFile { get; private set; }

        public IFileType ValvarioCalModuleFile { get; private set; }
        /// <summary>
        /// No shown code assigns this property, so it stays null unless set elsewhere.
        /// </summary>
        public IFileType IPCCalFile { get; private set; }

        public IFileType CSVLogFile { get; private set; }

        public IFileType LoggingLayoutFile { get; private set; }

        public IFileType GaugeLayoutFile { get; private set; }
        public IFileType UserDeviceFile { get; private set; }

        public IFileType CanNetworkFile { get; private set; }

        public IFileType ValvarioCanTraceFile { get; private set; }
        public IFileType PeakCanTraceFile { get; private set; }
        public IFileType KvaserCanTraceFile { get; private set; }

        public IFileType MicrochipCanTraceFile { get; private set; }

        public IFileType GenericCanTraceFile { get; private set; }

        public IFileType MecScriptFile { get; private set; }
        public IFileType CompiledScriptBinaryFile { get; private set; }

        public IFileType CanStreamFile { get; private set; }


        /// <summary>
        /// Static events, so subscribers do not need the instance; the sender is the IFileType
        /// involved, except FileClosedEvent, which CloseCalFile raises with a null sender.
        /// </summary>
        public static event EventHandler<FileEventArgs> FileOpeningEvent;
        public static event EventHandler<FileEventArgs> FileOpenedEvent;
        public static event EventHandler<FileEventArgs> FileSavedEvent;
        public static event EventHandler<FileEventArgs> FileClosedEvent;

        /// <summary>
        /// Registration order matters: GetFileTypeByExtension takes the first match, so earlier
        /// entries win when extensions overlap.
        /// </summary>
        public List<IFileType> FileTypes = new List<IFileType>();

        private FileHandler()
        {
            // Factory.AppController must already be set when the class is first touched, or this
            // field stays null and flows that dereference it fail.
            _appController = Factory.AppController;
        }

        /// <summary>
        /// Rebuilds the registry: clears the list, then creates each type through Factory, stores
        /// it in its property and appends it in the same expression. Calling again replaces every
        /// property with a new instance, so IFileType references kept elsewhere keep their old
        /// paths and dialog state.
        /// </summary>
        public void InitFileTypes()
        {
            // Clearing first keeps a second call from adding duplicate entries.
            FileTypes?.Clear();

            // One Cal File type covers several extensions in a comma-separated list;
            // CheckForExtensionMatch splits on commas and trims each entry.
            string calFileExtensionsList = "mtc, tm16, mvic, updm4, mcf";

            // Default directories are built by joining the documents path and a subfolder with a
            // literal backslash.
            FileTypes?.Add(CalFile = Factory.CreateFileType(FileClasses.CalFile, "Cal File",
                                calFileExtensionsList,
                                "CalFile", AppFilePaths.MyDocumentsCyreZaPath + "\\" + AppFilePaths.DirectoryCalFiles));

            FileTypes?.Add(LogFile = Factory.CreateFileType(FileClasses.LogFile, "Log File", "mlf", "LogFile",
                                AppFilePaths.MyDocumentsCyreZaPath + "\\" + AppFilePaths.DirectoryLogFiles));

            // Shares the log class and extension with Log File but keeps its own directory, which
            // AutoSaveLogFile checks and may replace.
            FileTypes?.Add(LogAutoSave = Factory.CreateFileType(FileClasses.LogFile, "Log Auto Save", "mlf", "LogAutoSave",
                                AppFilePaths.MyDocumentsCyreZaPath + "\\" + AppFilePaths.DirectoryLogAutoSave));

            FileTypes?.Add(ValvarioTableFile = Factory.CreateFileType(FileClasses.TableFile, "Table File", "mtf", "TableFile",
                                    AppFilePaths.MyDocumentsCyreZaPath + "\\" + AppFilePaths.DirectoryTables));

            FileTypes?.Add(ValvarioCalModuleFile = Factory.CreateFileType(FileClasses.CalModule, "Cal Module File", "mcm", "CalModuleFile",
                                    AppFilePaths.MyDocumentsCyreZaPath + "\\" + AppFilePaths.DirectoryCalModules));

            FileTypes?.Add(CSVLogFile = Factory.CreateFileType(FileClasses.LogFile, "CSV Log File", "csv", "CSVLogFile"));

            FileTypes?.Add(LoggingLayoutFile = Factory.CreateFileType(FileClasses.LogLayoutFile, "Logging Layout File", "llf", "LogLayoutFile",
                                AppFilePaths.MyDocumentsCyreZaPath + "\\" + AppFilePaths.DirectoryLoggingLayouts));

            FileTypes?.Add(GaugeLayoutFile = Factory.CreateFileType(FileClasses.GaugeLayoutFile, "Gauge Layout File", "glf", "GaugeLayoutFile",
                                AppFilePaths.MyDocumentsCyreZaPath + "\\" + AppFilePaths.DirectoryGaugeLayouts));

            FileTypes?.Add(UserDeviceFile = Factory.CreateFileType(FileClasses.UserDevices, "User Device File", "mdv", "UserDeviceFile",
                                AppFilePaths.MyDocumentsCyreZaPath + "\\" + AppFilePaths.DirectoryUserDevices));

            FileTypes?.Add(CanNetworkFile = Factory.CreateFileType(FileClasses.CanNetwork, "CAN Network File", "mcn", "CanNetwork"));

            // Several trace types have extensions that are substrings of, or equal to, one
            // another, so lookup by extension resolves to whichever is registered first;
            // OpenCanLogFile avoids this by receiving the type itself.
            FileTypes?.Add(ValvarioCanTraceFile = Factory.CreateFileType(FileClasses.CanLogValvario, "Valvario CAN Trace", "mtrc", "ValvarioTraceFile"));
            FileTypes?.Add(PeakCanTraceFile = Factory.CreateFileType(FileClasses.CanLogPeak, "PEAK CAN Trace", "trc", "PeakTraceFile"));
            FileTypes?.Add(KvaserCanTraceFile = Factory.CreateFileType(FileClasses.CanLogKvaser, "Kvaser CAN Trace", "can", "KvaserTraceFile"));
            // Same letters as the Kvaser extension but upper case; both the substring search and
            // CheckForExtensionMatch compare case-sensitively.
            FileTypes?.Add(MicrochipCanTraceFile = Factory.CreateFileType(FileClasses.CanLogMicrochip, "Microchip CAN Trace", "CAN", "MicrochipTraceFile"));
            FileTypes?.Add(GenericCanTraceFile = Factory.CreateFileType(FileClasses.CanLogGeneric, "Generic CAN Trace", "trc", "GenericTraceFile"));

            FileTypes?.Add(MecScriptFile = Factory.CreateFileType(FileClasses.MecScript, "MecScript", "mec", "MecScript"));
            // Shares the MecScript class with the source script type and differs only in label,
            // extension and key.
            FileTypes?.Add(CompiledScriptBinaryFile = Factory.CreateFileType(FileClasses.MecScript, "MecScript Compiled Binary", "mbin", "MecScriptBinary"));

            FileTypes?.Add(CanStreamFile = Factory.CreateFileType(FileClasses.CanStreamFile, "CAN Stream", "csf", "CanStreamFile",
                                AppFilePaths.MyDocumentsCyreZaPath + "\\" + AppFilePaths.DirectoryCanStreams));
            
            // Must stay last: only reached as the fallback when no other type's extension contains
            // the requested text.
            FileTypes?.Add(DefaultFile = Factory.CreateFileType(FileClasses.Unknown, "Default File", "*", "DefaultFile"));
        }


        /// <summary>
        /// Exceptions are logged and swallowed, so the returned task completes normally even when
        /// the write fails and callers cannot tell from the task.
        /// </summary>
        public async Task WriteTextToFileAsync(string text, string path, bool append = false)
        {
            try
            {
                // Normalising before resolving lets a mixed-slash or padded path reach GetFullPath
                // in the platform's own form.
                path = NormalisePath(path);
                path = ResolvePath(path);

                // The key given to AsyncAwaiter includes the resolved absolute path, so calls
                // naming the same file through relative or differently slashed forms produce the
                // same key.
                await AsyncAwaiter.AwaitAsync($"FileHandler{path}", () => Factory.Task.Run(() =>
                {
                    // FileMode.Create truncates an existing file while Append writes after its
                    // end; disposing the writer flushes the text and closes the file stream it
                    // wraps.
                    using (TextWriter writer = new StreamWriter(File.Open(path, append ? FileMode.Append : FileMode.Create)))
                    {
                        writer.Write(text);
                    }
                }));
            }
            catch (Exception e)
            {
                Factory.Logger.Log(e, "Write text to file async failed!", LogLevel.Error);
            }
        }

        /// <summary>
        /// Text without data is returned unchanged, so null passes through and GetFullPath only
        /// sees real text. Anything else becomes absolute against the process's current directory:
        /// logs\a.mlf with current directory C:\work gives C:\work\logs\a.mlf.
        /// </summary>
        public string ResolvePath(string path)
        {
            if (!InputExtensions.HasData(path))
            {
                return path;
            }

            return Path.GetFullPath(path);
        }

        /// <summary>
        /// Turns every separator into the running platform's kind and trims surrounding whitespace;
        /// null stays null. On Windows, " cal/a.mtc " becomes "cal\a.mtc"; elsewhere "cal\a.mtc"
        /// becomes "cal/a.mtc".
        /// </summary>
        public string NormalisePath(string path)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                path = path?.Replace('/', '\\').Trim();
            }
            else
            {
                path = path?.Replace('\\', '/').Trim();
            }

            return path;
        }

        /// <summary>
        /// True when the file's extension equals any entry of a comma-separated list; missing
        /// filename or list gives false. The comparison is ordinal and case-sensitive and
        /// Path.GetExtension keeps the dot, so "run.mlf" yields ".mlf", which matches the entry
        /// "*.mlf" once its leading '*' is dropped.
        /// </summary>
        public static bool CheckForExtensionMatch(string filename, string extension)
        {
            if (!InputExtensions.HasData(filename) || !InputExtensions.HasData(extension))
            {
                return false;
            }

            // Each piece is trimmed below, so "mtc, tm16" and "mtc,tm16" split into the same
            // entries.
            string[] extensions = extension.Split(',');
            foreach (string ext in extensions)
            {
                string s = ext.Trim();

                // Any leading asterisk is removed, leaving the dot in place for the comparison
                // with Path.GetExtension.
                if (s.StartsWith('*'))
                {
                    s = s.Substring(1);
                }
                else if (s.StartsWith("*."))
                {
                    s = s.Substring(2);
                }

                string e = Path.GetExtension(filename);
                if (e == s)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Find returns the first registered type whose Extension string contains the argument as a
        /// case-sensitive substring, so a short argument can match a longer extension registered
        /// earlier and InitFileTypes order decides the result. With no match the "*" default type
        /// is returned; that is null only if InitFileTypes has not run.
        /// </summary>
        public IFileType GetFileTypeByExtension(string extension)
        {
            var fileType = FileTypes.Find(f => f.Extension.Contains(extension));
            
            return fileType ?? FileTypes.Find(f => f.Extension == "*");
        }

        /// <summary>
        /// Handles only the first startup argument and only once; later calls return at once. An
        /// existing file matching the log extension opens through the data logger, and every other
        /// existing file goes to OpenCalFile, which does not check the extension.
        /// </summary>
        public void RunStartupArgs()
        {
            if (_startupComplete)
            {
                return;
            }

            // Set before any work, so the guard holds even when opening the file fails or throws.
            _startupComplete = true;

            if (ApplicationController.StartupArgs != null && ApplicationController.StartupArgs.Length > 0)
            {
                Factory.Logger.Log("Using startup argument...", LogLevel.Informative);
                string file = ApplicationController.StartupArgs[0];

                // A missing or empty argument is ignored silently apart from the earlier log line.
                if (InputExtensions.HasData(file) && File.Exists(file))
                {
                    if (CheckForExtensionMatch(file, LogFile.Extension))
                    {
                        Factory.Logger.Log("Startup argument is Log file...", LogLevel.Informative);
                        Factory.DataLogger.OpenLogFile(new LogFile(file));
                    }
                    else
                    {
                        Factory.Logger.Log("Startup argument is Cal file...", LogLevel.Informative);
                        // Passing the path makes OpenCalFile skip its dialog because the file is
                        // known to exist.
                        OpenCalFile(file);
                    }
                }
            }
        }

        /// <summary>
        /// Browse for cal file, deserialize, and initialize new device.
        /// </summary>
        public void OpenCalFile(string filePath = null)
        {
            // Opens a cal file into a new device: the load runs off the calling thread and the
            // continuation either makes it the working file or closes the partial result.
            IFileType fileType = CalFile;
            bool opened = false;

            filePath = NormalisePath(filePath);
            filePath = ResolvePath(filePath);

            // Null or missing paths fall through to the dialog: NormalisePath and ResolvePath pass
            // null on, and File.Exists returns false for null.
            if (File.Exists(filePath))
            {
                // SetLastPath points fileType at the passed file, so the code below reads
                // fileType.FullPath and FileName whichever branch ran.
                fileType.SetLastPath(filePath);
                opened = true;
            }
            else
            {
                opened = fileType.OpenFileDialog();
            }

            if (opened)
            {
                bool keepToken = false;
                // With a device connected the user is told to disconnect and then asked whether to
                // upload; No aborts, Yes carries on with the open.
                if ((_appController.CurrentDevice != null) && _appController.CurrentDevice.IsConnected)
                {
                    Factory.Dialogs.Notify("Disconnect to open.", Languages.StringsGeneral.DisconnectToOpenFile, "\uF05E", "#FF000000");
                    keepToken = Factory.Dialogs.AskQuestion("Upload to Device?", Languages.StringsGeneral.UploadToDevice, Languages.StringsGeneral.Yes, Languages.StringsGeneral.No);
                    if (!keepToken)
                    {
                        return;
                    }
                }

                // The path is re-read from the file type so the dialog's choice replaces the
                // argument in the log lines below.
                filePath = fileType.FullPath;

                Factory.Logger.Log("Opening Cal file: " + filePath, LogLevel.Debug);

                FileEventArgs eventArgs = new FileEventArgs()
                {
                    FileType = fileType,
                };

                // The same args instance is later passed to FileOpenedEvent, so subscribers see
                // one object for both stages.
                FileOpeningEvent?.Invoke(fileType, eventArgs);

                IProgressDialog progress = Factory.Dialogs.CreateProgressDialog(Languages.StringsGeneral.ProgLoadingCalFile);
                bool loaded = false;
                // The load runs through Factory.Task.Run and the lambda given to Await handles the
                // result, reading the loaded flag the task sets.
                Factory.Task.Run(() =>
                {
                    try
                    {
                        // A cancel already requested on the progress dialog ends the task here,
                        // before any XML is read.
                        progress.CancelToken.ThrowIfCancellationRequested();
                        // Undo is suspended for the load and the finally block resumes it on every
                        // outcome, so a failed or cancelled load cannot leave it suspended.
                        _appController?.UndoManager?.Suspend();

                        XMLHandler handler = new XMLHandler();
                        // The file type's extension list is passed along with the path and the
                        // progress dialog.
                        loaded = handler.ReadCalSettingsFromXML(fileType.FullPath, fileType.Extension, progress);
                    }
                    catch (OperationCanceledException)
                    {
                        Factory.Logger.Log("Open Cal file operation cancelled by user", LogLevel.Debug);
                    }
                    catch (Exception e)
                    {
                        Factory.Logger.Log(e, "Open Cal file failed!", LogLevel.Error);
                    }
                    finally
                    {
                        _appController?.UndoManager?.Resume();
                    }
                }).Await(() =>
                {
                    // Success needs both a true result and a completed progress dialog; the file
                    // then becomes the working file, the unsaved-changes flag is cleared and the
                    // undo history emptied.
                    if (loaded && progress.IsCompleted)
                    {
                        Variable.SaveToFileRequired = false;
                        AppConfig.WorkingFilePath = fileType.FullPath;
                        AppConfig.WorkingFileName = fileType.FileName;

                        Factory.AppController.UndoManager?.ClearAll();

                        FileOpenedEvent?.Invoke(fileType, eventArgs);
                        Factory.Logger.Log("Cal file opened: " + filePath, LogLevel.Informative);
                    }
                    else
                    {
                        // Any other outcome runs CloseCalFile to drop what was partly loaded; that
                        // call can itself ask about storing or saving.
                        CloseCalFile();
                        Factory.Logger.Log("Cal file not opened: " + filePath, LogLevel.Debug);
                    }
                });
            }
        }


        /// <summary>
        /// Browse for cal file, load it into the connected device and upload it.
        /// </summary>
        public bool UploadCalFile(string filePath = null)
        {
            // Uploads a cal file into the connected device; returns whether a file was chosen, and
            // false when the user declines or no device is connected.
            IFileType fileType = CalFile;
            bool opened = false;

            filePath = NormalisePath(filePath);
            filePath = ResolvePath(filePath);

            // Unlike OpenCalFile, a passed path is used only when it also has a cal extension;
            // otherwise the dialog opens.
            if (File.Exists(filePath) && CheckForExtensionMatch(filePath, fileType.Extension))
            {
                fileType.SetLastPath(filePath);
                opened = true;
            }
            else
            {
                opened = fileType.OpenFileDialog();
            }

            if (opened)
            {
                bool keepToken = false;

                // A connected device plus a Yes is the only way through: No returns false at once.
                if ((_appController.CurrentDevice != null) && _appController.CurrentDevice.IsConnected)
                {
                    keepToken = Factory.Dialogs.AskQuestion("Upload to Device?", Languages.StringsGeneral.UploadToDevice, Languages.StringsGeneral.Yes, Languages.StringsGeneral.No);
                    if (!keepToken)
                    {
                        return false;
                    }
                }

                // With no connected device keepToken is still false, so this notifies and returns
                // before anything is read.
                if (!keepToken)
                {
                    Factory.Dialogs.Notify("No Device Connected.", Languages.StringsGeneral.DeviceMustBeOnlineToUpload, "\uF059", "#FF000000");
                    return false;
                }

                filePath = fileType.FullPath;

                Factory.Logger.Log("Loading Cal file for upload: " + filePath, LogLevel.Debug);

                FileEventArgs eventArgs = new FileEventArgs()
                {
                    FileType = fileType,
                };

                // Raised only after the device checks pass, so a refused upload raises no events.
                FileOpeningEvent?.Invoke(fileType, eventArgs);

                IProgressDialog progress = Factory.Dialogs.CreateProgressDialog(Languages.StringsGeneral.ProgLoadingCalFile);
                bool loaded = false;
                Factory.Task.Run(() =>
                {
                    // The device is read inside the task and handed to the reader, which loads the
                    // file into that device.
                    IValvarioDevice device = _appController.CurrentDevice;
                    try
                    {
                        progress.CancelToken.ThrowIfCancellationRequested();

                        XMLHandler handler = new XMLHandler();
                        loaded = handler.ReadCalSettingsFromXML(fileType.FullPath, fileType.Extension, progress, device);
                    }
                    catch (OperationCanceledException)
                    {
                        Factory.Logger.Log("Open Cal file operation cancelled by user", LogLevel.Debug);
                    }
                    catch (Exception e)
                    {
                        Factory.Logger.Log(e, "Open Cal file failed!", LogLevel.Error);
                    }
                    finally
                    {
                        // CalDataImportEnd runs in finally so the device gets the end-of-import
                        // call after success, failure or cancellation alike.
                        device?.CalDataImportEnd();
                    }
                }).Await(() =>
                {
                    // Only an incomplete progress dialog counts as cancellation; a completed
                    // dialog with a failed load does nothing further.
                    if (progress.IsCompleted)
                    {
                        if (loaded)
                        {
                            Variable.SaveToFileRequired = false;
                            AppConfig.WorkingFilePath = fileType.FullPath;
                            AppConfig.WorkingFileName = fileType.FileName;

                            Factory.Logger.Log("Uploading Cal file to device: " + filePath, LogLevel.Verbose);
                            // Variables are pushed to the device only after the file loaded into
                            // it, and after the working file was updated.
                            _appController.CurrentDevice?.UploadAllVariables();
                        }
                    }
                    else
                    {
                        // Clears opened and tells the device the upload was cancelled.
                        progress.Cancel();
                        Factory.Logger.Log("Cal file not opened: " + filePath, LogLevel.Debug);
                        opened = false;
                        _appController.CurrentDevice?.OnUploadCancelled();
                    }
                });
            }

            return opened;
        }

        /// <summary>
        /// Browse for cal module file and merge into current device definition.
        /// </summary>
        public bool ImportCalModuleFile()
        {
            // Merges a cal module into the current device; the path comes only from the dialog, as
            // there is no path argument.
            IFileType fileType = ValvarioCalModuleFile;

            if (!fileType.OpenFileDialog())
            {
                return false;
            }

            // Passed to ReadCalModuleSettingsFromXML as its last argument; always true here.
            bool skipIo = true;
            bool imported = false;
            string filePath = fileType.FullPath;

            Factory.Logger.Log("Importing Cal Module file: " + filePath, LogLevel.Debug);

            IProgressDialog progress = Factory.Dialogs.CreateProgressDialog(Languages.StringsGeneral.ProgImportingCalModule);
            bool loaded = false;
            Factory.Task.Run(() =>
            {
                IValvarioDevice device = _appController.CurrentDevice;
                try
                {
                    progress.CancelToken.ThrowIfCancellationRequested();
                    // As in OpenCalFile, undo is suspended for the import and resumed in finally;
                    // the device also gets CalDataImportEnd there on every outcome.
                    _appController?.UndoManager?.Suspend();

                    XMLHandler handler = new XMLHandler();
                    loaded = handler.ReadCalModuleSettingsFromXML(fileType.FullPath, progress, skipIo);
                }
                catch (OperationCanceledException)
                {
                    Factory.Logger.Log("Import Cal Module file operation cancelled by user", LogLevel.Debug);
                }
                catch (Exception e)
                {
                    Factory.Logger.Log(e, "Import Cal Module file failed!", LogLevel.Error);
                }
                finally
                {
                    _appController?.UndoManager?.Resume();
                    device?.CalDataImportEnd();
                }
            }).Await(() =>
            {
                // Unlike opening a cal file, an import leaves the working file path and the
                // unsaved-changes flag untouched.
                if (progress.IsCompleted)
                {
                    if (loaded)
                    {
                        imported = true;
                        Factory.Logger.Log("Imported Cal Modue: " + filePath, LogLevel.Verbose);
                        // The merged variables are uploaded only when a device is connected;
                        // otherwise they stay in the offline definition.
                        if (_appController.CurrentDevice?.IsConnected ?? false)
                        {
                            _appController.CurrentDevice?.UploadAllVariables();
                        }
                    }
                }
                else
                {
                    // An incomplete progress dialog is cancelled explicitly and the import
                    // reported as failed.
                    progress.Cancel();
                    Factory.Logger.Log("Cal Module file not imported: " + filePath, LogLevel.Debug);
                    imported = false;
                }
            });

            return imported;
        }

        /// <summary>
        /// Write model and calibration data to a new cal file.
        /// </summary>
        public bool SaveCalFileAs(ClosingOptions closingOptions = ClosingOptions.None)
        {
            // saveAs true makes SaveCalFile always show the save dialog, even when a working path
            // exists.
            return SaveCalFile(true, closingOptions);
        }

        /// <summary>
        /// Picks the target path, writes the current device through XMLHandler off the calling
        /// thread, then in the continuation updates the working file, raises FileSavedEvent and
        /// applies the closing options.
        /// </summary>
        public bool SaveCalFile(bool saveAs = false, ClosingOptions closingOptions = ClosingOptions.None)
        {
            IFileType fileType = CalFile;
            // Both are null when no device is loaded; they seed the save dialog's suggested name
            // and extension.
            string fileName = Factory.AppController.CurrentDevice?.GetCalFileName();
            string extension = Factory.AppController.CurrentDevice?.CalFileExtension;

            // With a known path and no save-as, the user confirms overwriting; No opens the save
            // dialog instead and cancelling that returns false. Any other case always shows the
            // dialog.
            if (InputExtensions.HasData(fileType.FullPath) && (!saveAs))
            {
                bool responseYes = false;
                responseYes = Factory.Dialogs.AskQuestion("Cal File Overwrite?",
                              Languages.StringsGeneral.AskOverwriteCalFile + ": " + fileType.FileName + "?",
                              Languages.StringsGeneral.Yes, Languages.StringsGeneral.No);

                if (!responseYes)
                {
                    responseYes = fileType.SaveFileDialog(fileName, extension);
                }

                if (!responseYes)
                {
                    return false;
                }
            }
            else
            {
                if (!fileType.SaveFileDialog(fileName, extension))
                {
                    return false;
                }
            }

            // An empty path after a confirmed dialog is still rejected here before any write
            // starts.
            string filePath = fileType.FullPath;
            if (!InputExtensions.HasData(filePath))
            {
                return false;
            }

            bool saved = false;
            Factory.Logger.Log("Saving Cal file: " + filePath, LogLevel.Informative);

            Factory.Task.Run(() =>
            {
                try
                {
                    XMLHandler handler = new XMLHandler();
                    // Exceptions from the writer are logged and leave saved false, which the
                    // continuation reports as not saved.
                    saved = handler.WriteCalSettingsToXML(_appController.CurrentDevice, filePath);
                }
                catch (Exception e)
                {
                    Factory.Logger.Log(e, "Save Cal file failed!", LogLevel.Error);
                }
            }).Await(() =>
            {
                if (saved)
                {
                    // The working file name is taken from the path actually written, not from the
                    // file type.
                    AppConfig.WorkingFilePath = filePath;
                    AppConfig.WorkingFileName = Path.GetFileName(filePath);

                    Factory.Logger.Log("Cal file saved: " + filePath, LogLevel.Informative);

                    Variable.SaveToFileRequired = false;
                    FileEventArgs eventArgs = new FileEventArgs()
                    {
                        FileType = fileType,
                    };

                    FileSavedEvent?.Invoke(fileType, eventArgs);

                    // ClosingOptions is a flag set: CloseFile | CloseApp closes the file and then
                    // exits. CloseCalFile then finds SaveToFileRequired already false and does not
                    // ask to save again, though it may still ask about storing.
                    if ((closingOptions & ClosingOptions.CloseFile) == ClosingOptions.CloseFile)
                    { 
                        CloseCalFile();
                    }

                    if ((closingOptions & ClosingOptions.CloseApp) == ClosingOptions.CloseApp)
                    {
                        Factory.AppController.CloseApplication();
                    }
                }
                else
                {
                    Factory.Logger.Log("Cal file not saved: " + filePath, LogLevel.Debug);
                }
            });

            return saved;
        }

        /// <summary>
        /// Close the current cal file and device.
        /// </summary>
        public bool CloseCalFile(ClosingOptions closingOptions = ClosingOptions.None)
        {
            // With a device open and unstored changes, the first button (Don't Store) lets the
            // close go on and Cancel returns false. SkipSave bypasses this prompt and the save
            // prompt below.
            if ((Factory.AppController.CurrentAppState == ApplicationStates.DeviceOpen) && ValvarioDeviceBase.StoreRequired && ((closingOptions & ClosingOptions.SkipSave) == 0))
            {
                if (!Factory.Dialogs.AskQuestion("Store?", Languages.StringsGeneral.StoreOnClose, 
                    Languages.StringsGeneral.DontStore, Languages.StringsGeneral.Cancel))
                {
                    return false;
                }
            }

            // Only Cancel and Save As are checked: Don't Save, or any other answer, closes without
            // saving.
            if (Variable.SaveToFileRequired && ((closingOptions & ClosingOptions.SkipSave) == 0))
            {
                DialogThreeButtons response = Factory.Dialogs.AskQuestionThreeOptions("Save?", Languages.StringsGeneral.SaveOnClose, 
                    Languages.StringsGeneral.DontSave, Languages.StringsGeneral.Cancel,
                    Languages.StringsGeneral.SaveAs);

                if (response == DialogThreeButtons.Cancel)
                {
                    return false;
                }

                // A Save As that is cancelled or fails returns false and leaves the file open.
                if (response == DialogThreeButtons.Button3)
                {
                    // Save-as receives the closing options and CloseFile, so the close (and an
                    // exit requested through it) is carried out after its save completes.
                    if (!SaveCalFileAs(closingOptions | ClosingOptions.CloseFile))
                    {
                        return false;
                    }
                }
            }


            // With no device loaded there is nothing to clear and the method still reports
            // success.
            if (_appController.CurrentDevice != null)
            {
                Factory.Logger.Log("Closing Cal File...", LogLevel.Informative);

                IFileType fileType = CalFile;

                // The working file is forgotten before the device is cleared, so nothing reading
                // AppConfig afterwards sees the closed file.
                AppConfig.WorkingFilePath = "";
                AppConfig.WorkingFileName = "";

                FileEventArgs eventArgs = new FileEventArgs()
                {
                    FileType = fileType,
                };

                // Both change flags are reset only after ClearDevice, and FileClosedEvent fires
                // last, once the device is gone.
                _appController.ClearDevice();
                ValvarioDeviceBase.StoreRequired = false;
                Variable.SaveToFileRequired = false;
                Factory.Logger.Log("Cal File Closed.", LogLevel.Informative);
                FileClosedEvent?.Invoke(null, eventArgs);

                return true;
            }

            return true;
        }

        /// <summary>
        /// Write selected model and calibration data to a cal module file.
        /// </summary>
        public void SaveCalModuleFile(string filePath, HashSet<int> exportIds)
        {
            // Runs on the calling thread with no progress dialog; writer exceptions are logged and
            // end in the not-saved notice.
            bool saved = false;

            try
            {
                XMLHandler handler = new XMLHandler();

                // Only the variables whose ids are in exportIds are written.
                saved = handler.WriteCalModuleSettingsToXML(_appController.CurrentDevice, filePath, exportIds);
            }
            catch (Exception e)
            {
                Factory.Logger.Log(e, "Cal Module export failed!", LogLevel.Error);
            }

            if (saved)
            {
                Factory.Logger.Log("Cal Module file saved: " + filePath, LogLevel.Verbose);
                Factory.Dialogs.Notify("Export Cal Module", "Cal Module file saved: " + ValvarioCalModuleFile.FileName, "\uF058", "#FF000000");
            }
            else
            {
                Factory.Dialogs.Notify("Export Cal Module", "Cal Module file not saved!", "\uF057", "#FF000000");
                Factory.Logger.Log("Cal Module file not saved: " + filePath, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Saves a given log file, or the current device's recording when none is given, to a path
        /// picked in the dialog; the save runs off the calling thread and the continuation
        /// registers the result with the data logger.
        /// </summary>
        public void SaveLogFileAs(LogFile logFile)
        {
            // A null log file stands for the current device's recording.
            if (logFile == null && _appController.CurrentDevice == null)
            {
                return;
            }

            Factory.Logger.Log("Saving Log File...", LogLevel.Informative);

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            IFileType fileType = LogFile;
            // A cancelled dialog skips the whole save and only logs it.
            bool opened = fileType.SaveFileDialog();

            float saveStart = Factory.DataLogger.Seconds;

            if (opened)
            {
                FileEventArgs eventArgs = new FileEventArgs()
                {
                    FileType = fileType,
                };

                IProgressDialog progress = Factory.Dialogs.CreateProgressDialog(Languages.StringsGeneral.ProgSaveLogFile);
                // The dialog is shown and reset to zero before the task starts, so progress
                // reports from the save land on a visible dialog.
                progress.Show();
                progress.UpdateProgress(0);
                LogFile savedFile = null;
                Factory.Task.Run(() =>
                {
                    try
                    {
                        progress.CancelToken.ThrowIfCancellationRequested();
                        LogFileHandler logFileHandler = new LogFileHandler();
                        // The overload is chosen by whether a log file was passed.
                        savedFile = logFile != null ? logFileHandler.SaveLogFile(logFile, fileType.FullPath, progress)
                            : logFileHandler.SaveLogFile(_appController.CurrentDevice, fileType.FullPath, progress);
                    }
                    catch (OperationCanceledException)
                    {
                        Factory.Logger.Log("Save log file operation cancelled by user", LogLevel.Informative);
                    }
                    catch (Exception e)
                    {
                        Factory.Logger.Log(e, "Save log file failed!", LogLevel.Error);
                    }
                }).Await(() =>
                {
                    // A completed progress dialog and a returned LogFile are both required; only
                    // then is the saved copy added to the data logger's list.
                    if (progress.IsCompleted && (savedFile != null))
                    {
                        FileSavedEvent?.Invoke(fileType, eventArgs);

                        Factory.DataLogger.AddLogFile(savedFile);

                        Factory.Logger.Log("Log file saved: " + fileType.FullPath, LogLevel.Informative);
                    }
                    else
                    {
                        Factory.Logger.Log("Log file not saved.", LogLevel.Debug);
                    }
                });
            }
            else
            {
                Factory.Logger.Log("Log file not saved. Cancelled by user.", LogLevel.Debug);
            }
        }

        /// <summary>
        /// Saves the current device's recording without a dialog, under a generated name in the
        /// auto-save directory, then makes the saved file the loaded log.
        /// </summary>
        public void AutoSaveLogFile()
        {
            IValvarioDevice device = _appController.CurrentDevice;

            if (device == null)
            {
                return;
            }

            Factory.Logger.Log("Auto saving data log file...", LogLevel.Informative);

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            IFileType fileType = LogAutoSave;

            // The "g" format depends on the current culture; spaces, colons and forward slashes
            // are then replaced with underscores so the stamp can sit inside a file name.
            string dateTime = DateTime.Now.ToString("g");

            dateTime = dateTime.Replace(' ', '_');
            dateTime = dateTime.Replace(':', '_');
            dateTime = dateTime.Replace('/', '_');

            string initialPath;
            // An unset or missing directory is logged and the user picks a folder; an empty choice
            // abandons the save, and a chosen folder replaces InitialDirectory for this file type
            // from then on.
            if (!fileType.InitialDirectory.HasData() || !Directory.Exists(fileType.InitialDirectory))
            {
                Factory.Logger.Log("Auto save log file path is not valid. Please check the directory exists.", LogLevel.Error);
                string folder = Factory.SelectFolder(fileType.InitialDirectory);
                if (!InputExtensions.HasData(folder))
                {
                    return;
                }

                fileType.InitialDirectory = folder;
            }

            // Joins the directory, a LogAutoSave_ prefix, the stamp, the device name, its serial
            // number and the file type's extension without its first character, separated by
            // underscores.
            initialPath = $"{fileType.InitialDirectory}\\LogAutoSave_{dateTime}_{device.Name}_{device.SerialNumber}_{fileType.Extension.Remove(0, 1)}";

            // SetLastPath places the generated name in fileType.FullPath, which the save task
            // reads.
            fileType.SetLastPath(initialPath);

            FileEventArgs eventArgs = new FileEventArgs()
            {
                FileType = fileType,
            };

            IProgressDialog progress = Factory.Dialogs.CreateProgressDialog(Languages.StringsGeneral.ProgSaveLogFile);
            progress.Show();

            progress.UpdateProgress(0);
            LogFile savedFile = null;
            Factory.Task.Run(() =>
            {
                try
                {
                    progress.CancelToken.ThrowIfCancellationRequested();
                    LogFileHandler logFileHandler = new LogFileHandler();
                    // Always saves the device recording, never a passed file, reading
                    // CurrentDevice again inside the task.
                    savedFile = logFileHandler.SaveLogFile(_appController.CurrentDevice, fileType.FullPath, progress);
                }
                catch (OperationCanceledException)
                {
                    Factory.Logger.Log("Auto save log file operation cancelled.", LogLevel.Informative);
                }
                catch (Exception e)
                {
                    Factory.Logger.Log(e, Languages.Errors.AutoSaveLogFileFailed, LogLevel.Warning);
                }
            }).Await(() =>
            {
                if (progress.IsCompleted && (savedFile != null))
                {
                    FileSavedEvent?.Invoke(fileType, eventArgs);

                    Factory.DataLogger.AddLogFile(savedFile); 
                    // Unlike SaveLogFileAs, the auto-saved file also becomes the data logger's
                    // loaded log.
                    Factory.DataLogger.LoadedLogFile = savedFile;

                    Factory.Logger.Log("Log file autsaved: " + fileType.FullPath, LogLevel.Informative);
                    
                }
                else
                {
                    Factory.Logger.Log("Log file not auto saved", LogLevel.Debug);
                }
            });
        }

        /// <summary>
        /// Exports an existing log file as CSV to a path chosen in the dialog; a null file or a
        /// cancelled dialog does nothing.
        /// </summary>
        public void ExportLogFileAsCsv(LogFile logFile)
        {
            if (logFile == null)
            {
                return;
            }

            Factory.Logger.Log("Exporting log file as CSV", LogLevel.Informative);

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            IFileType fileType = CSVLogFile;
            bool opened = fileType.SaveFileDialog();

            if (opened)
            {
                FileEventArgs eventArgs = new FileEventArgs()
                {
                    FileType = fileType,
                };

                IProgressDialog progress = Factory.Dialogs.CreateProgressDialog(Languages.StringsGeneral.ProgExportLogFile);
                progress.Show();
                progress.UpdateProgress(0);

                Factory.Task.Run(() =>
                {
                    try
                    {
                        progress.CancelToken.ThrowIfCancellationRequested();
                        LogFileHandler logFileHandler = new LogFileHandler();
                        bool saved = logFileHandler.SaveCsvLogFile(logFile, fileType.FullPath, progress);
                    }
                    catch (OperationCanceledException)
                    {
                        Factory.Logger.Log("Export CSV log file operation cancelled by user", LogLevel.Informative);
                    }
                    catch (Exception e)
                    {
                        Factory.Logger.Log(e, "Export CSV log file failed!", LogLevel.Error);
                    }
                }).Await(() =>
                {
                    // FileSavedEvent depends only on the progress dialog having completed.
                    if (progress.IsCompleted)
                    {
                        FileSavedEvent?.Invoke(fileType, eventArgs);

                        Factory.Logger.Log("Log exported as CSV: " + fileType.FullPath, LogLevel.Debug);
                    }
                    else
                    {
                        Factory.Logger.Log("Log not exported as CSV", LogLevel.Debug);
                    }
                });
            }
        }


        /// <summary>
        /// Dialog front end for the path overload; a cancelled dialog returns null.
        /// </summary>
        public LogFileData OpenLogFile()
        {
            IFileType fileType = LogFile;
            bool opened = fileType.OpenFileDialog();

            if (opened)
            {
                return OpenLogFile(fileType.FullPath);
            }

            return null;
        }

        /// <summary>
        /// Opens a log file on the calling thread and returns its data, or null. A missing file or
        /// a wrong extension returns null before any event, and these checks use the path as
        /// passed, before it is normalised.
        /// </summary>
        public LogFileData OpenLogFile(string filePath)
        {
            Factory.Logger.Log("Opening Log File: " + filePath + ".", LogLevel.Debug);
            IFileType fileType = LogFile;

            if (!File.Exists(filePath))
            {
                Factory.Logger.Log("Log file does not exist.", LogLevel.Error);
                return null;
            }

            if (!CheckForExtensionMatch(filePath, fileType.Extension))
            {
                Factory.Logger.Log("Specified file path is not a Valvario Log File.", LogLevel.Error);
                return null;
            }

            filePath = NormalisePath(filePath);
            filePath = ResolvePath(filePath);
            // Records the file as the log type's last path, as a dialog choice would.
            fileType.SetLastPath(filePath);

            FileEventArgs eventArgs = new FileEventArgs()
            {
                FileType = fileType,
            };

            FileOpeningEvent?.Invoke(fileType, eventArgs);

            IProgressDialog progress = Factory.Dialogs.CreateProgressDialog(Languages.StringsGeneral.ProgLoadingLogFile);
            LogFileData logFile = null;
            try
            {
                progress.CancelToken.ThrowIfCancellationRequested();
                LogFileHandler logFileHandler = new LogFileHandler();

                Stream metaDataStream = null;
                Stream stream = null;
                LogFileMetaData data = null;
                // Two storage forms are read: a raw binary log opened directly, or a zip archive
                // from which the PcLog_ entry is taken and, only when it exists, the metadata
                // entry.
                if (IsRawLoggingBinary(filePath))
                {
                    stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                }
                else
                {
                    // Each extraction opens the archive separately and returns a rewound in-memory
                    // copy owned by this method, or null.
                    stream = FileHandler.ExtractStreamFromZip(filePath, FileHandler.ValvarioPcLogKey);
                    if (stream != null)
                    {
                        metaDataStream = ExtractStreamFromZip(filePath, FileHandler.ValvarioMetaKey);
                    }
                }

                // Without a metadata entry, data stays null and the loader receives null metadata.
                if (metaDataStream != null)
                {
                    XMLHandler handler = new XMLHandler();
                    data = handler.ReadLogMetaDataFromXmlStream(metaDataStream);
                }

                if (stream != null)
                {
                    // Without a data stream logFile stays null; the result is then decided by the
                    // progress check below.
                    logFile = logFileHandler.LoadLoggedDataFromFilePerRuntime(stream, data, progress);
                }

                stream?.Close();
                stream?.Dispose();

                metaDataStream?.Close();
                metaDataStream?.Dispose();

                if (logFile != null)
                {
                    // The stored path is the normalised absolute one, not the argument as given.
                    logFile.FilePath = filePath;
                }
            }
            catch (OperationCanceledException)
            {
                Factory.Logger.Log("Open Log file operation cancelled by user", LogLevel.Debug);
            }
            catch (Exception e)
            {
                // General failures cancel the progress dialog so the check below treats the open
                // as failed.
                progress.Cancel();
                Factory.Logger.Log(e, "Open Log file failed!", LogLevel.Error);
            }

            // The outcome rests on the progress dialog: an incomplete one is cancelled and any
            // partial result discarded, so callers get null; a cancellation exception ends up here
            // too.
            if (progress.IsCompleted)
            {
                FileOpenedEvent?.Invoke(fileType, eventArgs);
                Factory.Logger.Log("Log file opened: " + filePath, LogLevel.Informative);
            }
            else
            {
                progress.Cancel();
                logFile = null;
                Factory.Logger.Log("Log file not opened: " + filePath, LogLevel.Debug);
            }

            return logFile;
        }

        /// <summary>
        /// Reads one length-prefixed string from the file's start (BinaryReader.ReadString reads a
        /// 7-bit encoded length, then UTF-8 text) and calls the file a raw log when it contains
        /// either header marker. A zip archive's leading bytes read as other text and give false. A
        /// file shorter than the announced length throws EndOfStreamException, which is not caught
        /// here.
        /// </summary>
        private bool IsRawLoggingBinary(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            bool valid = false;
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader binReader = new BinaryReader(fileStream))
                {
                    string t = binReader.ReadString();
                    if (t.HasData())
                    {
                        if (t.Contains("Valvario Log File") || t.Contains("Valvario Logged Series Data"))
                        {
                            valid = true;
                        }
                    }
                }
            }

            return valid;
        }


        /// <summary>
        /// Same flow as OpenLogFile for CSV, with the import options dialog after the path checks;
        /// closing it without options returns null before FileOpeningEvent is raised.
        /// </summary>
        public LogFileData ImportLogFileFromCsv(string filePath)
        {
            Factory.Logger.Log("Importing CVS Log File: " + filePath + ".", LogLevel.Debug);
            IFileType fileType = CSVLogFile;

            if (!File.Exists(filePath))
            {
                Factory.Logger.Log("CSV file does not exist.", LogLevel.Error);
                return null;
            }

            if (!CheckForExtensionMatch(filePath, fileType.Extension))
            {
                Factory.Logger.Log("Specified file path is not a CSV file.", LogLevel.Error);
                return null;
            }

            filePath = NormalisePath(filePath);
            filePath = ResolvePath(filePath);
            fileType.SetLastPath(filePath);

            CsvImportOptions options = Factory.Dialogs.ShowCsvImportOptions(filePath);
            if (options == null)
            {
                Factory.Logger.Log(Languages.StringsGeneral.CsvLogImportCancelled, LogLevel.Debug);
                return null;
            }

            FileEventArgs eventArgs = new FileEventArgs()
            {
                FileType = fileType,
            };

            FileOpeningEvent?.Invoke(fileType, eventArgs);

            IProgressDialog progress = Factory.Dialogs.CreateProgressDialog(Languages.StringsGeneral.ProgLoadingLogFile);
            // Shown and reset before the import, unlike OpenLogFile, which creates its dialog
            // without showing it here.
            progress.Show();
            progress.UpdateProgress(0);
            LogFileData logFile = null;
            try
            {
                progress.CancelToken.ThrowIfCancellationRequested();
                LogFileHandler logFileHandler = new LogFileHandler();
                // The user's options decide how the CSV is parsed into log data.
                logFile = logFileHandler.ImportLoggedDataFromCsv(filePath, options, progress);
            }
            catch (OperationCanceledException)
            {
                Factory.Logger.Log("Open Log file operation cancelled by user", LogLevel.Debug);
            }
            catch (Exception e)
            {
                progress.Cancel();
                Factory.Logger.Log(e, "Open Log file failed!", LogLevel.Error);
            }

            if (progress.IsCompleted)
            {
                FileOpenedEvent?.Invoke(fileType, eventArgs);
                Factory.Logger.Log("Log file opened: " + filePath, LogLevel.Informative);
            }
            else
            {
                progress.Cancel();
                logFile = null;
                Factory.Logger.Log("Log file not opened: " + filePath, LogLevel.Debug);
            }
            
            return logFile;
        }

        /// <summary>
        /// Parses the layout on the dispatcher and blocks until done. A missing path or file
        /// returns null; a parse failure is logged and replaced by an empty LoggingLayout, still
        /// marked as saved to this path.
        /// </summary>
        public LoggingLayout LoadLoggingLayout(string filePath)
        {
            if (filePath == null)
            {
                return null;
            }

            if (!File.Exists(filePath))
            {
                return null;
            }

            Factory.Logger.Log("Loading Logging Layout", LogLevel.Informative);

            LoggingLayout layout = null;

            Factory.RunDispatcherActionAndWait(() =>
            {
                XMLHandler xmlHandler = new XMLHandler();
                try
                {
                    layout = xmlHandler.ReadLoggingLayoutFromXML(filePath);
                }
                catch (Exception e)
                {
                    Factory.Logger.Log(e, "Failed to load Logging Layout", LogLevel.Error);
                    layout = new LoggingLayout();
                }

                if (layout != null)
                {
                    // Marking as saved ties the layout to its file, so a later save knows where it
                    // came from.
                    layout.MarkAsSaved(filePath);
                }
            });

            Factory.Logger.Log("Logging Layout loaded.", LogLevel.Verbose);

            return layout;
        }

        /// <summary>
        /// Saves the current layout before the dialog opens, even if the dialog is then cancelled,
        /// then loads the chosen file through DataLogging.
        /// </summary>
        public void OpenLoggingLayout()
        {
            DataLogging.Instance().SaveLoggingLayout();
            
            IFileType fileType = LoggingLayoutFile;
            bool opened = fileType.OpenFileDialog();

            if (opened)
            {
                DataLogging.Instance().LoadLoggingLayout(fileType.FullPath);
                // As in SaveLoggingLayoutAs, the device remembers the layout path.
                _appController.CurrentDevice?.LoggingLayoutPath = fileType.FullPath;
            }
        }

        /// <summary>
        /// Writes DataLogging's current layout to a chosen path; only a successful write updates
        /// the device's layout path and marks the layout saved. A cancelled dialog does nothing.
        /// </summary>
        public void SaveLoggingLayoutAs()
        {
            IFileType fileType = LoggingLayoutFile;

            bool opened = fileType.SaveFileDialog();

            LoggingLayout layout = null;
            
            if (opened)
            {
                string path = fileType.FullPath;

                bool saveLayout = false;
                try
                {
                    XMLHandler xmlHandler = new XMLHandler();

                    layout = DataLogging.Instance().Layout;
                    // A null layout passes straight to the writer; the check below then skips
                    // marking it saved.
                    xmlHandler.WriteLoggingLayoutToXML(layout, path);
                    saveLayout = true;
                }
                catch (Exception e)
                {
                    Factory.Logger.Log(e, "Failed to save Logging Layout", LogLevel.Error);;
                }

                if (saveLayout && layout != null)
                {
                    _appController.CurrentDevice?.LoggingLayoutPath = path;
                    layout.MarkAsSaved(path);
                }
            }
        }

        /// <summary>
        /// Overwrites the file at the device's remembered layout path. With no layout it returns;
        /// with no device, no path or a missing file it falls back to SaveLoggingLayoutAs and its
        /// dialog.
        /// </summary>
        public void SaveLoggingLayout()
        {
            LoggingLayout layout = DataLogging.Instance().Layout;

            if (layout == null)
            {
                return;
            }

            string defaultPath = _appController.CurrentDevice?.LoggingLayoutPath;
            if (defaultPath == null || !File.Exists(defaultPath))
            {
                SaveLoggingLayoutAs();
                return;
            }

            bool saveLayout = false;
            try
            {
                XMLHandler xmlHandler = new XMLHandler();

                xmlHandler.WriteLoggingLayoutToXML(layout, defaultPath);
                saveLayout = true;
            }
            catch (Exception e)
            {
                Factory.Logger.Log(e, "Failed to save Logging Layout", LogLevel.Error);
            }

            if (saveLayout && layout != null)
            {
                layout.MarkAsSaved(defaultPath);
                // Rewrites the same path to the device after a successful save.
                _appController.CurrentDevice?.LoggingLayoutPath = defaultPath;
            }
        }

        /// <summary>
        /// Copies each device's bundled default logging layout into the user's layout directory,
        /// overwriting files of the same name.
        /// </summary>
        public void CopyDefaultLoggingLayouts(bool force = false)
        {
            string path = Factory.Files.LoggingLayoutFile.InitialDirectory;

            if (!Directory.Exists(path))
            {
                // A newly created directory has no defaults, so copying happens without asking.
                Directory.CreateDirectory(path);
                force = true;
            }
            else
            {
                // Check if any logging layout file exists in the directory with the base file name "logging_default"
                bool anyFileExists = false;
                // The match is on the full path text, so "logging_default" anywhere in it counts.
                string[] files = Directory.GetFiles(path);
                foreach (string file in files)
                {
                    if (file.Contains("logging_default"))
                    {
                        anyFileExists = true;
                        break;
                    }
                }

                // The force argument is replaced here: with a matching file present copying needs
                // the user's Yes, and with none it happens without a prompt, so an existing empty
                // folder is filled silently.
                force = !anyFileExists;
            }

            if (force || Factory.Dialogs.AskQuestion("Logging Layouts", Languages.StringsGeneral.NewDefaultLoggingLayoutsAreAvailable, Languages.StringsGeneral.Yes, Languages.StringsGeneral.No))
            {
                foreach (DeviceConstants constants in Devices.DeviceConstantsList)
                {
                    string filePath = constants.DefaultLoggingLayoutPath;
                    // Defaults missing on disk are skipped; a failed copy is logged and the loop
                    // goes on to the next device.
                    if (File.Exists(filePath) && Directory.Exists(path))
                    {
                        Factory.Logger.Log($"Overwriting default logging layout for {constants.Name}", LogLevel.Debug);

                        string dest = System.IO.Path.Combine(path, System.IO.Path.GetFileName(filePath));
                        try
                        {
                            File.Copy(filePath, dest, true);
                        }
                        catch (Exception e)
                        {
                            Factory.Logger.Log($"Error overwriting logging layout for {constants.Name}: " + e.Message, LogLevel.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as LoadLoggingLayout, with each rejection logged: a parse failure yields a
        /// new layout named Default, marked as saved to this path.
        /// </summary>
        public GaugesLayout LoadGaugeLayout(string filePath)
        {
            if (filePath == null)
            {
                Factory.Logger.Log("No gauge layout file path specified.", LogLevel.Error);
                return null;
            }

            if (!File.Exists(filePath))
            {
                Factory.Logger.Log("Gauge layout file does not exist: " + filePath, LogLevel.Error);
                return null;
            }

            Factory.Logger.Log("Loading Gauge Layout: " + filePath, LogLevel.Informative);

            GaugesLayout layout = null;

            Factory.RunDispatcherActionAndWait(() =>
            {
                XMLHandler xmlHandler = new XMLHandler();
                try
                {
                    layout = xmlHandler.ReadGaugeLayoutFromXML(filePath);
                }
                catch (Exception e)
                {
                    Factory.Logger.Log(e, LogLevel.Error);
                    layout = new GaugesLayout("Default");
                }

                if (layout != null)
                {
                    layout.MarkAsSaved(filePath);
                    Factory.Logger.Log("Gauge Layout Loaded", LogLevel.Verbose);
                }
            });


            return layout;
        }

        /// <summary>
        /// Loads a gauge layout for the runtimes view and locks it. A null path returns null after
        /// the log line; the path is not checked for existence, and any read failure falls back to
        /// a Default layout with a warning.
        /// </summary>
        public GaugesLayout LoadRuntimesViewLayout(string filePath = null)
        {
            Factory.Logger.Log("Loading Runtimes View Layout: " + filePath, LogLevel.Informative);

            if (filePath == null)
            {
                return null;
            }

            GaugesLayout layout = null;

            Factory.RunDispatcherActionAndWait(() =>
            {
                XMLHandler xmlHandler = new XMLHandler();
                bool loaded = false;
                try
                {
                    layout = xmlHandler.ReadGaugeLayoutFromXML(filePath);
                    // Locking follows a successful read only; the fallback is left unlocked and
                    // not marked as saved.
                    layout.LayoutIsLocked = true;
                    loaded = true;
                }
                catch (Exception e)
                {
                    Factory.Logger.Log(e, "Failed to load Runtimes view layout.", LogLevel.Warning);
                    layout = new GaugesLayout("Default");
                }

                if (layout != null)
                {
                    if (loaded)
                    {
                        Factory.Logger.Log("Runtimes View Layout Loaded.", LogLevel.Verbose);
                    }
                    else
                    {
                        Factory.Logger.Log("Runtimes View Layout not loaded.", LogLevel.Warning);
                    }
                }
            });

            return layout;
        }

        /// <summary>
        /// Writes with no try/catch, so a writer exception reaches the caller and the layout is
        /// neither marked saved nor linked to the device.
        /// </summary>
        public void SaveGaugeLayoutAs(GaugesLayout layout)
        {
            if (layout == null)
            {
                return;
            }

            IFileType fileType = GaugeLayoutFile;

            bool opened = fileType.SaveFileDialog();

            if (!opened)
            {
                return;
            }

            string path = fileType.FullPath;

            XMLHandler xmlHandler = new XMLHandler();
            xmlHandler.WriteGaugeLayoutToXML(layout, path);
            layout.MarkAsSaved(path);
            // The device remembers the new path only when both the controller and a device exist.
            _appController?.CurrentDevice?.GaugeLayoutPath = path;
        }

        /// <summary>
        /// Unlike logging layouts, the target is the layout's own FilePath; no path or a missing
        /// file routes to SaveGaugeLayoutAs and its dialog.
        /// </summary>
        public void SaveGaugeLayout(GaugesLayout layout)
        {
            if (layout == null)
            {
                return;
            }

            string defaultPath = layout.FilePath;
            if (defaultPath == null || !File.Exists(defaultPath))
            {
                SaveGaugeLayoutAs(layout);
                return;
            }

            bool saveLayout = false;
            try
            {
                XMLHandler xmlHandler = new XMLHandler();
                xmlHandler.WriteGaugeLayoutToXML(layout, defaultPath);
                saveLayout = true;
            }
            catch (Exception e)
            {
                Factory.Logger.Log(e, "Failed to save Gauge Layout", LogLevel.Error);
            }

            if (saveLayout)
            {
                layout.MarkAsSaved(defaultPath);
                _appController?.CurrentDevice?.GaugeLayoutPath = defaultPath;
            }
        }

        /// <summary>
        /// Uses the device's runtimes layout path and never prompts: with no device, no path or a
        /// missing file nothing is saved, and the device path is not changed on success.
        /// </summary>
        public void SaveRuntimesViewLayout(GaugesLayout layout)
        {
            if (layout == null)
            {
                return;
            }

            string defaultPath = _appController.CurrentDevice?.RuntimesLayoutPath;
            if (defaultPath == null || !File.Exists(defaultPath))
            {
                return;
            }

            bool saveLayout = false;
            try
            {
                XMLHandler xmlHandler = new XMLHandler();
                xmlHandler.WriteGaugeLayoutToXML(layout, defaultPath);
                saveLayout = true;
            }
            catch (Exception e)
            {
                Factory.Logger.Log(e, "Failed to save Runtimes Layout", LogLevel.Error);
            }

            if (saveLayout)
            {
                layout.MarkAsSaved(defaultPath);
            }
        }

        /// <summary>
        /// Same policy as CopyDefaultLoggingLayouts, keyed on file names containing gauges_default
        /// and each device's default gauge layout.
        /// </summary>
        public void CopyDefaultGaugeLayouts(bool force = false)
        {
            string path = Factory.Files.GaugeLayoutFile.InitialDirectory;

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                force = true;
            }
            else
            {
                // Check if any gauge layout file exists in the directory with the base file name "gauges_default"
                bool anyFileExists = false;
                string[] files = Directory.GetFiles(path);
                foreach (string file in files)
                {
                    if (file.Contains("gauges_default"))
                    {
                        anyFileExists = true;
                        break;
                    }
                }

                force = !anyFileExists;
            }

            if (force || Factory.Dialogs.AskQuestion("Load Gauge Layouts", Languages.StringsGeneral.NewDefaultGaugeLayoutsAreAvailable, Languages.StringsGeneral.Yes, Languages.StringsGeneral.No))
            {
                foreach (DeviceConstants constants in Devices.DeviceConstantsList)
                {
                    string filePath = constants.DefaultGaugeLayoutPath;
                    if (System.IO.File.Exists(filePath) && Directory.Exists(path))
                    {
                        Factory.Logger.Log($"Overwriting default gauge layout for {constants.Name}", LogLevel.Debug);

                        string dest = System.IO.Path.Combine(path, System.IO.Path.GetFileName(filePath));
                        try
                        {
                            File.Copy(filePath, dest, true);
                        }
                        catch (Exception e)
                        {
                            Factory.Logger.Log($"Error overwriting gauge layout for {constants.Name}: " + e.Message, LogLevel.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers one fixed override for the Seconds runtime with a set colour; no file is read.
        /// </summary>
        public void LoadUserRuntimeOverrides()
        {
            RuntimeUserOverrides runtime = new RuntimeUserOverrides("Seconds");
            runtime.Colour = "#FFFF00FF";
            Factory.AppController.AddRuntimeUserOverrides(runtime);
        }

        /// <summary>
        /// Returns true without writing anything.
        /// </summary>
        public bool SaveRuntimeUserOverrides()
        {
            return true;
        }

        /// <summary>
        /// Opens a CAN trace of the given type through its dialog and imports it on the calling
        /// thread with a handler chosen by the type's FileClass.
        /// </summary>
        public CanDataLog OpenCanLogFile(IFileType fileType)
        {
            bool opened = fileType.OpenFileDialog();

            if (!opened)
            {
                return null;
            }

            string filePath = fileType.FullPath;
            Factory.Logger.Log($"Opening {fileType.Label}: {filePath}.", LogLevel.Debug);

            if (!File.Exists(filePath))
            {
                Factory.Logger.Log("Can Log file does not exist.", LogLevel.Error);
                return null;
            }

            if (!CheckForExtensionMatch(filePath, fileType.Extension))
            {
                Factory.Logger.Log("Specified file path is not a " + fileType.Label + ".", LogLevel.Error);
                return null;
            }

            // The existence and extension checks above use the dialog's path before it is
            // normalised.
            filePath = NormalisePath(filePath);
            filePath = ResolvePath(filePath);
            fileType.SetLastPath(filePath);


            FileEventArgs eventArgs = new FileEventArgs()
            {
                FileType = fileType,
            };

            FileOpeningEvent?.Invoke(fileType, eventArgs);

            IProgressDialog progress = Factory.Dialogs.CreateProgressDialog(Languages.StringsGeneral.ProgLoadingPeakTrace);
            CanDataLog traceData = null;
            try
            {
                ICanTraceFileHandler traceFileHandler = null;
                // Only the PEAK, Microchip and generic classes get a handler; for any other class
                // the handler stays null, Import is skipped and traceData stays null.
                switch (fileType.FileClass)
                {
                    case FileClasses.CanLogPeak:
                        traceFileHandler = new PeakCanTraceFileHandler();
                        break;
                    case FileClasses.CanLogMicrochip:
                        traceFileHandler = new MicrochipCanTraceFileHandler();
                        break;
                    case FileClasses.CanLogGeneric:
                        traceFileHandler = new GenericCanTraceFileHandler();
                        break;
                    default:
                        break;
                }

                progress.CancelToken.ThrowIfCancellationRequested();
                traceData = traceFileHandler?.Import(filePath, progress);
            }
            catch (OperationCanceledException)
            {
                Factory.Logger.Log($"Open {fileType.Label} operation cancelled by user", LogLevel.Debug);
            }
            catch (Exception e)
            {
                // Failures cancel the progress dialog, which the check below turns into a null
                // result.
                progress.Cancel();
                Factory.Logger.Log(e, $"Open {fileType.Label} failed!", LogLevel.Error);
            }

            if (progress.IsCompleted)
            {
                FileOpenedEvent?.Invoke(fileType, eventArgs);
                Factory.Logger.Log($"{fileType.Label} opened: {filePath}", LogLevel.Informative);
            }
            else
            {
                progress.Cancel();
                traceData = null;
                Factory.Logger.Log($"{fileType.Label} not opened: {filePath}", LogLevel.Debug);
            }

            return traceData;
        }

        /// <summary>
        /// Derives the archive password from the stored constant: bytes at even positions go up by
        /// 3 and bytes at odd positions down by 1, then the bytes are decoded as UTF-8. For
        /// example, the bytes 0x61 0x61 become 0x64 0x60.
        /// </summary>
        public static string GetZipPassword()
        {
            byte[] passwordBytes = Encoding.UTF8.GetBytes(ValvarioFilePassword);

            for (int i = 0; i < passwordBytes.Length; i++)
            {
                if (i % 2 == 0)
                {
                    passwordBytes[i] += 3;
                }
                else
                {
                    passwordBytes[i]--;
                }
            }

            string password = Encoding.UTF8.GetString(passwordBytes);
            
            return password;
        }


        /// <summary>
        /// Returns an in-memory copy of the first entry whose name contains fileKey, rewound to
        /// position 0, or null when the file is not a zip, no entry matches, a needed password is
        /// absent or extraction fails. The caller owns and must dispose the returned stream.
        /// </summary>
        public static Stream ExtractStreamFromZip(string filePath, string fileKey, string password = null)
        {
            Stream retStream = null;

            if (!ZipFile.IsZipFile(filePath))
            {
                Factory.Logger.Log("File is not a valid file type.", LogLevel.Warning);
                return null;
            }

            try
            {
                using (ZipFile zipFile = ZipFile.Read(filePath))
                {
                    // This derived password applies to plain Extract calls; entries marked .enc
                    // are extracted with the caller's password instead.
                    zipFile.Password = GetZipPassword();

                    foreach (ZipEntry entry in zipFile)
                    {
                        if (entry != null)
                        {
                            if (entry.FileName.Contains(fileKey))
                            {
                                bool isEncrypted = false;
                                // An entry name containing .enc is treated as encrypted; without a
                                // caller password the user is notified and the loop ends with
                                // retStream still null.
                                if (entry.FileName.Contains(ValvarioEncExtension))
                                {
                                    isEncrypted = true;

                                    Factory.Logger.Log(Languages.StringsGeneral.FileIsEncrypted, LogLevel.Warning);
                                    // A password is required to open this file.
                                    if (!InputExtensions.HasData(password))
                                    {
                                        Factory.Logger.Log(Languages.StringsGeneral.FilePasswordNull, LogLevel.Warning);
                                        Factory.Dialogs.Notify("Password Incorrect", Languages.StringsGeneral.FilePasswordIncorrect, "\uF05E", "#FF000000");
                                        break;
                                    }
                                }

                                retStream = new MemoryStream();
                                try
                                {
                                    if (isEncrypted)
                                    {
                                        entry.ExtractWithPassword(retStream, password);
                                    }
                                    else
                                    {
                                        entry.Extract(retStream);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A wrong password is recognised only by the exception text;
                                    // every failure disposes the partial stream and returns null.
                                    if (InputExtensions.CaseInsensitiveContains(e.Message, "password did not match", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        Factory.Dialogs.Notify("Password Incorrect", Languages.StringsGeneral.FilePasswordIncorrect, "\uF05E", "#FF000000");
                                    }

                                    retStream.Close();
                                    retStream.Dispose();
                                    Factory.Logger.Log(Languages.Errors.MdefUnpackFailed, LogLevel.Warning);
                                    Factory.Logger.Log(e, "Error opening mdef zip archive", LogLevel.Warning);
                                    return null;
                                }
                                // Rewound so readers start at the beginning; the break stops at
                                // the first matching entry.
                                retStream.Position = 0;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors opening or walking the archive land here; a partly filled stream is
                // disposed so null is returned.
                retStream?.Close();
                retStream?.Dispose();
                retStream = null;
                Factory.Logger.Log(Languages.Errors.ZipFileCorrupt, LogLevel.Error);
                Factory.Logger.Log(e, "Error opening Valvario File", LogLevel.Informative);
            }

            return retStream;
        }

        /// <summary>
        /// Writes the stream as one entry named key into a new password-protected archive at
        /// fileName, replacing any existing file. A null stream, key or fileName, or an empty
        /// password, returns false without touching disk.
        /// </summary>
        public static bool EncryptStreamToZip(string fileName, Stream stream, string key, string password)
        {
            if (stream == null)
            {
                return false;
            }

            if (key == null)
            {
                return false;
            }

            if (!InputExtensions.HasData(password))
            {
                return false;
            }

            if (fileName == null)
            {
                return false;
            }

            bool retVal = false;

            try
            {
                // Rewound so the whole stream is archived even when the caller has just written to
                // it.
                stream.Position = 0;
                using (ZipFile zipFile = new ZipFile())
                {
                    // Set before AddEntry so the new entry is written with this password.
                    zipFile.Password = password;
                    zipFile.AddEntry(key, stream);
                    // DotNetZip reads an added stream during Save, so the caller's stream must
                    // stay open until this returns.
                    zipFile.Save(fileName);

                    retVal = true;
                }
            }
            catch (Exception e)
            {
                Factory.Logger.Log(e, "Error saving file.", LogLevel.Warning);
            }

            return retVal;
        }

        /// <summary>
        /// Counterpart of EncryptStreamToZip: the entry name must equal fileKey exactly, unlike the
        /// substring match in ExtractStreamFromZip, and extraction always uses the given password.
        /// Returns a rewound MemoryStream or null.
        /// </summary>
        public static Stream DecryptStreamFromZip(string filePath, string fileKey, string password)
        {
            Stream retStream = null;

            if (!ZipFile.IsZipFile(filePath))
            {
                Factory.Logger.Log("File is not a valid file type.", LogLevel.Warning);
                return null;
            }

            try
            {
                using (ZipFile zipFile = ZipFile.Read(filePath))
                {
                    zipFile.Password = password;

                    foreach (ZipEntry entry in zipFile)
                    {
                        if (entry != null)
                        {
                            if (entry.FileName == fileKey)
                            {
                                retStream = new MemoryStream();
                                try
                                {
                                    entry.ExtractWithPassword(retStream, password);
                                }
                                catch (Exception e)
                                {
                                    if (InputExtensions.CaseInsensitiveContains(e.Message, "password did not match", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        Factory.Dialogs.Notify("Password Incorrect", Languages.StringsGeneral.FilePasswordIncorrect, "\uF05E", "#FF000000");
                                    }

                                    retStream.Close();
                                    retStream.Dispose();
                                    Factory.Logger.Log("Error reading file!", LogLevel.Warning);
                                    Factory.Logger.Log(e, "Error reading file stream from zip archive", LogLevel.Warning);
                                    return null;
                                }
                                retStream.Position = 0;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                retStream?.Close();
                retStream?.Dispose();
                retStream = null;
                Factory.Logger.Log(Languages.Errors.ZipFileCorrupt, LogLevel.Error);
                Factory.Logger.Log(e, "Error opening Valvario File", LogLevel.Informative);
            }

            return retStream;
        }

        /// <summary>
        /// Saves a CAN network to its own file, or to a path from the dialog when saving as, when
        /// it has no path or its file is gone; a cancelled dialog returns false.
        /// </summary>
        public bool SaveCanNetwork(ICanNetwork network, bool saveAs = false)
        {
            if (network == null)
            {
                return false;
            }

            string filePath = network.FilePath;
            
            if (saveAs || filePath == null || !File.Exists(filePath))
            {
                if (CanNetworkFile.SaveFileDialog())
                {
                    filePath = CanNetworkFile.FullPath;
                }
                else
                {
                    return false;
                }
            }

            filePath = ResolvePath(filePath);
            filePath = NormalisePath(filePath);

            if (!InputExtensions.HasData(filePath))
            {
                return false;
            }

            bool saveCanNetwork = false;
            try
            {
                XMLHandler xmlHandler = new XMLHandler();
                xmlHandler.WriteCanNetworkToXML(network, filePath);
                saveCanNetwork = true;
                // The network adopts the path only after the write succeeded.
                network.FilePath = filePath;
            }
            catch (Exception e)
            {
                Factory.Logger.Log(e, "Failed to save CAN Network", LogLevel.Error);
            }

            return saveCanNetwork;
        }
        
        /// <summary>
        /// Reads a CAN network chosen in the dialog on the dispatcher, waiting for it; a cancelled
        /// dialog returns null and parse failures are logged and return null.
        /// </summary>
        public ICanNetwork LoadCanNetwork()
        {
            ICanNetwork network = null;

            string filePath = null;
            if (CanNetworkFile.OpenFileDialog())
            {
                filePath = CanNetworkFile.FullPath;

                filePath = ResolvePath(filePath);
                filePath = NormalisePath(filePath);
            }
            else
            {
                return null;
            }

            if (!InputExtensions.HasData(filePath))
            {
                return null;
            }

            Factory.Logger.Log("Loading CAN Network from file...", LogLevel.Informative);

            Factory.RunDispatcherActionAndWait(() =>
            {
                XMLHandler xmlHandler = new XMLHandler();
                try
                {
                    network = xmlHandler.ReadCanNetworkFromXML(filePath);
                }
                catch (Exception e)
                {
                    Factory.Logger.Log(e, "Failed to load CAN Network", LogLevel.Error);
                }
            });

            if (network != null)
            {
                Factory.Logger.Log("Logging Layout loaded.", LogLevel.Verbose);
            }

            return network;
        }

        /// <summary>
        /// Writes the table text to a chosen file, with the dialog seeded by the table name; write
        /// errors are logged inside WriteTextToFileAsync and not reported here.
        /// </summary>
        public void ExportTable(string tableName, string tableData)
        {
            if (ValvarioTableFile.SaveFileDialog(tableName))
            {
                string filePath = ValvarioTableFile.FullPath;

                filePath = ResolvePath(filePath);
                filePath = NormalisePath(filePath);

                WriteTextToFileAsync(tableData, filePath).Await();
            }
        }

        /// <summary>
        /// A cancelled dialog returns an empty string rather than null; read errors are not caught
        /// and reach the caller.
        /// </summary>
        public string ImportTable()
        {
            if (!ValvarioTableFile.OpenFileDialog())
            {
                return string.Empty;
            }

            string filePath = ValvarioTableFile.FullPath;
            filePath = ResolvePath(filePath);
            filePath = NormalisePath(filePath);

            string data = null;
            // The StreamReader owns the FileStream, so disposing the reader closes the file.
            using (StreamReader reader = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read)))
            {
                data = reader.ReadToEnd();
            }

            return data;
        }
    }
}
