/*
 * Builds the application's folder locations once, when the type is first used, by joining the
 * user's Documents, roaming AppData and common ProgramData folders with company and product
 * subfolders using backslash separators. The Directory* names are bare subfolder names, not full
 * paths, so callers join them onto one of these roots themselves. Static initializers run in
 * textual order and each derived path reads the one above it, so moving a line above its source
 * would join onto null and lose the root. AppDataCyreZaPath alone ends with a trailing backslash.
 */
using Valvario.Common;

namespace CyreZa.Core
{
    public static class AppFilePaths
    {
        public const string AppName = "CyreZa";
        public const string AppCompany = "Valvario";

        public static string MyDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        public static string AppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public static string ProgramDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public static string AppDataValvarioPath = AppDataPath + "\\Valvario";
        public static string AppDataCyreZaPath = AppDataValvarioPath + "\\CyreZa\\";
        public static string ProgramDataValvarioPath = ProgramDataPath + "\\Valvario";

        public static string MyDocumentsValvarioPath = MyDocumentsPath + "\\" + "Valvario";
        public static string MyDocumentsCyreZaPath = MyDocumentsValvarioPath + "\\" + "CyreZa";

        public static string AppLoggerFolderPath = ProgramDataValvarioPath + "\\Logs";

        public static string DirectoryCalFiles = "Cal Files";
        public static string DirectoryLogFiles = "Logs";
        public static string DirectoryLogAutoSave = "Logs Autosave";
        public static string DirectoryTables = "Tables";
        public static string DirectoryLoggingLayouts = "Layouts";
        public static string DirectoryGaugeLayouts = "Gauges";
        public static string DirectoryCalModules = "Cal Modules";
        public static string DirectoryUserDevices = "User Devices";
        public static string DirectoryCsvLogs = "CSV Logs";
        public static string DirectoryMecScripts = "Scripts";
        public static string DirectoryCanStreams = "CAN Streams";
    }
}
