/*
 * String extension helpers that take the text between delimiters, parse hex, filter characters,
 * strip or increment trailing numbers, and turn chars, bytes or bits into strings. Several of them
 * build their result by appending one character at a time.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Valvario.Common
{
    public static class StringHelper
    {
        /// <summary>
        /// Uses the first startChar and the last endChar. For example, "a(b(c)d)e" with '(' and ')'
        /// gives "b(c)d". A missing delimiter leaves that side untrimmed. If the delimiters cross
        /// or enclose nothing, as in "()", the original string is returned.
        /// </summary>
        public static string FindStringBetween(this string s, char startChar, char endChar)
        {
            int len = s.Length;
            int start = 0;
            int end = len - 1;

            for (int i = 0; i < len; i++)
            {
                if (s[i] == startChar)
                {
                    start = i + 1;
                    break;
                }
            }

            for (int i = len - 1; i >= 0; i--)
            {
                if (s[i] == endChar)
                {
                    end = i - 1;
                    break;
                }
            }

            if (end >= start)
                return s.Substring(start, end - start + 1);

            return s;
        }

        /// <summary>
        /// Parses up to four hex digits into one UTF-16 code unit. For example, "41" gives 'A'.
        /// Null, invalid or overflowing input is caught and gives '\0'.
        /// </summary>
        public static char HexToChar(string hex)
        {
            ushort c = 0;
            try
            {
                c = ushort.Parse(hex.ToUpper(), System.Globalization.NumberStyles.HexNumber);
            }
            catch { c = 0; }

            return (char)c;
        }

        /// <summary>
        /// Only a lowercase "0x" prefix is removed, so "0x1F" gives 31, while "0X1F" fails to parse
        /// and returns false. More than eight significant digits overflow and also return false.
        /// </summary>
        public static bool TryParseHex(this string hex, out uint val)
        {
            if (!hex.HasData())
            {
                val = 0;
                return false;
            }

            if (hex.StartsWith("0x"))
                hex = hex.Remove(0, 2);

            try
            {
                val = uint.Parse(hex.ToUpper(), System.Globalization.NumberStyles.HexNumber);
                return true;
            }
            catch
            {
                val = 0;
                return false;
            }
        }

        /// <summary>
        /// Removes spaces and the characters ( ) * / \ + - . &lt; &gt; ~ [ ] { }, and keeps
        /// everything else. Input without data is returned as it is.
        /// </summary>
        public static string RemoveSpecialCharacters(this string s)
        {
            if (!s.HasData())
                return s;

            char[] arr = s.ToCharArray();
            string ret = "";

            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] != ' '
                    && arr[i] != '(' & arr[i] != ')'
                    && arr[i] != '*' && arr[i] != '/' & arr[i] != '\\'
                    && arr[i] != '+' && arr[i] != '-'
                    && arr[i] != '.' && arr[i] != '<' && arr[i] != '>' && arr[i] != '~'
                    && arr[i] != '[' && arr[i] != ']' && arr[i] != '{' && arr[i] != '}'
                    )
                    ret += arr[i];
            }
            return ret;
        }

        /// <summary>
        /// Removes only the space character. Tabs and other whitespace are kept.
        /// </summary>
        public static string RemoveSpaces(this string s)
        {
            if (!s.HasData())
                return s;

            char[] arr = s.ToCharArray();
            string ret = "";

            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] != ' ')
                    ret += arr[i];
            }
            return ret;
        }

        /// <summary>
        /// Strips trailing digits, then trims. An all-digit string becomes empty. An empty string
        /// gives Substring(0, 0).
        /// </summary>
        public static string RemoveTrailingNumbers(this string s)
        {
            // For example, "Item 12" scans back to the space at index 4, so the substring is "Item
            // " and the trimmed result is "Item".
            int lastIndex = -1;

            for (int i = s.Length - 1; i >= 0; i--)
            {
                char c = s[i];
                if (c < '0' || c > '9')
                {
                    lastIndex = i;
                    break;
                }
            }

            return s.Substring(0, lastIndex + 1).Trim();
        }

        /// <summary>
        /// With endOnNullChar set, the result stops at the first '\0'. Otherwise null characters
        /// are copied into the string.
        /// </summary>
        public static string CharsToString(this char[] c, bool endOnNullChar = true)
        {
            string str = "";

            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] == '\0' & endOnNullChar == true)
                    break;
                str += c[i];
            }
            return str;
        }

        /// <summary>
        /// Each byte becomes the char with the same code, U+0000 to U+00FF. The bytes are not
        /// decoded as UTF-8.
        /// </summary>
        public static string BytesToString(Span<byte> bytes, bool endOnNullChar = true)
        {
            string str = "";

            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == (byte)0x00 & endOnNullChar == true)
                    break;
                str += (char)bytes[i];
            }
            return str;
        }

        [ExcludeFromCodeCoverage]
        public static string ToBitString(this byte b)
        {
            string ret = "";
            for (int i = 7; i >= 0; i--)
            {
                ret += ByteConverter.BitRead(b, i).ToString();
            }

            return ret;
        }

        /// <summary>
        /// Finds the last run of digits, adds one to it and keeps the text on both sides. For
        /// example, "File3.txt" becomes "File4.txt" and "File9" becomes "File10". With no digits,
        /// or a run too large for int, defaultSuffix is appended, so "Doc" becomes "Doc(copy)". A
        /// null input returns defaultSuffix alone.
        /// </summary>
        public static string IncrementLastNumber(string str, string defaultSuffix = "(copy)")
        {
            if (str == null)
                return defaultSuffix;

            string n = "";
            int firstIndex = -1;
            int lastIndex = -1;

            for (int i = str.Length - 1; i >= 0; i--)
            {
                if (str[i].IsNumeral())
                {
                    // The scan runs backwards, so each digit is added to the front to keep the
                    // digits in their original order.
                    n = str.Substring(i, 1) + n;
                    if (firstIndex < 0)
                        firstIndex = i;

                    lastIndex = i;
                }
                else if (n.Length > 0)
                {
                    break;
                }

            }
            if (n.Length > 0 && int.TryParse(n, out int incrementNumber))
            {
                int nInt = incrementNumber + 1;
                string res = "";

                if (lastIndex >= 0)
                    res += str.Substring(0, lastIndex) + nInt;

                if (firstIndex < str.Length - 1)
                    res += str.Substring(firstIndex + 1, str.Length - (firstIndex + 1));

                return res;
            }
            else
            {
                return str + defaultSuffix;
            }
        }
    }
}
