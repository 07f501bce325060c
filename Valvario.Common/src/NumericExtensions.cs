using System;
using System.Numerics;

namespace Valvario.Common
{
	/// <summary>
	/// Convert any numeric value to float or double values
	/// </summary>
	public static class NumericExtensions
	{
		/// <summary>
		/// Convert any numeric value to a float value
		/// </summary>
		public static float ToFloat<T>(this T value) where T : INumber<T>
		{
			// Goes through IConvertible, so a T that does not implement it throws
			// InvalidCastException at runtime.
			return Convert.ToSingle(value);
		}
		
		/// <summary>
		/// Convert any numeric value to a double value
		/// </summary>
		public static double ToDouble<T>(this T value) where T : INumber<T>
		{
			return Convert.ToDouble(value);
		}
		
	}
}
