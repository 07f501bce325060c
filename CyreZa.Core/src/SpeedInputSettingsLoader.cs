/*
 * Builds an enable group and a config group of setting references for a speed input navigation
 * item, using variable IDs found by key in the item's first group. The config group, hidden unless
 * the source value is 10 or more, maps bits of one Config variable to pull and level options and
 * adds tooth count, minimum speed, correction and filter entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Valvario.Common;

namespace CyreZa.Core
{
    public class SpeedInputSettingsLoader : SettingsLoader
    {
        public override NavItemTypes Type => NavItemTypes.SpeedInputConfig;

        /// <summary>
        /// Returns null when the item is not a speed input, has no variables, or its firmware is
        /// not an IValvarioFirmware.
        /// </summary>
        public override List<IVariablesGroup> Load(ITuningNavigationItem navItem)
        {
            // The item type is checked again inside Load, so a call with any other item type gets
            // null.
            if (navItem.ItemType != NavItemTypes.SpeedInputConfig)
                return null;

            if (navItem.VariablesGroups.Count < 1)
                return null;

            if (navItem.VariablesGroups[0].VariablesForDisplay.Count < 1)
                return null;

            if (navItem.ParentFirmware is not IValvarioFirmware fw)
                return null;

            string navItemName = navItem.Name;
            List<IVariableReference> vars = navItem.VariablesGroups[0].VariablesForDisplay.ToList();
            // Keys missing from the first group give -1; only Label is skipped on a non-positive
            // ID, while every other entry is added with whatever ID was found.
            int labelVarID = vars.Find(v => v.Key == "Label")?.VariableID ?? -1;
            int sourceVarID = vars.Find(v => v.Key == "Source")?.VariableID ?? -1;
            int configVarID = vars.Find(v => v.Key == "Config")?.VariableID ?? -1;
            int teethVarID = vars.Find(v => v.Key == "Teeth")?.VariableID ?? -1;
            int minVarID = vars.Find(v => v.Key == "Min")?.VariableID ?? -1;
            int corrVarID = vars.Find(v => v.Key == "Corr")?.VariableID ?? -1;
            int filterVarID = vars.Find(v => v.Key == "Filter")?.VariableID ?? -1;

            var sgs = new List<IVariablesGroup>();

            VariablesGroup enableVarsGroup = new(fw, $"{navItemName}Enable", null, null);
            if (labelVarID > 0)
                enableVarsGroup.AddVariableReference(new VariableReference(fw, enableVarsGroup, labelVarID, "Label", "Label", "", VariableReferenceTypes.Setting));

            // Source uses the FreqInputSource enum list, or -1 when the firmware has no list under
            // that key.
            enableVarsGroup.AddVariableReference(new VariableReference(fw, enableVarsGroup, sourceVarID, "Source", "Source", "MappedInputSource", VariableReferenceTypes.Setting) { EnumListID = fw.EnumLists.FindEnumListByKey("FreqInputSource")?.ID ?? -1 });
            sgs.Add(enableVarsGroup);

            VariablesGroup configVarsGroup = new(fw, $"{navItemName}Config", null, null) { VisibilityString = $"Var[{sourceVarID}] >= 10" };
            // Config bits here: bit 0 active level, bit 1 pullup, bit 2 pulldown; the pulldown
            // entry shows only for source values 450 through 457.
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, configVarID, "Pullup", "Pullup", "PullupMtc", VariableReferenceTypes.Setting) { BitMask = 2, BitOffset = 1, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1 });
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, configVarID, "Pulldown", "Pulldown", "PulldownMtc", VariableReferenceTypes.Setting) { BitMask = 4, BitOffset = 2, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1, VisibilityString = $"Var[{sourceVarID}] >= 450 && Var[{sourceVarID}] <= 457" });

            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, configVarID, "Active Level", "ActiveLevel", "ActiveLevel", VariableReferenceTypes.Setting) { BitMask = 1, BitOffset = 0, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("IOLevel")?.ID ?? -1 });
            // These four entries carry no mask or raw range, so each refers to its whole variable.
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, teethVarID, "Sensor Tooth Count", "SensorToothCount", "SpeedToothCount", VariableReferenceTypes.Setting));
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, minVarID, "Minimum Valid Speed", "MinValidSpeed", "MinValidSpeed", VariableReferenceTypes.Setting));
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, corrVarID, "Correction", "Correction", "SpeedInputCorrectionFactor", VariableReferenceTypes.Setting));
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, filterVarID, "Filter", "Filter", "SpeedInputFilter", VariableReferenceTypes.Setting));

            sgs.Add(configVarsGroup);

            // The list holds two groups, enable first.
            return sgs;
        }
    }
}
