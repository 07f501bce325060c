/*
 * Static helpers, most callable as XmlNode extensions, that read one XML attribute and convert it
 * to a string, enum or number. A missing attribute or unparsable text returns the fallback. With
 * throwOnFailure set, these cases throw a plain Exception with a short message instead, so the
 * original parse exception type never reaches the caller. Two nested classes hold name constants
 * for the logging layout file.
 */
using System.Globalization;
using System.Xml;
using Valvario.Common;

namespace CyreZa.Core;

public static class XMLParser
{
    #region METHODS

    /// <summary>
    /// Only an absent attribute triggers the fallback; an attribute that is present but empty, as
    /// attr="", returns the empty string.
    /// </summary>
    public static string AttributeToString(this XmlNode node, string key, string fallback = "", bool throwOnFailure = false)
    {
        var result = node.Attributes.GetNamedItem(key)?.Value;
        var value = fallback;

        if (result is not null) value = result;
        else if (throwOnFailure) throw new Exception($"Failed to find [{key}] attribute in xml node {node.Name}.");

        return value;
    }

    /// <summary>
    /// Reads the attribute as text, then parses it case-insensitively, so "closed" matches a member
    /// named Closed.
    /// </summary>
    public static T AttributeToEnum<T>(this XmlNode node, string key, T fallback = default, bool throwOnFailure = false)
        where T : struct
    {
        var fallbackText = fallback.ToString();

        try
        {
            // This call throws only when throwOnFailure is set; otherwise a missing attribute
            // quietly becomes the fallback text.
            fallbackText = AttributeToString(node, key, fallback.ToString(), throwOnFailure);
        }
        catch
        {
            if (throwOnFailure) throw new Exception($"Failed to find [{key}] attribute in xml node {node.Name}.");
        }

        var returnValue = fallback;
        // Empty text (for example attr="") yields the fallback.
        if (fallbackText.HasData())
        {
            // Enum.TryParse also accepts numeric text, so "7" yields the value 7 even when no
            // member has it; text that matches nothing falls back or throws.
            if (Enum.TryParse<T>(fallbackText, true, out var enumValue)) returnValue = enumValue;
            else if (throwOnFailure) throw new Exception($"Enum value \"{fallbackText}\" not recognised");
        }

        return returnValue;
    }

    /// <summary>
    /// Examples: "42" gives 42, while "4.2" or "3000000000" (beyond int range) fail to parse and
    /// give the fallback.
    /// </summary>
    public static int AttributeToInt(this XmlNode node, string key, int fallback = 0, bool throwOnFailure = false)
    {
        var result = node.Attributes.GetNamedItem(key)?.Value;
        var value = fallback;

        // Integers parse with the current culture. Floats and doubles use the invariant culture, so
        // "1.5" reads the same on every locale, as the writers write it.
        if (result is not null)
            try
            {
                value = int.Parse(result);
            }
            catch
            {
                value = fallback;
                if (throwOnFailure) throw new Exception($"Failed to parse {key} to int.");
            }
        else if (throwOnFailure) throw new Exception($"Failed to find [{key}] attribute in xml node {node.Name}.");

        return value;
    }

    /// <summary>
    /// Negative text such as "-1" cannot parse as uint, so it falls back.
    /// </summary>
    public static uint AttributeToUInt(this XmlNode node, string key, uint fallback = 0, bool throwOnFailure = false)
    {
        var result = node.Attributes.GetNamedItem(key)?.Value;
        var value = fallback;

        if (result is not null)
            try
            {
                value = uint.Parse(result);
            }
            catch
            {
                value = fallback;
                if (throwOnFailure) throw new Exception($"Failed to parse {key} to int.");
            }
        else if (throwOnFailure) throw new Exception($"Failed to find [{key}] attribute in xml node {node.Name}.");

        return value;
    }

    /// <summary>
    /// Not declared with this, so it is called as XMLParser.AttributeToHex(node, key); the hex text
    /// it accepts is whatever TryParseHex allows.
    /// </summary>
    public static uint AttributeToHex(XmlNode node, string key, uint fallback = 0, bool throwOnFailure = false)
    {
        var result = node.Attributes.GetNamedItem(key)?.Value;
        var value = fallback;

        if (result is not null)
        {
            var valid = result.TryParseHex(out value);
            if (!valid)
            {
                // Needed because TryParseHex has already written value through its out parameter;
                // without this, a failed parse would leave that output in place of the fallback.
                value = fallback;
                if (throwOnFailure) throw new Exception($"Failed to parse {key} to hex.");
            }
        }
        else if (throwOnFailure) throw new Exception($"Failed to find [{key}] attribute in xml node {node.Name}.");

        return value;
    }

    /// <summary>
    /// Like AttributeToInt but with the long range, so "3000000000" parses here; it too is called
    /// without extension syntax.
    /// </summary>
    public static long AttributeToLong(XmlNode node, string key, long fallback = 0, bool throwOnFailure = false)
    {
        var result = node.Attributes.GetNamedItem(key)?.Value;
        var value = fallback;

        if (result is not null)
            try
            {
                value = long.Parse(result);
            }
            catch
            {
                value = fallback;
                if (throwOnFailure) throw new Exception($"Failed to parse {key} to int.");
            }
        else if (throwOnFailure) throw new Exception($"Failed to find [{key}] attribute in xml node {node.Name}.");

        return value;
    }

    /// <summary>
    /// Example: "2.5" gives 2.5f, while "abc" gives the fallback; it is called without extension
    /// syntax.
    /// </summary>
    public static float AttributeToFloat(XmlNode node, string key, float fallback = 0f, bool throwOnFailure = false)
    {
        var result = node.Attributes.GetNamedItem(key)?.Value;
        var value = fallback;

        if (result is not null)
            try
            {
                value = float.Parse(result, CultureInfo.InvariantCulture);
            }
            catch
            {
                value = fallback;
                if (throwOnFailure) throw new Exception($"Failed to parse {key} to float.");
            }
        else if (throwOnFailure) throw new Exception($"Failed to find [{key}] attribute in xml node {node.Name}.");

        return value;
    }

    /// <summary>
    /// Same rules as AttributeToFloat, at double precision, and callable as an extension.
    /// </summary>
    public static double AttributeToDouble(this XmlNode node, string key, double fallback = 0.0, bool throwOnFailure = false)
    {
        var result = node.Attributes.GetNamedItem(key)?.Value;
        var value = fallback;

        if (result is not null)
            try
            {
                value = double.Parse(result, CultureInfo.InvariantCulture);
            }
            catch
            {
                value = fallback;
                if (throwOnFailure) throw new Exception($"Failed to parse {key} to double.");
            }
        else if (throwOnFailure) throw new Exception($"Failed to find [{key}] attribute in xml node {node.Name}.");

        return value;
    }

    /// <summary>
    /// bool.Parse accepts true or false in any letter case, with surrounding spaces, so "True"
    /// works while "1" or "yes" fall back or throw.
    /// </summary>
    public static bool AttributeToBool(this XmlNode node, string key, bool fallback = false, bool throwOnFailure = false)
    {
        var result = node.Attributes.GetNamedItem(key)?.Value;
        var value = fallback;

        if (result is not null)
            try
            {
                value = bool.Parse(result);
            }
            catch
            {
                value = fallback;
                if (throwOnFailure) throw new Exception($"Failed to parse {key} to bool.");
            }
        else if (throwOnFailure) throw new Exception($"Failed to find [{key}] attribute in xml node {node.Name}.");

        return value;
    }

    #endregion

    /// <summary>
    /// Element names of the logging layout file (.llf).
    /// </summary>
    public static class ParserTokens
    {
        public const string ValvarioLoggingLayout = "ValvarioLoggingLayout";
        public const string Tabs = "Tabs";
    }

    /// <summary>
    /// Attribute names of the logging layout file (.llf); the LoggingLayout reader uses the same.
    /// </summary>
    public static class AttributeNames
    {
        public const string CreationDate = "CreationDate";
        public const string Device = "Device";
        public const string Title = "Title";
        public const string Description = "Description";
    }
}
