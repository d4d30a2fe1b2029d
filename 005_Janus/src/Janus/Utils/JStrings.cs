using System;
using System.Text.RegularExpressions;

namespace Janus.Utils {
	/// <summary>
	/// Small string helpers: capitalisation, H:mm:ss formatting and HTML escaping.
	/// </summary>
	internal class JStrings {
		public static string Capitalise(string value) {
			if (value == null) return null;
			// Upper-cases the first character and each character after whitespace; the whitespace
			// itself upper-cases unchanged.
			return Regex.Replace(value, @"(^\w)|(\s\w)", (Match m) => {
				return m.Value.ToUpper();
			});
		}

		/// <summary>
		/// Converts seconds into a 24 hour clock style format (H:mm:ss).
		/// </summary>
		/// <param name="seconds"></param>
		/// <returns></returns>
		public static string FormatSecondsAsHMMSS(long seconds) {
			TimeSpan t = TimeSpan.FromSeconds(seconds);
			string s;
			// Under an hour prints M:ss, e.g. 125 gives "2:05"; from 3600 up prints H:mm:ss.
			if (seconds < 3600) {
				s = string.Format("{0:D}:{1:D2}", t.Minutes, t.Seconds);
			} else {
				// Hours wrap at 24 because days are not printed; 90000 gives "1:00:00".
				s = string.Format("{0:D}:{1:D2}:{2:D2}", t.Hours, t.Minutes, t.Seconds);
			}
			return s;
		}

		/// <summary>
		/// Replace characters in a string that cause a html format problem.
		/// </summary>
		/// <param name="text">The string to be checked.</param>
		/// <returns>The string filtered.</returns>
		public static string EscapeForHTML(string text) {
			// A null text throws here.
			return text
				.Replace("&", "&amp;")    // Make sure this is replaced first!
				.Replace("<", "&lt;")
				.Replace(">", "&gt;");
		}
	}
}
