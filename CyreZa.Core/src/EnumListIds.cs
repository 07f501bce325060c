namespace CyreZa.Core
{
    /// <summary>
    /// List ids used with EnumList to determine the list members
    /// </summary>
    public enum EnumListIDs
    {
        /// <summary>
        /// Select list from logged items
        /// </summary>
        LoggedChannels = -3,

        /// <summary>
        /// No list attached
        /// </summary>
        None = 0,

        /// <summary>
        /// Runtime list
        /// </summary>
        Runtimes = 1
    }
}
