using System;
using System.Text.RegularExpressions;

namespace Janus.Utils {
    /// <summary>
    /// Provides basic IP (v4) address validation.
    /// </summary>
    public class IP {
        /// <summary>
        /// A pattern that matches IPv4 dot notation.
        /// </summary>
        private static readonly Regex IPV4_ADDRESS_PATTERN = new Regex(@"^(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})$");

        /// <summary>
        /// Validation of an IP (v4) address.
        /// </summary>
        /// <param name="address">An IPv4 address to validate.</param>
        /// <returns>True if address is a valid IPv4 address.</returns>
        public static bool validateIPv4Address(string address) {
            // Each octet is one to three digits; the loop below bounds it to 0..255.
            if (address == null) return false;
            Match match = IPV4_ADDRESS_PATTERN.Match(address);
            if (!match.Success) return false;
            for (int i = 1; i <= 4; i++) {
                int n = int.Parse(match.Groups[i].Value);
                // The regex admits only digits, so n is never negative; 256 or 999 is rejected
                // here.
                if (n < 0 || n > 255) return false;
            }
            return true;
        }

        /// <summary>
        /// A string pattern that matches a two-digit pair of case-insensitive hexadecimal symbols.
        /// </summary>
        private static readonly string HEXPAIR = "[0-9a-fA-F]{2}";

        private static readonly Regex HEXPAIR_PATTERN = new Regex(HEXPAIR);

        /// <summary>
        /// A pattern that matches any character that is not a hexadecimal symbol.
        /// </summary>
        private static readonly Regex NOT_HEXCHAR = new Regex(@"[^0-9a-fA-F]");

        /// <summary>
        /// By default pairs may be joined by '-', ':' or nothing, and the styles may mix within one
        /// address.
        /// </summary>
        public static bool validateMacAddress(string macAddress) {
            return validateMacAddress(macAddress, "[-:]?");
        }

        /// <summary>
        /// Validation of a MAC address.
        /// </summary>
        /// <param name="macAddress">A MAC address to validate.</param>
        /// <param name="sep">The regex separator pattern used to separate hexadecimal pairs (or empty pattern if none).</param>
        /// <returns>True if address is a valid MAC address.</returns>
        public static bool validateMacAddress(string macAddress, string sep) {
            string pair = HEXPAIR + sep; // no brackets to keep the SIMPL translator happy
            // Five pair-plus-separator chunks and a final pair make six bytes, e.g.
            // "00:1A:2B:3C:4D:5E".
            Regex macRegex = new Regex("^" + pair + pair + pair + pair + pair + HEXPAIR + "$");
            return macAddress != null && macRegex.IsMatch(macAddress);
        }

        /// <summary>
        /// Normalises a MAC address string in order to permit comparisons between addresses that may use
        /// different styles in their representation.  This serialising the address to a sequence of unseparated
        /// hexadecimal characters and adding colons as separators of two-byte characters.
        /// 
        /// If parsing fails (perhaps due to non-hexadecimal characters) or the first argument is null then the
        /// original value is returned.
        /// </summary>
        /// <param name="macAddress">The MAC address to transform.</param>
        /// <returns>The normalized MAC address.  May be null.</returns>
        public static string normaliseMacAddress(string macAddress) {
            // We remove all non hex characters (useful if dashes have stuck their head in)
            // Then we try parsing the normalised hex value
            // Then we go back in format it the mac address way
            string normalised = null;
            // Null is returned unchanged.
            if (macAddress != null) {
                // Dropping non-hex characters also drops stray letters like 'g', so only a
                // 12-digit remainder gets reformatted.
                normalised = NOT_HEXCHAR.Replace(macAddress, "");
                // Any other length returns the input untouched, e.g. "AB:CD" stays "AB:CD".
                if (normalised.Length == 12)
                    macAddress = HEXPAIR_PATTERN.Replace(normalised.ToUpper(), "$&:").TrimEnd(':');
            }
            return macAddress;
        }

        /// <summary>
        /// Validation of a net mask.  Checks that each octet is within 0..255 and that successive octets are not
        /// non-zero following zero.  Eg: 128.0.0.0 is valid whilst 4.255.200.0 is not.
        /// </summary>
        /// <param name="netMask">A net mask.</param>
        /// <returns>True if netmask is well-formed.</returns>
        public static bool validateNetMask(string netMask) {
            // A contiguous mask is 255s, then at most one partial octet, then zeros.
            if (netMask == null) return false;
            Match match = IPV4_ADDRESS_PATTERN.Match(netMask);
            bool zeroSeen = false;
            if (!match.Success) return false;
            for (int i = 1; i <= 4; i++) {
                int n = int.Parse(match.Groups[i].Value);
                if (zeroSeen && n != 0) return false;
                if (n == 255) continue;
                // Set for any non-255 octet, not only 0, so a partial octet like 192 also ends the
                // run of ones.
                zeroSeen = true;
                switch (n) {
                    case 254:
                    case 252:
                    case 248:
                    case 240:
                    case 224:
                    case 192:
                    case 128:
                    case 0: continue;
                    default: return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the "default" subnet mask for an IPV4 address, or null if the address is invalid.
        /// </summary>
        /// <param name="address">An IPv4 address.</param>
        /// <returns>The default subnet mask.</returns>
        public static string defaultSubnet(string address) {
            string result = null;
            if (address == null) return result;
            Match match = IPV4_ADDRESS_PATTERN.Match(address);
            if (!match.Success) return result;
            // Classful rule on the first octet: 192 and above give /24, 128..191 give /16, below
            // 128 gives /8.
            int firstOctet = int.Parse(match.Groups[1].Captures[0].Value);
			if (firstOctet >= 192)
                result = "255.255.255.0";
            else if (firstOctet >= 128)
                result = "255.255.0.0";
            else
                result = "255.0.0.0";
            return result;
        }
    }
}
