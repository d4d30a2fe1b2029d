using System;
using System.Text.RegularExpressions;
namespace Janus.Utils
{
    /// <summary>
    /// Class to handle String extras
    /// </summary>
    class JStrings
    {
        /// <summary>
        /// Capitalises the first letter of each world in a string
        /// </summary>
        /// <param name="value">The string to capitalise</param>
        /// <returns>The capitalised string</returns>
        public static String Capitalise(String value)
        {
            // Null comes back as null. A letter is raised only at the very start or right after a
            // whitespace character, so "o'neil-smith" becomes "O'neil-smith".
            return (value != null) ? Regex.Replace(value, @"(^\w)|(\s\w)", m => m.Value.ToUpper()) : null;
        }
        /// <summary>
        /// Formats a value given in seconds in the format H:MM:SS (or MM:SS) as per IPCP spec
        /// </summary>
        /// <param name="seconds"></param>
        /// <returns></returns>
        public static string FormatSecondsAsHMMSS(long seconds)
        {
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            string answer;
            // The cutoff is taken from the raw seconds, not the TimeSpan. 59:59 (3599) prints as
            // "59:59", and 3600 prints as "1:00:00".
            if (seconds < 3600)
            {
                answer = string.Format("{0:D}:{1:D2}",
                t.Minutes,
                t.Seconds);
            }
            else
            {
                // Hours wrap at a day, because the days part is never printed, so 90000 seconds
                // prints as "1:00:00".
                answer = string.Format("{0:D}:{1:D2}:{2:D2}",
                t.Hours,
                t.Minutes,
                t.Seconds);
            }
            return answer;
        }
        /// <summary>
        /// Replaces out a few angle brackets etc with their HTML equivelents
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string EscapeForHTML(string text)
        {
            // The ampersand has to be replaced first. If it came later, the "&" inside "&lt;" and
            // "&gt;" would be escaped a second time. A null text throws.
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }
    }
}
