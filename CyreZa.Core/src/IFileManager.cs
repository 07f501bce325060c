namespace CyreZa.Core;

/// <summary>
/// File helpers for path handling and text output.
/// </summary>
public interface IFileManager
{
    /// <summary>
    /// When append is false the file's contents are replaced.
    /// </summary>
    Task WriteTextToFileAsync(string text, string path, bool append = false);

    /// <summary>
    /// Normalizes a given path to use Windows-style separators.
    /// Example: forward slashes replaced with back slashes.
    /// </summary>
    string NormalisePath(string path);

    /// <summary>
    /// Resolves a given path to an absolute path.
    /// </summary>
    string ResolvePath(string path);
}
