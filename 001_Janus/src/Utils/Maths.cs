/*
 * Numeric helpers: linear rescaling between two ranges, a logarithmic mapping and its inverse,
 * Celsius and Fahrenheit conversion, and lookups of whether a Type is a built-in numeric or signed
 * numeric type. The two type tables are built once in the static constructor, and only their keys
 * are consulted.
 */
using System;
using System.Collections.Generic;

namespace Janus.Utils
{ 
    public class Maths
    {
        private static readonly Dictionary<Type, bool> NUMERIC_TYPES;

        public static Single Scale(Single raw, Single rawMin, Single rawMax, Single scaledMin, Single scaledMax)
        {
            Single rawRange = rawMax - rawMin;
            Single scaledRange = scaledMax - scaledMin;
            // e.g. Scale(50, 0, 100, -80, 0) is 50 × 0.8 − 80 = −40; if rawMin equals rawMax, the
            // float division gives Infinity or NaN instead of throwing.
            return (((raw - rawMin) * (scaledRange / rawRange)) + scaledMin);
        }

		// note: the input and output range is normalised to 0-1 in this case
		public static double ConvertToLogarithmicDecibelScale(float raw, float rawMin, float rawMax, float scaledMin, float scaledMax) {
			// Rejects raw outside [rawMin, rawMax], inclusive.
			if (raw < rawMin || raw > rawMax) {
				throw new ArgumentOutOfRangeException ("Input must be between 0 and 100.");
			}

			double dOutMin = scaledMin;
			double dOutMax = scaledMax;
			double dInMin = rawMin;
			double dInMax = rawMax;
			double dInput = raw / dInMax;
			
			// e.g. raw 50 over 0 to 100 into 0 to 1: log10(50) / log10(100) = 1.699 / 2 ≈ 0.849;
			// raw 0 gives log10(0), which is negative infinity.
			double dOutput = dOutMin + (dOutMax - dOutMin) * Math.Log10 (dInput * (dInMax - dInMin) + dInMin) / Math.Log10 (dInMax);

			return dOutput;
		}

		// note: the input and output range is normalised to 0-1 in this case
		public static double ConvertFromLogarithmicDecibelScale(double output, double rawMin, double rawMax, double scaledMin, double scaledMax){

			double dOutMin = scaledMin;
			double dOutMax = scaledMax;
			double dInMin = rawMin;
			double dInMax = rawMax;
			// Inverts the mapping above: with rawMin 0 and range 0 to 100, output 0.849 gives
			// 10^(0.849 × 2) ≈ 50, then 50 / 100 × 100 = 50.
			double dInput = Math.Pow (10, ((output - dOutMin) / (dOutMax - dOutMin)) * Math.Log10 (dInMax)) - dInMin;
			dInput = dInput / (dInMax - dInMin);
			double raw = dInput * dInMax;
			return raw;
		}

        public static double CelsiusToFahrenheit(int c)
        {
            // e.g. 100 gives 100 × 9 / 5 + 32 = 212.
            return ((Double)c * 9 / 5 + 32);
        }

        public static double FahrenheitToCelsius(int f)
        {
            // The double cast keeps 5 / 9 from being integer division, which would be 0.
            return ((Double)5 / 9) * ((Double)f - 32);
        }

        public static bool IsNumericType(Type t) {
            // Only key presence counts; any type not in the table, including nullable numerics,
            // gives false.
            return Maths.NUMERIC_TYPES.ContainsKey(t);
        }
        private static readonly Dictionary<Type, bool> SIGNED_NUMERIC_TYPES;
        public static bool IsSignedNumericType(Type t) {
            return Maths.SIGNED_NUMERIC_TYPES.ContainsKey(t);
        }

        /// <summary>
        /// Runs once before the first use of Maths, so both tables are ready for the lookups; the
        /// signed table includes Decimal, Single and Double and leaves out every unsigned type.
        /// </summary>
        static Maths() {
            NUMERIC_TYPES = new Dictionary<Type, bool>() {
                { typeof(SByte), true },
                { typeof(Byte), true },
                { typeof(Int16), true },
                { typeof(UInt16), true },
                { typeof(Int32), true },
                { typeof(UInt32), true },
                { typeof(Int64), true },
                { typeof(UInt64), true },
                { typeof(Decimal), true },
                { typeof(Single), true },
                { typeof(Double), true }
            };

            SIGNED_NUMERIC_TYPES = new Dictionary<Type, bool>() {
                { typeof(SByte), true },
                { typeof(Int16), true },
                { typeof(Int32), true },
                { typeof(Int64), true },
                { typeof(Decimal), true },
                { typeof(Single), true },
                { typeof(Double), true }
            };
        }
    }
}
