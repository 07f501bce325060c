namespace Valvario.Common;

/// <summary>
/// Unlock levels passed to the key generator together with a key type and a serial number.
/// </summary>
public static class ValvarioPassword
{
    /// <summary>
    /// The level a generated key unlocks.
    /// </summary>
    public enum ValvarioUnlockLevel : uint
    {
        Options
    }
}
