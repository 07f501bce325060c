namespace CyreZa.Core;

/// <summary>
/// These IDs are shared with other programs, so values must not change on one side only.
/// </summary>
public enum MtcLongTermDataIds
{
    None = 0,
    ClutchTouchPoints = 1,
    ClutchMuScalers = 2,
    
    // IMPORTANT!! Make sure this is matched on the asset Archive interface as well as Tab App. Changes to this must be made on both ends.
    
}
