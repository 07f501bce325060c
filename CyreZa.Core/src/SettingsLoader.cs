/*
 * Finds a loader for a tuning navigation item and asks it for the variable groups to display.
 * FindAndLoad looks up or creates the loader for the item's type in a static cache and then calls
 * its Load. CanChannelSettingsLoader takes the six variables of the channel's first group and
 * builds an Enable group and a Config group from them. Several Config entries point at the same
 * packed CAN ID variable and expose one bit field each, with visibility expressions that show or
 * hide entries as those bits change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valvario.Common;
using CyreZa.Core.Languages;

namespace CyreZa.Core;

/// <summary>
/// Maps navigation item types to loaders. Each loader is created on first use and cached for later
/// calls.
/// </summary>
public abstract class SettingsLoader
{
    // Dictionaries ...
    private static readonly Dictionary<NavItemTypes, SettingsLoader> _loaders = [];
    /// <summary>
    /// Each subclass reports the item type it handles, but GetLoader keys its cache by the
    /// requested type and does not read this property.
    /// </summary>
    public abstract NavItemTypes Type { get; }

    public static List<IVariablesGroup> FindAndLoad(ITuningNavigationItem navItem)
    {
        // The null-forgiving operator does not guard, so a null navItem throws here.
        var loader = GetLoader(navItem!.ItemType);
        // Callers get null both when no loader exists for the type and when the loader rejects the
        // item.
        return loader?.Load(navItem);
    }

    public abstract List<IVariablesGroup> Load(ITuningNavigationItem navItem);

    #region Private methods ...

    private static SettingsLoader GetLoader(NavItemTypes type)
    {
        // The cached instance is reused for every item of its type, so per-item data travels only
        // through the navItem argument.
        if (_loaders.TryGetValue(type, out SettingsLoader value))
            return value;
        // An unknown type yields null and is not cached, so later calls try the switch again.
        SettingsLoader loader = type switch
        {
            NavItemTypes.CanChannel => new CanChannelSettingsLoader(),
            NavItemTypes.MappedInputConfig => new MappedSettingsLoader(),
            NavItemTypes.SpeedInputConfig => new SpeedInputSettingsLoader(),
            NavItemTypes.SwitchInputConfig => new SwitchInputSettingsLoader(),
            _ => null
        };
        if (loader != null)
            _loaders.Add(type, loader);
        return loader;
    }
    #endregion Private methods
}

public class CanChannelSettingsLoader : SettingsLoader
{
    public override NavItemTypes Type => NavItemTypes.CanChannel;

    /// <summary>
    /// Builds the Enable and Config groups for one CAN channel. The channel's first variable group
    /// must list six variables in a fixed order: enable, mode, CAN ID, index, timeout and user ID.
    /// Any other shape returns null.
    /// </summary>
    public override List<IVariablesGroup> Load(ITuningNavigationItem navItem)
    {
        if(navItem.ItemType != NavItemTypes.CanChannel || navItem.Index < 0)
            return null;
        if (navItem.VariablesGroups.Count < 1)
            return null;
        if (navItem.VariablesGroups[0].VariablesForDisplay.Count < 6)
            return null;
        // The pattern match also rejects firmware that does not implement IValvarioFirmware.
        if (!(navItem.ParentFirmware is IValvarioFirmware firmware))
            return null;
        var chIndex = navItem.Index;
        var channelLabel = navItem.Name;

        var refList = navItem.VariablesGroups[0].VariablesForDisplay.ToList();
        // Only positions 0 to 5 are read, so any variables after the sixth are ignored.
        var refId_Enable = refList[0].VariableID;
        var refId_Mode = refList[1].VariableID;
        var refId_CanID = refList[2].VariableID;
        var refId_CanIndex = refList[3].VariableID;
        var refId_Timeout = refList[4].VariableID;
        var refId_CanUserID = refList[5].VariableID;

        var vargroups = new List<IVariablesGroup>();

        // Enable
        var vargroupEnable = new VariablesGroup(firmware, $"{channelLabel}Enable");
        vargroupEnable.AddVariableReference(new VariableReference(firmware, vargroupEnable,
            refId_Enable, "Label", "Label", helpKey: string.Empty));
        // When an enum list key is not found, EnumListID falls back to -1.
        vargroupEnable.AddVariableReference(new VariableReference(firmware, vargroupEnable,
            refId_Mode, "Channel Mode", "CANChannelMode", helpKey: string.Empty)
            { EnumListID = firmware.EnumLists.FindEnumListByKey("CANChannelModes")?.ID ?? -1 });
        vargroups.Add(vargroupEnable);
        
        // Config
        var vargroupConfig = new VariablesGroup(firmware, $"{channelLabel}Config")
        { VisibilityString = $"Var[{refId_Mode}] > 0 && Var[{refId_Mode}] < 1000" };
        // The Config group's visibility expression shows it only for mode values 1 to 999. A mode
        // of 0 or 1000 hides it.
        vargroupConfig.AddVariableReference(new VariableReference(firmware, vargroupConfig,
            refId_CanIndex, "Base Address", "BaseAddress", "CANUserChID", 0));
        // The CAN ID variable carries packed flags. Bit 0 is direction, bit 1 extended ID, bit 2
        // sequential addressing, bit 3 transmit mode and bits 5-6 mask mode.
        vargroupConfig.AddVariableReference(new VariableReference(firmware, vargroupConfig,
            refId_CanID, "Identifier", "Identifier", "CanExtendedId", 0)
        { BitMask = 0x02, BitOffset = 1, EnumListID = firmware.EnumLists.FindEnumListByKey("CANExtendedID")?.ID ?? -1});
        // RawMin and RawMax of 0 and 1 match the single bit that BitMask 0x04 selects.
        vargroupConfig.AddVariableReference(new VariableReference(firmware, vargroupConfig,
            refId_CanID, "Sequential Addressing", "SequentialAddressing", "CanSequentialAddressing", 0)
        {
            BitMask = 0x04, BitOffset = 2,
            EnumListID = firmware.EnumLists.FindEnumListByKey("EnabledDisabled")?.ID ?? -1,
            RawMin = 0, RawMax = 1
        });
        vargroupConfig.AddVariableReference(new VariableReference(firmware, vargroupConfig, 
            refId_CanID, "Direction", "Direction", "CanDirection", 0) 
            { BitMask = 0x01, BitOffset = 0,
            EnumListID = firmware.EnumLists.FindEnumListByKey("RxTx")?.ID ?? -1,
            RawMin = 0, RawMax = 1 });
        // In the visibility expressions, m and o give a mask and a bit offset that match the
        // references' BitMask and BitOffset, so m1 reads the direction bit. Timeout shows only
        // when that bit is 0.
        vargroupConfig.AddVariableReference(new VariableReference(firmware, vargroupConfig,
            refId_Timeout, "Timeout", "Timeout", "CanRxTimeout", 0) 
            { RawMin = 0, VisibilityString = $"Var[{refId_CanID} m1] == 0" });

        vargroupConfig.AddVariableReference(new VariableReference(firmware, vargroupConfig,
            refId_CanID, "Transmit Mode", "TransmitMode", "CanTxTriggeredMode", 0) 
        {
            BitMask = 0x08, BitOffset = 3,
            EnumListID = firmware.EnumLists.FindEnumListByKey("CANTxMode")?.ID ?? -1,
            RawMin = 0, RawMax = 1, VisibilityString = $"Var[{refId_CanID} m1] == 1"
        });
        // The timeout variable is shown a second time as the transmit interval when direction is 1
        // and transmit mode (m8 o3) is 0. In that case RawMin is 1 instead of 0.
        vargroupConfig.AddVariableReference(new VariableReference(firmware, vargroupConfig, 
            refId_Timeout, "Transmit Interval", "TransmitInterval", "CanTxInterval", 0)
            { RawMin = 1, VisibilityString = $"Var[{refId_CanID} m1] == 1 && Var[{refId_CanID} m8 o3] == 0"});

        // Mask 0x60 with offset 5 yields 0 to 3. For example, a CAN ID value of 0x40 gives a mask
        // mode of 2.
        vargroupConfig.AddVariableReference(new VariableReference(firmware, vargroupConfig,
            refId_CanID, "Receive Mask", "RxMask", "CanRxMaskMode", 0) 
        {
            BitMask = 0x00000060, BitOffset = 5,
            EnumListID = firmware.EnumLists.FindEnumListByKey("CANMaskModes")?.ID ?? -1,
            RawMin = 0, RawMax = 3, VisibilityString= $"Var[{refId_CanID} m1] == 0"
        });
        // The user mask shows only for mask mode 3 (m96 o5 is mask 0x60 shifted by 5).
        vargroupConfig.AddVariableReference(new VariableReference(firmware, vargroupConfig, refId_CanUserID, 
            "User Mask", "CanUserMask", "CANUserMask", 0) 
            { VisibilityString = $"Var[{refId_CanID} m96 o5] == 3"});
        vargroups.Add(vargroupConfig);

        // On success the list holds exactly two groups, Enable first and then Config.
        return vargroups;
    }
}
