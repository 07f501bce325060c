namespace CyreZa.Core
{
    /// <summary>
    /// Compiler flags
    /// </summary>
    public enum CompilerFlags : byte
    {
        /// <summary>
        /// Embed file names as comments
        /// </summary>
        EmbeddedFileName = 1,

        /// <summary>
        /// Compile in short addressing mode
        /// </summary>
        ShortAddresing = 2
    }
}
