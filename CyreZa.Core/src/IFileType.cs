using System.IO;


namespace CyreZa.Core;

/// <summary>
/// Describes one kind of file: its extension, filter, directories and open/save dialogs.
/// </summary>
public interface IFileType
{
    /// <summary>
    /// Indicates the class of the file type, such as Calibration or Firmware.
    /// </summary>
    FileClasses FileClass { get; }

    /// <summary>
    /// File extension of the file type, including the dot, e.g. ".mtc".
    /// </summary>
    string Extension { get; }

    /// <summary>
    /// File extension of the file type, without the dot, e.g. "mtc".
    /// </summary>
    string ExtensionWithoutDot { get; }

    /// <summary>
    /// Path to the directory where files of this type are stored. If a full file path, it should use
    /// backslashes for directory separator. If a short relative path, it should use forward slashes.
    /// </summary>
    string FileName { get; }

    /// <summary>
    /// Filter string for file type, used in open/save dialog (advanced), e.g. "CyreZa Tune File (*.mtc)|*.mtc"
    /// </summary>
    string Filter { get; }

    /// <summary>
    /// Indicates the full path to a file specific to the <see cref="FileClass"/>, such as device calibration,
    /// script file, etc. For an application it can be its settings file as configured in the options dialog.
    /// Setting the value will automatically set the <see cref="InitialDirectory"/> and <see cref="LastDirectory"/>.
    /// </summary>
    string FullPath { get; }

    /// <summary>
    /// Indicates whether the <see cref="FullPath"/> is valid, e.g. the directory exists. If only the filename is
    /// supplied, the two directory paths must both point to valid directories. Cached after the first call.
    /// </summary>
    bool PathIsValid { get; }

    /// <summary>
    /// The path to the initial directory where files are stored i.e. the default directory. If a full
    /// file path, it should use backslashes for directory separator. If a short relative path, it
    /// should use forward slashes. The OpenFileDialog or SaveFileDialog.InitialDirectory.
    /// </summary>
    string InitialDirectory { get; set; }

    /// <summary>
    /// The label of the type for display e.g. "Tune File".
    /// </summary>
    string Label { get; }

    /// <summary>
    /// The path to the last selected or directory where files are stored. If a full
    /// file path, it should use backslashes for directory separator. If a short relative path, it
    /// should use forward slashes. Used in open/save dialogs, e.g. OpenFileDialog.FileName.
    /// </summary>
    string LastDirectory { get; set; }

    /// <summary>
    /// Shows a dialog to open a given file and sets its full path and relative path if successful.
    /// </summary>
    bool OpenFileDialog();

    /// <summary>
    /// Shows a dialog to save a the given or most recently used file and sets its full path and relative
    /// path if successful. Also updates the <see cref="FileName"/> and <see cref="LastDirectory"/>.
    /// </summary>
    bool SaveFileDialog(string fileName = null, string extension = null);

    /// <summary>
    /// Sets the last directory, or last full path, for this file type. If the full path isn't valid
    /// then the directory will be assigned to the last directory.
    /// </summary>
    void SetLastPath(string path);
}
