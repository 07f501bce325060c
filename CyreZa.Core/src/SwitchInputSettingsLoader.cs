/*
 * Turns the flat variable list of a switch-input navigation item into two display groups for the
 * tuning UI. Load looks up each setting's variable ID by key in the item's first variables group.
 * It then builds an Enable group with Label and Source, and a Config group whose rows either pick
 * out bits of the single Config variable or show the threshold, debounce and hold values. Many
 * rows carry visibility strings that refer to the Source or Config variable IDs, so shown rows
 * follow those values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Valvario.Common;

namespace CyreZa.Core
{
    /// <summary>
    /// Builds the settings groups for a switch input; the Config group shows only when Source is 10
    /// or more.
    /// </summary>
    public class SwitchInputSettingsLoader : SettingsLoader
    {
        /// <summary>
        /// Identifies the item type this loader serves; Load still rechecks the type itself before
        /// building anything.
        /// </summary>
        public override NavItemTypes Type => NavItemTypes.SwitchInputConfig;

        /// <summary>
        /// Returns null when the item is not a switch input, has no variables, or its firmware is
        /// not an IValvarioFirmware.
        /// </summary>
        public override List<IVariablesGroup> Load(ITuningNavigationItem navItem)
        {
            // Each guard returns null instead of throwing, which callers treat as the item not
            // being handled here.
            if (navItem.ItemType != NavItemTypes.SwitchInputConfig)
                return null;

            // These count checks let the code below index VariablesGroups[0] and search a
            // non-empty list.
            if (navItem.VariablesGroups.Count < 1)
                return null;

            if (navItem.VariablesGroups[0].VariablesForDisplay.Count < 1)
                return null;

            // The pattern match binds fw, which every group and reference below is built with and
            // which supplies the enum lists.
            if (navItem.ParentFirmware is not IValvarioFirmware fw)
                return null;

            string navItemName = navItem.Name;
            List<IVariableReference> vars = navItem.VariablesGroups[0].VariablesForDisplay.ToList();
            // Keys match exactly; a missing key gives -1, and every row except Label is still
            // added with that ID, so visibility strings can then refer to Var[-1].
            int labelVarID = vars.Find(v => v.Key == "Label")?.VariableID ?? -1;
            int sourceVarID = vars.Find(v => v.Key == "Source")?.VariableID ?? -1;
            int configVarID = vars.Find(v => v.Key == "Config")?.VariableID ?? -1;
            int holdVarID = vars.Find(v => v.Key == "Hold")?.VariableID ?? -1;
            int lowThVarID = vars.Find(v => v.Key == "LowTh")?.VariableID ?? -1;
            int highThVarID = vars.Find(v => v.Key == "HighTh")?.VariableID ?? -1;
            int debounceVarID = vars.Find(v => v.Key == "Debounce")?.VariableID ?? -1;

            var sgs = new List<IVariablesGroup>();

            // Group names append Enable or Config to the item's name, e.g. "Switch1" yields
            // "Switch1Enable" and "Switch1Config".
            VariablesGroup enableVarsGroup = new(fw, $"{navItemName}Enable", null, null);
            // Only an ID above zero adds Label, so an ID of 0 is skipped as well as -1.
            if (labelVarID > 0)
                enableVarsGroup.AddVariableReference(new VariableReference(fw, enableVarsGroup, labelVarID, "Label", "Label", "", VariableReferenceTypes.Setting));
            // If no "SwitchInputSource" enum list exists, EnumListID falls back to -1.
            enableVarsGroup.AddVariableReference(new VariableReference(fw, enableVarsGroup, sourceVarID, "Source", "Source", "SwitchInputSource", VariableReferenceTypes.Setting) { EnumListID = fw.EnumLists.FindEnumListByKey("SwitchInputSource")?.ID ?? -1 });
            sgs.Add(enableVarsGroup);

            // The whole group is gated on Source: at Source 5 none of its rows show, and from 10
            // up each row follows its own condition.
            VariablesGroup configVarsGroup = new(fw, $"{navItemName}Config", null, null) { VisibilityString = $"Var[{sourceVarID}] >= 10" };
            // Config bits used below: bit 0 switch type, bit 1 pullup, bit 2 level or zone, bit 3
            // toggle, bit 5 pulldown.
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, configVarID, "Pullup", "Pullup", "Pullup", VariableReferenceTypes.Setting) { BitMask = 2, BitOffset = 1, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1 });

            // Pulldown is added only for firmware at or above this version, and its visibility
            // compares Source against five bound pairs, from 400 to 407 up to 600 to 607.
            if (fw.Version.IsNewerThanOrEqualTo(new VersionInfo(0, 27, 1, 0)))
                configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, configVarID, "Pulldown", "Pulldown", "Pulldown", VariableReferenceTypes.Setting) { BitMask = 32, BitOffset = 5, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1, VisibilityString = $"Var[{sourceVarID}] >= 400 && Var[{sourceVarID}] <= 407 || Var[{sourceVarID}] >= 450 && Var[{sourceVarID}] <= 457 || Var[{sourceVarID}] >= 500 && Var[{sourceVarID}] <= 507 || Var[{sourceVarID}] >= 550 && Var[{sourceVarID}] <= 557 || Var[{sourceVarID}] >= 600 && Var[{sourceVarID}] <= 607" });

            // Bit 0 selects the switch type, and the next two rows are chosen by it: 0 shows
            // Active Level, 1 shows Active Zone.
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, configVarID, "Switch Type", "SwitchType", "SwitchType", VariableReferenceTypes.Setting) { BitMask = 1, BitOffset = 0, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("SwitchType")?.ID ?? -1 });
            // Active Level and Active Zone share bit 2 (mask 4); only one is visible at a time, so
            // the bit means level or zone by switch type.
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, configVarID, "Active Level", "ActiveLevel", "SwitchActiveLevel", VariableReferenceTypes.Setting) { BitMask = 4, BitOffset = 2, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("IOLevel")?.ID ?? -1, VisibilityString = $"Var[{configVarID} m1 o0] == 0" });
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, configVarID, "Active Zone", "ActiveZone", "SwitchWindowZone", VariableReferenceTypes.Setting) { BitMask = 4, BitOffset = 2, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("SwitchWindowZone")?.ID ?? -1, VisibilityString = $"Var[{configVarID} m1 o0] == 1" });

            // Example: Config 9 (binary 1001) gives switch type 9 & 1 = 1, so Active Zone shows,
            // and toggle (9 & 8) >> 3 = 1, which also reveals Hold Time.
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, configVarID, "Toggle", "Toggle", "SwitchToggle", VariableReferenceTypes.Setting) { BitMask = 8, BitOffset = 3, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1 });
            // The threshold and debounce rows have no visibility strings, so they show whenever
            // the group does, whatever the switch type.
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, highThVarID, "High Threshold", "HighThreshold", "SwitchThreshold", VariableReferenceTypes.Setting));
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, lowThVarID, "Low Threshold", "LowThreshold", "SwitchThreshold", VariableReferenceTypes.Setting));
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, debounceVarID, "Debounce Time", "DebounceTime", "SwitchDebounceTime", VariableReferenceTypes.Setting));
            // Hold Time is visible only while Toggle (bit 3, mask 8) is on.
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, holdVarID, "Hold Time", "HoldTime", "SwitchHoldTime", VariableReferenceTypes.Setting) { VisibilityString = $"Var[{configVarID} m8 o3] == 1" });

            sgs.Add(configVarsGroup);

            // Callers receive the groups in the order added: Enable first, then Config.
            return sgs;
        }
    }
}
