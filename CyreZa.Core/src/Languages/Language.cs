/*
 * Keeps the app-wide language choice in one shared instance, stores it in the Options/Language
 * entry of AppConfig, and turns its enum names into culture names. The SelectedLanguage getter
 * reads that entry again on every access. Because of this, SetLanguage compares against the stored
 * value before writing the new one. SetAppLanguage records the main thread's culture and, unless
 * Default is selected, applies the chosen culture. GetLanguageListStrings only shows the system
 * culture in its first entry after SetAppLanguage has run. The static Find methods look up keys in
 * separate resource tables and share one fallback rule.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Threading;
using Valvario.Common;

namespace CyreZa.Core.Languages
{
    public class Language
    {
        /// <summary>
        /// Stays null until SetAppLanguage runs; until then GetLanguageListStrings shows a generic
        /// label in its first entry.
        /// </summary>
        public static CultureInfo? SystemCulture { get; private set; } = null;
        /// <summary>
        /// The constructor is private, so this eager instance is the only one and all callers share
        /// it through Instance.
        /// </summary>
        private static readonly Language _instance = new();
        /// <summary>
        /// Overwritten on every read of SelectedLanguage, so it only caches the last value read
        /// from or written to AppConfig.
        /// </summary>
        private LanguageSelections _selectedLanguage;
        private static string StringNotFound => "";

        public static Language Instance
        {
            get
            {
                return _instance;
            }
        }

        public int LanguageIndex
        {
            get
            {
                return (int)SelectedLanguage;
            }
        }

        public LanguageSelections SelectedLanguage
        {
            get
            {
                var retVal = LanguageSelections.Default;
                // The stored setting wins over the cached field, so a change written to AppConfig
                // elsewhere shows up on the next read.
                var setting = AppConfig.Read("Options", "Language", LanguageSelections.Default.ToString());

                if (setting != null)
                {
                    try
                    {
                        retVal = (LanguageSelections)Enum.Parse(typeof(LanguageSelections), setting);
                    }
                    catch
                    {
                        // A stored name that is not an enum member makes Enum.Parse throw; the
                        // choice then falls back to Default.
                        retVal = LanguageSelections.Default;
                    }
                }

                _selectedLanguage = retVal;
                return _selectedLanguage;
            }

            set
            {
                _selectedLanguage = value;
                // Persists immediately, so the choice survives a restart and every later getter
                // call returns it.
                AppConfig.Write("Options", "Language", _selectedLanguage.ToString());
            }
        }

        private Language()
        {
        }

        /// <summary>
        /// Returns display names in enum order, with index 0 for the system default.
        /// SetLanguage(int) casts a list index straight back to the enum, so the enum values must
        /// run 0, 1, 2 and so on in declaration order. Every name after the first must be a culture
        /// code without its hyphen; otherwise GetCultureInfo throws.
        /// </summary>
        public static string[] GetLanguageListStrings()
        {
            string[] enumNames = Enum.GetNames(typeof(LanguageSelections));

            // Same length as the name list; the loop fills indexes 1 to Length-1.
            var niceNames = new string[enumNames.Length];

            niceNames[0] = "System Default";
            if(SystemCulture != null)
            {
                niceNames[0] = $"System: {SystemCulture.DisplayName} ({SystemCulture.Name})";
            }

            for (int i = 1; i < enumNames.Length; i++)
            {
                // A hyphen goes in after the first two characters. For example, a name "deDE"
                // becomes "de-DE"; a name shorter than two characters makes Insert throw.
                enumNames[i] = enumNames[i].Insert(2, "-");

                var cultInfo = CultureInfo.GetCultureInfo(enumNames[i]);

                niceNames[i] = cultInfo.DisplayName + " (" + cultInfo.Name + ")";
            }

            return niceNames;
        }

        public bool SetLanguage(int index)
        {
            // The index is clamped to the last list index before the cast, so out-of-range input maps
            // to the end of the range rather than throwing.
            var selLang = (LanguageSelections)index.LimitToRange(0, GetLanguageListStrings().Length - 1);
            return SetLanguage(selLang);
        }

        /// <summary>
        /// Returns true only when the requested language differs from the stored one. The setter
        /// runs either way, so AppConfig is rewritten even when nothing changed.
        /// </summary>
        public bool SetLanguage(LanguageSelections language)
        {
            bool retVal = false;

            if (SelectedLanguage != language)
            {
                retVal = true;
            }

            SelectedLanguage = language;

            return retVal;
        }

        public void SetAppLanguage(Thread mainThread)
        {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Thread.CurrentCulture' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            // Records the culture the main thread started with, so the language list can label the
            // Default entry with it.
            SystemCulture = mainThread.CurrentCulture;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'Thread.CurrentCulture' is unsupported on: 'ios', 'maccatalyst', 'tvos'

            // With Default selected, the UI culture is left as the system set it.
            if (SelectedLanguage != LanguageSelections.Default)
            {
                CultureInfo? culture = null;
                // Same name-to-culture conversion as GetLanguageListStrings, for example "deDE" to
                // "de-DE".
                var primaryLanguage = SelectedLanguage.ToString().Insert(2, "-");

                Factory.Logger.Log("Setting language to " + primaryLanguage + "."
                    , Valvario.Common.LogLevel.Informative);

                try
                {
                    culture = CultureInfo.GetCultureInfo(primaryLanguage);
                }
                catch (Exception ex)
                {
                    // An unknown culture name is logged here and the UI culture stays unchanged.
                    Factory.Logger.Log(ex, "Failed to set language.");
                }

                if(culture != null)
                    Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        /// <summary>
        /// Looks the key up in StringsGeneral using that class's Culture setting. A miss with a
        /// fallback returns the fallback with StringNotFound appended. A miss without a fallback
        /// returns null. Every Find method below follows this same rule, each with its own resource
        /// table.
        /// </summary>
        public static string? FindLanguageString(string key, string? fallback = null)
        {
            var retStr = StringsGeneral.ResourceManager.GetString(key, StringsGeneral.Culture);

            if(retStr == null && fallback != null)
            {
                return fallback + Language.StringNotFound;
            }

            return retStr;
        }
        /// <summary>
        /// Same lookup rule as FindLanguageString, reading from StringsVariables.
        /// </summary>
        public static string? FindVariableString(string key, string? fallback = null)
        {
            var retStr = StringsVariables.ResourceManager.GetString(key, StringsVariables.Culture);

            if (retStr == null && fallback != null)
            {
                return fallback + Language.StringNotFound;
            }

            return retStr;
        }

        /// <summary>
        /// Same lookup rule, reading from StringsRuntimes.
        /// </summary>
        public static string? FindRuntimeString(string key, string? fallback = null)
        {
            var retStr = StringsRuntimes.ResourceManager.GetString(key, StringsRuntimes.Culture);

            if (retStr == null && fallback != null)
            {
                return fallback + Language.StringNotFound;
            }

            return retStr;
        }

        /// <summary>
        /// Same lookup rule, reading from StringsNavigation.
        /// </summary>
        public static string? FindNavigationString(string key, string? fallback = null)
        {
            var retStr = StringsNavigation.ResourceManager.GetString(key, StringsNavigation.Culture);

            if (retStr == null && fallback != null)
            {
                return fallback + Language.StringNotFound;
            }

            return retStr;
        }

        /// <summary>
        /// Same lookup rule, reading from StringsHelp.
        /// </summary>
        public static string? FindHelpString(string key, string? fallback = null)
        {
            var retStr = StringsHelp.ResourceManager.GetString(key, StringsHelp.Culture);

            if (retStr == null && fallback != null)
            {
                return fallback + Language.StringNotFound;
            }

            return retStr;
        }

        /// <summary>
        /// Same lookup rule, reading the key from StringsEnums.
        /// </summary>
        public static string? FindStatusString(string key, string? fallback = null)
        {
            var retStr = StringsEnums.ResourceManager.GetString(key, StringsEnums.Culture);

            if (retStr == null && fallback != null)
            {
                return fallback + Language.StringNotFound;
            }

            return retStr;
        }

        /// <summary>
        /// Same lookup rule, reading from StringsEnumDescriptions.
        /// </summary>
        public static string? FindEnumDescriptionString(string key, string? fallback = null)
        {
            var retStr = StringsEnumDescriptions.ResourceManager.GetString(key, StringsEnumDescriptions.Culture);

            if (retStr == null && fallback != null)
            {
                return fallback + Language.StringNotFound;
            }

            return retStr;
        }
    }
    
}
