/*
 * Stores application settings as string values in the current user's registry hive, under one
 * fixed application key with an optional sub-path. A single private-constructed instance serves
 * the storage interface. Typed reads and writes convert values to and from strings, using the
 * invariant culture for floating-point and decimal values, so a stored setting parses the same way
 * under every culture.
 */
using System;
using System.Globalization;
using Valvario.Common;
using CyreZa.Core;
using Microsoft.Win32;

namespace CyreZa
{
    public class RegistryAccess : IAppConfigStorage
    {
        /// <summary>
        /// Every path below is relative to this key in HKEY_CURRENT_USER.
        /// </summary>
        static string REG_PATH_APP = @"SOFTWARE\Valvario\CyreZa";
        static readonly RegistryAccess _instance = new RegistryAccess();
        public static RegistryAccess Instance => _instance;

        RegistryAccess() { }

        // Implements IAppConfigStorage

        public string Read(string path, string key, string fallback = "") => ReadRegistryValue(path, key, fallback);

        public T Read<T>(string path, string key, T fallback) where T : struct
        {
            // The fallback is passed in as the read default, so a missing value comes back as the
            // fallback's own text and parses back to the fallback.
            string stringVal = ReadRegistryValue(path, key, Convert.ToString(fallback, CultureInfo.InvariantCulture));

            if (typeof(T).IsEnum)
            {
                // Enum.TryParse accepts either a member name or a number; any other text returns
                // the fallback.
                return Enum.TryParse(stringVal, out T resultEnum) ? resultEnum : fallback;
            }

            // Non-enum types rely on semantic invariance so that analysis settings are the same for all users in all languages and cultures.
            // https://learn.microsoft.com/en-us/dotnet/standard/base-types/parsing-numeric-strings#numeric-string-formats
            var ty = typeof(T);
            if (ty == typeof(double))
            {
                // Float plus AllowThousands accepts exponents and comma group separators, so
                // "1,234.5e1" reads as 12345.
                return double.TryParse(stringVal, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var r) ? (T)(object)r : fallback;
            }
            else if (ty == typeof(float))
            {
                return float.TryParse(stringVal, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var r) ? (T)(object)r : fallback;
            }
            else if (ty == typeof(decimal))
            {
                // NumberStyles.Number takes no exponent, so "1e3" fails here and the fallback is
                // returned.
                return decimal.TryParse(stringVal, NumberStyles.Number, CultureInfo.InvariantCulture, out var r) ? (T)(object)r : fallback;
            }
            else
            {
                try
                {
                    // Covers the remaining struct types such as int or bool; a conversion failure
                    // of any kind returns the fallback.
                    var val = Convert.ChangeType(stringVal, ty, CultureInfo.InvariantCulture);
                    return (T)val;
                }
                catch
                {
                    return fallback;
                }
            }
        }

        public void Write(string path, string key, string value) => WriteRegistryValue(path, key, value);

        public void Write<T>(string path, string key, T value) where T : struct
        {
            string stringVal;

            var ty = typeof(T);
            if (ty == typeof(double) || ty == typeof(float) || ty == typeof(decimal))
            {
                stringVal = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            else
            {
                // Other types use their own ToString; enums are written by name, which
                // Enum.TryParse reads back.
                stringVal = value.ToString();
            }

            WriteRegistryValue(path, key, stringVal);
        }

        // Helpers

        string ReadRegistryValue(string path, string key, string fallback = "")
        {
            var registryPath = REG_PATH_APP;
            if (path.HasData())
            {
                registryPath += @"\" + path;
            }

            var sKey = Registry.CurrentUser.OpenSubKey(registryPath);
            // The cast expects a string value; a missing key or value gives null, which falls
            // through to the fallback, and a null fallback yields "".
            string result = (string)sKey?.GetValue(key);

            return result ?? fallback ?? "";
        }

        void WriteRegistryValue(string path, string key, string value)
        {
            // Nothing is written when the key or value has no data, so an existing registry value
            // is left unchanged rather than cleared.
            if (!key.HasData())
            {
                return;
            }
            if (!value.HasData())
            {
                return;
            }
            
            var registryPath = REG_PATH_APP;
            if (path.HasData())
            {
                registryPath += @"\" + path;
            }

            // CreateSubKey opens the key, creating any missing part of the path first, and returns
            // it writable.
            RegistryKey regKey = Registry.CurrentUser.CreateSubKey(registryPath);
            regKey.SetValue(key, value);
            regKey.Close();
        }
    }
}
