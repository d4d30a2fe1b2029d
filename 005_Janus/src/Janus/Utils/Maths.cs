using System;
using System.Collections.Generic;

namespace Janus.Utils {
	/// <summary>
	/// Various maths functions that would be useful in more than one place.
	/// </summary>
	public class Maths {
		/// <summary>
		/// Takes a value in a given range and scales into a corresponding value from another range.
		/// Based on the Arduino map function: https://www.arduino.cc/reference/de/language/functions/math/map/
		/// </summary>
		/// <param name="raw">A value in the raw range.</param>
		/// <param name="rawMin">The raw minimum.</param>
		/// <param name="rawMax">The raw maximum.</param>
		/// <param name="scaledMin">The range minimum.</param>
		/// <param name="scaledMax">The range maximum.</param>
		/// <returns> The scaled value.</returns>
		public static float Scale(float raw, float rawMin, float rawMax, float scaledMin, float scaledMax) {
			// Equal rawMin and rawMax make rawRange zero, giving infinity or NaN.
			float rawRange = rawMax - rawMin;
			float scaledRange = scaledMax - scaledMin;
			// Linear map; e.g. raw 50 over 0..100 into -80..0 gives -40. Values outside the raw
			// range extrapolate.
			return (raw - rawMin) * (scaledRange / rawRange) + scaledMin;
		}

		/// <summary>
		/// Invert a logarithmic scaled value so that it is again linear.  If a value scaled using logarithmic scaling is used
		/// to set a controller it will not work correctly.  Use this function to invert the scale back to the expected linear
		/// value.
		/// </summary>
		/// <param name="raw">A value in the raw range.</param>
		/// <param name="rawMin">The raw minimum.</param>
		/// <param name="rawMax">The raw maximum.</param>
		/// <param name="scaledMin">The range minimum.</param>
		/// <param name="scaledMax">The range maximum.</param>
		/// <returns> The scaled value inverted to linear.</returns>
		/// <exception cref="ArgumentOutOfRangeException">The argument must be within the rawMin and rawMax.</exception>
		public static double ConvertToLogarithmicDecibelScale(float raw, float rawMin, float rawMax, float scaledMin, float scaledMax) {
			// Bounds come from rawMin and rawMax, although the message says 0..100.
			if (raw < rawMin || raw > rawMax) {
				throw new ArgumentOutOfRangeException("Input must be between 0 and 100.");
			}

			double minLevel = scaledMin;
			double maxLevel = scaledMax;
			double minVol = rawMin;
			double maxVol = rawMax;

			// Maps raw onto a log curve reaching scaledMax at rawMax; e.g. range 1..100 into
			// 0..10, raw 10 gives about 5.1.
			double n = raw / maxVol;
			// Log10 needs a positive argument and rawMax other than 1; rawMin 0 with raw 0 gives
			// negative infinity.
			return minLevel + (maxLevel - minLevel) * Math.Log10(n * (maxVol - minVol) + minVol) / Math.Log10(maxVol);
		}

		/// <summary>
		/// Invert a logarithmic scaled value back to a linear range.  If a value scaled using logarithmic scaling is used
		/// to set a controller it will not work correctly.  Use this function to invert the scale back to the expected linear
		/// value.
		/// </summary>
		/// <param name="output">The value to be inverted from logarithmic back to linear.</param>
		/// <param name="rawMin">The raw minimum.</param>
		/// <param name="rawMax">The raw maximum.</param>
		/// <param name="scaledMin">The range minimum.</param>
		/// <param name="scaledMax">The range maximum.</param>
		/// <returns> The scaled value inverted to linear.</returns>
		public static double ConvertFromLogarithmicDecibelScale(double output, double rawMin, double rawMax, double scaledMin, double scaledMax) {
			double minLevel = scaledMin;
			double maxLevel = scaledMax;
			double minVol = rawMin;
			double maxVol = rawMax;
			// Algebraic inverse of ConvertToLogarithmicDecibelScale with the same range arguments.
			return (Math.Pow(10, (output - minLevel) / (maxLevel - minLevel) * Math.Log10(maxVol)) - minVol) / (maxVol - minVol) * maxVol;
		}

		/// <summary>
		/// Converts Celsius to Fahrenheit.
		/// </summary>
		/// <param name="c">The temperature in Celsius.</param>
		/// <returns>The temperature in Fahrenheit.</returns>
		public static double CelsiusToFahrenheit(int c) {
			// c * 9 is integer arithmetic, so very large c can overflow before the division; e.g.
			// 100 gives 212.
			return (c * 9) / 5.0 + 32;
		}

		/// <summary>
		/// Converts Fahrenheit to Celsius.
		/// </summary>
		/// <param name="f">The temperature in Fahrenheit.</param>
		/// <returns>The temperature in Celsius.</returns>
		public static double FahrenheitToCelsius(int f) {
			// The 5.0 keeps the division in floating point; 212 gives 100.
			return (f - 32) * (5.0 / 9);
		}

		/// <summary>
		/// A lookup structure of all the numeric types.  This is faster than doing a sequence of comparisons (but note that it doesn't compare typecodes to figure out
		/// if t is equivalent to any of typeof(...)).  Any new numeric type would need to be added here otherwise IsNumericType() will fail).
		/// </summary>
		private static readonly Dictionary<Type, bool> NUMERIC_TYPES = new Dictionary<Type, bool> {
			{ typeof(sbyte), true }, { typeof(byte), true },
			{ typeof(short), true }, { typeof(ushort), true },
			{ typeof(int), true }, { typeof(uint), true },
			{ typeof(long), true }, { typeof(ulong), true},
			{ typeof(decimal), true },
			{ typeof(float), true }, { typeof(double), true}
		};

		/// <summary>
		/// Determines whether type is a numeric type.  This is used for serialization.
		/// </summary>
		/// <param name="t">The type to be checked.</param>
		/// <returns>True if it is a numeric type, false otherwise.</returns>
		public static bool IsNumericType(Type t) {
			// Matches exact types only; nullable numerics, char and enums return false.
			return NUMERIC_TYPES.ContainsKey(t);
		}

		/// <summary>
		/// A lookup structure of the signed numeric types.  This is faster than doing a sequence of comparisons (but note that it doesn't compare typecodes to figure out
		/// if t is equivalent to any of typeof(...)).  Any new signed numeric type would need to be added here otherwise IsSignedNumericType() will fail).
		/// </summary>
		private static readonly Dictionary<Type, bool> SIGNED_NUMERIC_TYPES = new Dictionary<Type, bool> {
			{ typeof(sbyte), true },
			{ typeof(short), true }, 
			{ typeof(int), true },
			{ typeof(long), true },
			{ typeof(decimal), true },
			{ typeof(float), true }, { typeof(double), true}
		};

		/// <summary>
		/// Only exact types match; unsigned and nullable types are false.
		/// </summary>
		public static bool IsSignedNumericType(Type t) {
			return SIGNED_NUMERIC_TYPES.ContainsKey(t);
		}
	}
}
