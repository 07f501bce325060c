/*
 * Builds two display groups of setting references for a mapped input navigation item, from the
 * variables listed in the item's first existing group. Load looks up each variable ID by key. It
 * then fills an enable group with label, source and fault-value entries, and a config group of
 * bit-field entries over Config0 and Config1 and their linked value variables. Many entries carry
 * visibility expressions keyed on the source ID or on bits of Config0 and Config1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Valvario.Common;

namespace CyreZa.Core
{
    public class MappedSettingsLoader : SettingsLoader
    {
        public override NavItemTypes Type => NavItemTypes.MappedInputConfig;

        /// <summary>
        /// Returns null when the item is not a mapped input, has no variables, or its firmware is
        /// not an IValvarioFirmware; callers must handle null as "not handled by this loader".
        /// </summary>
        public override List<IVariablesGroup> Load(ITuningNavigationItem navItem)
        {
            // Load repeats the check made by Type, so an item of any other type passed in directly
            // still yields null.
            if (navItem.ItemType != NavItemTypes.MappedInputConfig)
                return null;

            if (navItem.VariablesGroups.Count < 1)
                return null;

            if (navItem.VariablesGroups[0].VariablesForDisplay.Count < 1)
                return null;

            if (navItem.ParentFirmware is not IValvarioFirmware fw)
                return null;

            string navItemName = navItem.Name;
            List<IVariableReference> vars = navItem.VariablesGroups[0].VariablesForDisplay.ToList();
            // Each lookup takes the first entry with the exact key, so with duplicate keys only
            // the first counts, and falls back to -1 when none matches. The IDs also go into the
            // visibility strings below, so a missing Source key gives strings such as Var[-1] >=
            // 10.
            int labelVarID = vars.Find(v => v.Key == "Label")?.VariableID ?? -1;
            int sourceVarID = vars.Find(v => v.Key == "Source")?.VariableID ?? -1;
            int config0VarID = vars.Find(v => v.Key == "Config0")?.VariableID ?? -1;
            int config1VarID = vars.Find(v => v.Key == "Config1")?.VariableID ?? -1;
            int clampLoVarID = vars.Find(v => v.Key == "ClampLo")?.VariableID ?? -1;
            int clampHiVarID = vars.Find(v => v.Key == "ClampHi")?.VariableID ?? -1;
            int errorLoVarID = vars.Find(v => v.Key == "ErrorLo")?.VariableID ?? -1;
            int errorHiVarID = vars.Find(v => v.Key == "ErrorHi")?.VariableID ?? -1;
            int delayLoVarID = vars.Find(v => v.Key == "DelayLo")?.VariableID ?? -1;
            int delayHiVarID = vars.Find(v => v.Key == "DelayHi")?.VariableID ?? -1;
            int filterVarID = vars.Find(v => v.Key == "Filter")?.VariableID ?? -1;
            int unusedVarID = vars.Find(v => v.Key == "ErrorValue")?.VariableID ?? -1;
            int rtCfgVarID = vars.Find(v => v.Key == "RtCfg")?.VariableID ?? -1;

            var sgs = new List<IVariablesGroup>();

            // Group keys come from the item name, e.g. an item named Input3 gives Input3Enable
            // and, later, Input3Config.
            VariablesGroup enableVarsGroup = new(fw, $"{navItemName}Enable", null, null);

            // Label, RtCfg and ErrorValue entries are added only for IDs above zero, so a missing
            // key (-1) or an ID of 0 drops them; Source, Config0 and the rest are added even when
            // their lookup returned -1.
            if (labelVarID > 0)
                enableVarsGroup.AddVariableReference(new VariableReference(fw, enableVarsGroup, labelVarID, "Label", "Label", "", VariableReferenceTypes.Setting));

            enableVarsGroup.AddVariableReference(new VariableReference(fw, enableVarsGroup, sourceVarID, "Source", "Source", "MappedInputSource", VariableReferenceTypes.Setting));

            // Mask 7 with offset 0 selects bits 0 to 2 of the RtCfg variable.
            if (rtCfgVarID > 0)
                enableVarsGroup.AddVariableReference(new VariableReference(fw, enableVarsGroup, rtCfgVarID, "Decimal Places", "DecimalPlaces", "", VariableReferenceTypes.Setting) { BitMask = 7, BitOffset = 0, RawMin = 0, RawMax = 15 });

            // Bit 1 of Config0 (mask 2, offset 1), shown through the OnOff enum list or -1 if that
            // list is not found; visible only while the source value is 0.
            enableVarsGroup.AddVariableReference(new VariableReference(fw, enableVarsGroup, config0VarID, "Use Error Value When Off", "UseErrorValueWhenOff", "UseErrorValueWhenOff", VariableReferenceTypes.Setting) { BitMask = 2, BitOffset = 1, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1, VisibilityString = $"Var[{sourceVarID}] == 0" });

            // The m2 o1 term matches the mask and offset of the entry above, so the fault value
            // shows only when the source is 0 and that Config0 bit is set.
            if (unusedVarID > 0)
                enableVarsGroup.AddVariableReference(new VariableReference(fw, enableVarsGroup, unusedVarID, "Fault Value", "FaultValue", "MappedInputError", VariableReferenceTypes.Setting) { VisibilityString = $"Var[{sourceVarID}] == 0 && Var[{config0VarID} m2 o1] > 0" });

            sgs.Add(enableVarsGroup);

            // Every entry in this group is hidden together while the source value is below 10;
            // with a source ID of 12 the string reads Var[12] >= 10.
            VariablesGroup configVarsGroup = new(fw, $"{navItemName}Config", null, null) { VisibilityString = $"Var[{sourceVarID}] >= 10" };

            // Entries with variable ID -1 and a "-" label sit before the Config0 section and
            // between the clamp and error sections.
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, -1, "-", "", "", VariableReferenceTypes.Setting));
            // Config0 bits used in this file: bit 0 Pullup, bit 1 the error-when-off flag, bits 2
            // and 3 ratiometric correction, bit 5 Pulldown; none overlap.
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, config0VarID, "Pullup", "Pullup", "Pullup", VariableReferenceTypes.Setting) { BitMask = 1, BitOffset = 0, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1 });

            if (fw.Version.IsNewerThanOrEqualTo(new VersionInfo(0, 27, 1, 0)))
                configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, config0VarID, "Pulldown", "Pulldown", "Pulldown", VariableReferenceTypes.Setting) { BitMask = 32, BitOffset = 5, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1, VisibilityString = $"Var[{sourceVarID}] >= 400 && Var[{sourceVarID}] <= 407 || Var[{sourceVarID}] >= 450 && Var[{sourceVarID}] <= 457 || Var[{sourceVarID}] >= 500 && Var[{sourceVarID}] <= 507 || Var[{sourceVarID}] >= 550 && Var[{sourceVarID}] <= 557 || Var[{sourceVarID}] >= 600 && Var[{sourceVarID}] <= 607" });

            // Mask 12 is binary 1100, so with offset 2 the field spans bits 2 and 3, enough for
            // the raw range 0 to 2.
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, config0VarID, "Ratiometric Correction", "RatiometricCorrection", "RatiometricCorrection", VariableReferenceTypes.Setting) { BitMask = 12, BitOffset = 2, RawMin = 0, RawMax = 2, EnumListID = fw.EnumLists.FindEnumListByKey("RatiometricCorrection")?.ID ?? -1 });

            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, filterVarID, "Filter", "Filter", "MappedInputFilter", VariableReferenceTypes.Setting)
            {
                RawMin = 0,
                RawMax = 10000
            });

            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, -1, "-", "", "", VariableReferenceTypes.Setting));

            // Config1 holds single-bit flags: bits 0 and 1 clamp low and high, 2 and 3 error
            // detection low and high, 4 and 5 the DTC flags, 6 auto clear.
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, config1VarID, "Clamp Low", "ClampLow", "MappedInputClamp", VariableReferenceTypes.Setting) { BitMask = 1, BitOffset = 0, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1 });
            // Each value entry's visibility term repeats the mask and offset of the flag before
            // it, here m1 o0, so the value shows only while that flag reads 1.
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, clampLoVarID, "Clamp Low Value", "ClampLowValue", "MappedInputClamp", VariableReferenceTypes.Setting) { VisibilityString = $"Var[{config1VarID} m1 o0] == 1" });
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, config1VarID, "Clamp High", "ClampHigh", "MappedInputClamp", VariableReferenceTypes.Setting) { BitMask = 2, BitOffset = 1, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1 });
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, clampHiVarID, "Clamp High Value", "ClampHighValue", "MappedInputClamp", VariableReferenceTypes.Setting) { VisibilityString = $"Var[{config1VarID} m2 o1] == 1" });

            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, -1, "-", "", "", VariableReferenceTypes.Setting));

            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, config1VarID, "Error Detection Low", "ErrorLowEnable", "MappedInputError", VariableReferenceTypes.Setting) { BitMask = 4, BitOffset = 2, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1 });
            // The low-error value, delay and DTC entries share the m4 o2 term, so setting bit 2 of
            // Config1 reveals all three; the high set below does the same with m8 o3.
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, errorLoVarID, "Error Low Min", "ErrorLowValue", "MappedInputError", VariableReferenceTypes.Setting) { VisibilityString = $"Var[{config1VarID} m4 o2] == 1" });
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, delayLoVarID, "Error Low Delay", "ErrorLowDelay", "MappedInputError", VariableReferenceTypes.Setting) { VisibilityString = $"Var[{config1VarID} m4 o2] == 1" });
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, config1VarID, "DTC Low", "DTCLow", "MappedInputDTC", VariableReferenceTypes.Setting) { BitMask = 16, BitOffset = 4, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1, VisibilityString = $"Var[{config1VarID} m4 o2] == 1" });

            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, config1VarID, "Error Detection High", "ErrorHighEnable", "MappedInputError", VariableReferenceTypes.Setting) { BitMask = 8, BitOffset = 3, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1 });
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, errorHiVarID, "Error High Max", "ErrorHighValue", "MappedInputError", VariableReferenceTypes.Setting) { VisibilityString = $"Var[{config1VarID} m8 o3] == 1" });
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, delayHiVarID, "Error High Delay", "ErrorHighDelay", "MappedInputError", VariableReferenceTypes.Setting) { VisibilityString = $"Var[{config1VarID} m8 o3] == 1" });
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, config1VarID, "DTC High", "DTCLow", "MappedInputDTC", VariableReferenceTypes.Setting) { BitMask = 32, BitOffset = 5, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1, VisibilityString = $"Var[{config1VarID} m8 o3] == 1" });
            configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, config1VarID, "Error Auto Clear", "ErrorAutoClear", "MappedInputDTC", VariableReferenceTypes.Setting) { BitMask = 64, BitOffset = 6, RawMin = 0, RawMax = 1, EnumListID = fw.EnumLists.FindEnumListByKey("OnOff")?.ID ?? -1 });

            // When ErrorValue exists, a second reference to it is added here with an empty
            // visibility string, alongside the one in the enable group.
            if (unusedVarID > 0)
                configVarsGroup.AddVariableReference(new VariableReference(fw, configVarsGroup, unusedVarID, "Fault Value", "FaultValue", "MappedInputError", VariableReferenceTypes.Setting) { VisibilityString = "" });

            sgs.Add(configVarsGroup);

            // The result holds the enable group then the config group, in that order.
            return sgs;
        }
    }
}
