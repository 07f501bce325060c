namespace CyreZa.Core;

/// <summary>
/// Device script system stats
/// </summary>
public struct DeviceScriptSystemStats
{
    /// <summary>
    /// Language major version
    /// </summary>
    public ushort LanguageVersionMajor;

    /// <summary>
    /// Language minor version
    /// </summary>
    public ushort LanguageVersionMinor;

    /// <summary>
    /// Config flags
    /// </summary>
    public uint ConfigFlags;

    /// <summary>
    /// Total memory size
    /// </summary>
    public uint MemorySize;

    /// <summary>
    /// Memory used
    /// </summary>
    public uint MemoryUsed;

    /// <summary>
    /// Stack size
    /// </summary>
    public uint StackSize;

    /// <summary>
    /// Stack used
    /// </summary>
    public uint StackUsed;

    /// <summary>
    /// Running script count
    /// </summary>
    public byte RunningScriptCount;

    /// <summary>
    /// Spare
    /// </summary>
    public byte Spare1;

    /// <summary>
    /// Spare
    /// </summary>
    public byte Spare2;

    /// <summary>
    /// Spare
    /// </summary>
    public byte Spare3;
}
