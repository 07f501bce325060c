using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Linq;
using System.ComponentModel;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Valvario.Common
{
	public static class InputExtensions
	{
		/// <summary>
		/// The enum values are character codes of a sample character per class, e.g. Alpha is 'A'
		/// and Numeral is '0'.
		/// </summary>
		public enum CharTypes
		{
			CharTypeNull = 0x00 ,
			CharTypeSpace = 0x20,
			CharTypeBrace = 0x28,
			CharTypeAlpha = 0x41,
			CharTypeNumeral = 0x30,
			CharTypeTerminator = 0x3B,
			CharTypeOperator = 0X3D,
			CharTypeOther = 0x7F,
		}

		/// <summary>
		/// These match any disallowed character. The callers negate the result, so "no match" means
		/// the text is valid.
		/// </summary>
		static readonly Regex _regexNumericOnly = new Regex("[^0-9-]+"); //regex that matches disallowed text - 0-9 only
		static readonly Regex _regexPosNumericOnly = new Regex("[^0-9]+"); //regex that matches disallowed text - 0-9 only
		/// <summary>
		/// Only the character set is checked, not the layout. Text like "1-.2" or "--" passes.
		/// </summary>
		static readonly Regex _regexDecimalOnly = new Regex("[^0-9-.]+"); //regex that matches disallowed text - 0-9 . and - only
		static readonly Regex _regexPosDecimalOnly = new Regex("[^0-9.]+"); //regex that matches disallowed text - 0-9 and . only


		public static bool CaseInsensitiveContains(this string text, string value, StringComparison stringComparison= StringComparison.CurrentCultureIgnoreCase)
		{
			if (value == null)
			{
				return false;
			}
			// A null text gives null from the ?. operator, and null >= 0 is false, so the result
			// is false.
			return text?.IndexOf(value, stringComparison) >= 0;
		}



		public static bool IsNumeral(this char c)
		{
			// Only ASCII digits count, unlike char.IsDigit, which accepts other Unicode digits.
			if((c >= '0')&& (c <= '9'))
			{
				return true;
			}
			return false;
		}

		public static bool IsHexNumeral(this char c)
		{
			if (((c >= '0') && (c <= '9')) 
				|| ((c >= 'a') && (c <= 'f')) 
				|| ((c >= 'A') && (c <= 'F'))
				)
			{
				return true;
			}
			return false;
		}

		public static CharTypes CharType(this char c)
		{
			// Only ASCII letters return Alpha. Accented letters and any unlisted symbols fall to
			// Other.
			switch (c)
			{
				// Alpha
				case 'A':
				case 'B':
				case 'C':
				case 'D':
				case 'E':
				case 'F':
				case 'G':
				case 'H':
				case 'I':
				case 'J':
				case 'K':
				case 'L':
				case 'M':
				case 'N':
				case 'O':
				case 'P':
				case 'Q':
				case 'R':
				case 'S':
				case 'T':
				case 'U':
				case 'V':
				case 'W':
				case 'X':
				case 'Y':
				case 'Z':
				case 'a':
				case 'b':
				case 'c':
				case 'd':
				case 'e':
				case 'f':
				case 'g':
				case 'h':
				case 'i':
				case 'j':
				case 'k':
				case 'l':
				case 'm':
				case 'n':
				case 'o':
				case 'p':
				case 'q':
				case 'r':
				case 's':
				case 't':
				case 'u':
				case 'v':
				case 'w':
				case 'x':
				case 'y':
				case 'z':
					return CharTypes.CharTypeAlpha;

				// Numeral
				case '0':
				case '1':
				case '2':
				case '3':
				case '4':
				case '5':
				case '6':
				case '7':
				case '8':
				case '9':
					return CharTypes.CharTypeNumeral;

				// White Space
				case (char)0x00: // null
					return CharTypes.CharTypeNull;
				case ' ':
					return CharTypes.CharTypeSpace;
				case '(':
				case ')':
				case '[':
				case ']':
				case '{':
				case '}':
					return CharTypes.CharTypeBrace;

				// Terminator
				case ';':
					return CharTypes.CharTypeTerminator;

				// Operator
				case '!':
				case '%':
				case '&':
				case '*':
				case '+':
				case '-':
				case '/':
				case '<':
				case '=':
				case '>':
				case '^':
				case '~':
					return CharTypes.CharTypeOperator;

				// Other
				case '"':
				case '#':
				case '$':
				case '\'':
				case ',':
				case '.':
				default:
					return CharTypes.CharTypeOther;
			}
		}



		public static int LimitToRange(this int value, int inclusiveMinimum, int inclusiveMaximum)
		{
			if (value < inclusiveMinimum) { return inclusiveMinimum; }
			if (value > inclusiveMaximum) { return inclusiveMaximum; }
			return value;
		}
		public static uint LimitToRange(this uint value, uint inclusiveMinimum, uint inclusiveMaximum)
		{
			if (value < inclusiveMinimum) { return inclusiveMinimum; }
			if (value > inclusiveMaximum) { return inclusiveMaximum; }
			return value;
		}
		public static short LimitToRange(this short value, short inclusiveMinimum, short inclusiveMaximum)
		{
			if (value < inclusiveMinimum) { return inclusiveMinimum; }
			if (value > inclusiveMaximum) { return inclusiveMaximum; }
			return value;
		}
		public static ushort LimitToRange(this ushort value, ushort inclusiveMinimum, ushort inclusiveMaximum)
		{
			if (value < inclusiveMinimum) { return inclusiveMinimum; }
			if (value > inclusiveMaximum) { return inclusiveMaximum; }
			return value;
		}
		public static byte LimitToRange(this byte value, byte inclusiveMinimum, byte inclusiveMaximum)
		{
			if (value < inclusiveMinimum) { return inclusiveMinimum; }
			if (value > inclusiveMaximum) { return inclusiveMaximum; }
			return value;
		}
		public static long LimitToRange(this long value, long inclusiveMinimum, long inclusiveMaximum)
		{
			if (value < inclusiveMinimum) { return inclusiveMinimum; }
			if (value > inclusiveMaximum) { return inclusiveMaximum; }
			return value;
		}
		public static decimal LimitToRange(this decimal value, decimal inclusiveMinimum, decimal inclusiveMaximum)
		{
			if (value < inclusiveMinimum) { return inclusiveMinimum; }
			if (value > inclusiveMaximum) { return inclusiveMaximum; }
			return value;
		}
		public static float LimitToRange(this float value, float inclusiveMinimum, float inclusiveMaximum)
		{
			if (value < inclusiveMinimum) { return inclusiveMinimum; }
			if (value > inclusiveMaximum) { return inclusiveMaximum; }
			return value;
		}
		public static double LimitToRange(this double value, double inclusiveMinimum, double inclusiveMaximum)
		{
			if (value < inclusiveMinimum) { return inclusiveMinimum; }
			if (value > inclusiveMaximum) { return inclusiveMaximum; }
			return value;
		}

		/// <summary>
		/// A uint is never negative, so only the upper bound applies. 2047 is the largest 11-bit
		/// value (2^11 - 1).
		/// </summary>
		public static uint LimitTo_11Bit(this uint value)
		{
			if (value < 0) { return 0; }
			if (value > 2047) { return 2047; }
			return value;
		}

		public static int LimitTo_11Bit(this int value)
		{
			if (value < 0) { return 0; }
			if (value > 2047) { return 2047; }
			return value;
		}

		public static int LimitTo_29Bit(this int value)
		{
			if (value < 0) { return 0; }
			// 536870911 is 2^29 - 1, the largest 29-bit value.
			if (value > 536870911) { return 536870911; }
			return value;
		}
		public static uint LimitTo_29Bit(this uint value)
		{
			if (value < 0) { return 0; }
			if (value > 536870911) { return 536870911; }
			return value;
		}




		public static double Round(this double d, int decimals = 0)
		{
			// Math.Round uses banker's rounding by default, so 2.5 rounds to 2.
			return Math.Round(d, decimals);
		}

		public static float Round(this float f, int decimals = 0)
		{
			return (float)Math.Round(f, decimals);
		}


		public static int RoundUp(this int value, int ToValue)
		{
			// Integer rounding up to a multiple, e.g. value 13 with ToValue 8 gives (13+7)/8*8 =
			// 16. A ToValue of 0 throws DivideByZeroException.
			return ((value + (ToValue - 1)) / ToValue) * ToValue;
		}
		public static decimal RoundUp(this decimal value, int ToValue)
		{
			// The fraction is truncated before rounding, so 8.5 with ToValue 8 gives 8, not 16.
			return ((int)value + (ToValue - 1)) / ToValue * ToValue;
		}
		public static float RoundUp(this float value, int ToValue)
		{
			return ((int)value + (ToValue - 1)) / ToValue * ToValue;
		}
		public static double RoundUp(this double value, int toValue)
		{
			return ((int)value + (toValue - 1)) / toValue * toValue;
		}



		/// <summary>
		/// Fast Filling of an array with a value.
		/// </summary>
		public static void Fill(this byte[] array, byte val, int offset = 0, int length = -1)
		{
			// A length of -1 means "to the end". The limit is clamped to the array length, so an
			// oversize length does not throw.
			if (length == -1) { length = array.Length; }
			int lim = Math.Min(offset + length, array.Length);
			for (int i = offset; i < lim; i++)
			{
				array[i] = val;
			}
		}

		public static void WriteToBuffer<T>(this Span<byte> buffer, T val, int pos) where T : struct
		{
			// Writes the raw bytes of val in machine byte order starting at pos. It throws if
			// fewer than sizeof(T) bytes remain.
			MemoryMarshal.Write(buffer.Slice(pos), in val);
		}

		/// <summary>
		/// Fast Filling of an array with a value.
		/// </summary>
		public static void Fill(this int[] array, int val, int offset = 0, int length = -1)
		{
			if (length == -1) { length = array.Length; }
			int lim = Math.Min(offset + length, array.Length);
			for (int i = offset; i < lim; i++)
			{
				array[i] = val;
			}
		}


		/// <summary>
		/// Convert an array to a string containing the list with commas.  Useful for serialization of arrays using JSON.NET
		/// </summary>
		/// <returns></returns>
		public static string ToDelimitedString<T>(this T[] array, char delimiter = ',')
		{
			string str = "";
			if (array == null) { return str; }
			for (var i = 0; i < array.Length; i++)
			{
				// Repeated string concatenation, so the cost grows quadratically with array
				// length.
				str += array[i].ToString();
				if (i < array.Length - 1) { str += delimiter; }
			}
			return str;
		}



		//
		//							Added these since we cannot use generic to call the these.
		//							The built-in version does not support exception handling ,)
		//
		public static byte[] SplitToByteArray(this string str, char delimiter = ',')
		{
			try
			{
				// Any parse failure or null string is rethrown as a generic Exception, and the
				// original exception is not kept.
				return Array.ConvertAll<string, byte>(str.Split(delimiter), _str => byte.Parse(_str));
			}
			catch
			{
				throw new Exception("Failed to convert array from string");
			}
		}

		public static int[] SplitToIntArray(this string str, char delimiter = ',')
		{
			try
			{
				return Array.ConvertAll<string, int>(str.Split(delimiter), _str => int.Parse(_str));
			}
			catch
			{
				throw new Exception("Failed to convert array from string");
			}
		}

		public static uint[] SplitToUIntArray(this string str, char delimiter = ',')
		{
			try
			{
				return Array.ConvertAll<string, uint>(str.Split(delimiter), _str => uint.Parse(_str));
			}
			catch
			{
				throw new Exception("Failed to convert array from string");
			}
		}

		public static double[] SplitToDoubleArray(this string str, char delimiter = ',')
		{
			try
			{
				return Array.ConvertAll<string, double>(str.Split(delimiter), _str => double.Parse(_str));
			}
			catch
			{
				throw new Exception("Failed to convert array from string");
			}
		}


		public static float[] SplitToSingleArray(this string str, char delimiter = ',')
		{
			try
			{
				// Unparsable entries do not throw. TryParse sets f to 0 on failure, so bad entries
				// are set back to NaN.
				return Array.ConvertAll<string, float>(str.Split(delimiter), _str => { float f = float.NaN; if (!float.TryParse(_str, out f)) { f = float.NaN; } return f; });
			}
			catch
			{
				throw new Exception("Failed to convert array from string");
			}
		}




		#region "--- Math and Live Data Extensions ---"

		/// <summary>
		/// Round to specific decimal place, then return string formatted with that number of decimals
		/// </summary>
		public static string ToFormattedRoundedString(this double val, int decimals = 0, int leadingZeroes = 1)
		{
			string leadingz = "";
			string decz = "";
			// Builds a custom format, e.g. decimals 2 and leadingZeroes 1 give "0.00", so 3.14159
			// shows as "3.14".
			for (int i = 0; i < leadingZeroes; i++) { leadingz += "0"; }
			for (int i = 0; i < decimals; i++) { decz += "0"; }

			string format = leadingz + "." + decz;
			// The value is rounded first, giving banker's rounding rather than the away-from-zero
			// rounding that ToString applies.
			return Math.Round(val, decimals).ToString(format);
		}

		public static string ToFormattedString(this double val, int decimals = 0, int leadingZeroes = 1)
		{
			string leadingz = "";
			string decz = "";
			for (int i = 0; i < leadingZeroes; i++) { leadingz += "0"; }
			for (int i = 0; i < decimals; i++) { decz += "0"; }

			string format = leadingz + "." + decz;
			return val.ToString(format);
		}


		/// <summary>
		/// True when the string holds visible text.
		/// With checkForBlankLabel a string made only of spaces and null characters counts as empty.
		/// </summary>
		public static bool HasData(this string str, bool checkForBlankLabel = false)
		{
			if (string.IsNullOrEmpty(str)) { return false; }
			// Any whitespace-only string already returns false here, so the loop below only
			// changes the result for strings containing null characters.
			if (string.IsNullOrWhiteSpace(str)) { return false; }

			if (checkForBlankLabel)
			{
				foreach (char ch in str)
				{
					if (ch != ' ' && ch != (char)0x00)
					{
						return true;
					}
				}
				return false;
			}
			return true;
		}



		public static int UpdateWithMask(this int currentValue, int newValue, int mask, int offset)
		{
			int revMask = ~mask; //turn off all bits in range
			int temp1 = currentValue & revMask;  //mask off the bits in question, so we can now add stuff to it
			// The offset shifts newValue into place, and the mask discards any bits that spill
			// outside the field. E.g. current 0xFF, new 0x2, mask 0x0C, offset 2 gives 0xF3 | 0x08
			// = 0xFB.
			int temp2 = (newValue << offset) & mask;  //create new value mask for insertion
			return temp1 | temp2;
		}
		public static uint UpdateWithMask(this uint currentValue, uint newValue, uint mask, int offset)
		{
			// XOR with all ones is the same as ~mask for uint.
			uint revMask = (UInt32.MaxValue ^ mask); //turn off all bits in range
			uint temp1 = currentValue & revMask;  //mask off the bits in question, so we can now add stuff to it
			uint temp2 = (newValue << offset) & mask;  //create new value mask for insertion
			return temp1 | temp2;
		}
		public static long UpdateWithMask(this long currentValue, long newValue, long mask, int offset)
		{
			long revMask = ~mask; //turn off all bits in range
			long temp1 = currentValue & revMask;  //mask off the bits in question, so we can now add stuff to it
			long temp2 = (newValue << offset) & mask;  //create new value mask for insertion
			return temp1 | temp2;
		}




		public static int GetValueWithMask(this int value, int mask, int offset = 0)
		{
			// For int and long the shift is arithmetic, so a mask that includes the sign bit
			// returns a negative value.
			return (value & mask) >> offset;
		}

		public static uint GetValueWithMask(this uint value, uint mask, int offset = 0)
		{
			return (value & mask) >> offset;
		}
		public static long GetValueWithMask(this long value, long mask, int offset = 0)
		{
			return (value & mask) >> offset;
		}

		#endregion



		public static bool ToBool(this int value)
		{
			// Only positive values are true. Negative values are false.
			if (value > 0) { return true; }
			return false;
		}

		public static int ToInt(this bool value)
		{
			if (value) { return 1; }
			return 0;
		}
		public static byte ToByte(this bool value)
		{
			if (value) { return 1; }
			return 0;
		}

		public static bool IsTextIntegerNumeric(this string text, bool allowNegative = true)
		{
			if (allowNegative)
			{
				// An empty string has nothing to match, so it counts as numeric.
				return !_regexNumericOnly.IsMatch(text);
			}
			else
			{
				return !_regexPosNumericOnly.IsMatch(text);
			}
		}

		public static bool IsTextDecimalNumeric(this string text, bool allowNegative = true)
		{
			if (allowNegative)
			{
				return !_regexDecimalOnly.IsMatch(text);
			}
			else
			{
				return !_regexPosDecimalOnly.IsMatch(text);
			}
		}


		/// <summary>
		/// Returns the description text labels on enumerations - based on the [Description(x)] tag.  
		/// </summary>
		/// <param name="value">This is the variable that references the enumeration.  i.e Units.GetDescription()</param>
		/// <returns>Returns the description text, or an empty string when the value has no description.</returns>
		public static string GetDescription(this Enum value)
		{
			Type type = value.GetType();
			// A combined flags value or an undefined number has no name, so an empty string is
			// returned.
			string name = Enum.GetName(type, value);
			if (name != null)
			{
				FieldInfo field = type.GetField(name);
				if (field != null)
				{
					DescriptionAttribute attr = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
					if (attr != null)
					{
						return attr.Description;
					}
				}
			}
			return "";
		}


		/// <summary>
		/// Given a sorted collection of keys (values that implement IComparable<T>), retrieves the first index 
		/// within the collection that has a key that is greater than or equal to the given key.
		/// 
		/// If such a key is the lower bound of the collection, then the lower bound is returned.
		/// </summary>
		public static int FindFirstIndexGreaterThanOrEqualTo<T>(this IList<T> sortedCollection, T key) where T : IComparable<T>
		{

			int begin = 0;
			int end = sortedCollection.Count;
			// Binary search over the range [begin, end). If every key is smaller, the result is
			// Count. An empty list returns 0.
			while (end > begin)
			{
				int index = (begin + end) / 2;
				T el = sortedCollection[index];

				// Equal keys move end left, so the first of several equal keys is found.
				if (el.CompareTo(key) >= 0)
				{
					end = index;
				}
				else
				{
					begin = index + 1;
				}
			}

			return end;

			/**
				*  Sample walkthrough:
				* 
				*  A0 A1 A2 A3 B0 B1 B2 C0 C1 C2 C3
				*                      ^
				*                      |
				*  Looking for the first index greater than or equal to B1.
				*/
		}


		/// <summary>
		/// Operates the same as .NET's Color.ToArgb() - except that the return type is uint instead of int
		/// </summary>
		public static uint AsArgb(this Color color) =>
			((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;










	}
}
