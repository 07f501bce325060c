/*
 * Lists the interface languages that can be chosen; the type converter is given each Description
 * text for display, and the Default entry's text says it falls back to English.
 */
#region Usings
using Valvario.Common;
using System.ComponentModel;
#endregion

namespace CyreZa.Core;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]

public enum LanguageSelections
{
    [Description("System Default (English Fallback)")] Default = 0,
    [Description("English-US")] enUS = 1,
    [Description("German-DE")] deDE = 2,
    [Description("Japanese")] jaJP = 3,
    [Description("Polish")] plPL = 4,
    [Description("Spanish-MX")] esMX = 5
}
