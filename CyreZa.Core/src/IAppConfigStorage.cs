namespace CyreZa.Core
{
    /// <summary>
    /// Interface for app config storage implementations
    /// </summary>
    public interface IAppConfigStorage
    {
        /// <summary>
        /// Read a string value
        /// </summary>
        /// <param name="path">Path to read from</param>
        /// <param name="key">Key to read</param>
        /// <param name="fallback">Value to return on failure</param>
        /// <returns>Value on success, else fallback value</returns>
        string Read(string path, string key, string fallback = "");

        /// <summary>
        /// Read a value
        /// </summary>
        /// <param name="path">Path to read from</param>
        /// <param name="key">Key to read</param>
        /// <param name="fallback">Value to return on failure</param>
        /// <returns>Value on success, else fallback value</returns>
        T Read<T>(string path, string key, T fallback = default)
            where T : struct;

        /// <summary>
        /// Write a string value
        /// </summary>
        /// <param name="path">Path to write to</param>
        /// <param name="key">Key to write</param>
        /// <param name="value">Value to write</param>
        void Write(string path, string key, string value);

        /// <summary>
        /// Write a value
        /// </summary>
        /// <param name="path">Path to write to</param>
        /// <param name="key">Key to write</param>
        /// <param name="value">Value to write</param>
        void Write<T>(string path, string key, T value)
            where T : struct;
    }
}
