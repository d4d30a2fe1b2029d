/*
 * Validates IPv4 addresses, netmasks and MAC address strings with regular expressions, reformats
 * MAC addresses, and picks a classful default netmask for an address. The IPv4 checks share one
 * four-group pattern and then parse each group to test its range; the MAC checks build a pattern
 * from a hex-pair fragment plus a separator.
 */
using System;
using System.Text.RegularExpressions;

namespace Janus.Utils
{ 
    public class IP
    {
        /// <summary>
        /// Allows 1 to 3 digits per group, so 999 matches here and is rejected later by the range
        /// check.
        /// </summary>
        private static readonly Regex IPV4_ADDRESS_PATTERN = new Regex("^(\\d{1,3})\\.(\\d{1,3})\\.(\\d{1,3})\\.(\\d{1,3})$");
        public static bool validateIPv4Address(String address)
		{
			bool valid = (address != null);
			if (valid) {
				Match m = IPV4_ADDRESS_PATTERN.Match(address);
				if (!m.Success) {
					valid = false;
				} else {
					for (Int32 i = 1; valid && (i <= 4); i++) {
						Int32 n = Int32.Parse(m.Groups[i].Value);
						valid = (0 <= n) && (n <= 255);
					}
				}
			}
			return valid;
		}

        private static readonly String HEXPAIR = "[0-9a-fA-F]{2}";
        private static readonly Regex HEXPAIR_PATTERN = new Regex(HEXPAIR);
        private static readonly Regex NOT_HEXCHAR = new Regex("[^0-9a-fA-F]");
        public static bool validateMacAddress(String macAddress)
		{
			// Default separator is an optional dash or colon, so both 00-11-22-33-44-55 and
			// 001122334455 match.
			return validateMacAddress(macAddress, "[-:]?");
		}

		public static bool validateMacAddress(String macAddress, String sep)
		{
			// sep is inserted into the pattern as raw regex text, not escaped.
			String hp = HEXPAIR + sep;
			Regex re = new Regex("^" + hp + hp + hp + hp + hp + HEXPAIR + "$");
			return (macAddress != null) && re.IsMatch(macAddress);
		}

		public static String normaliseMacAddress(String macAddress)
		{
			String normAddress = null;
			if (macAddress != null) {
				// Strips everything that is not hex; an input of any other length than 12 hex
				// digits is returned unchanged.
				normAddress = NOT_HEXCHAR.Replace(macAddress, "");
				if (normAddress.Length == 12) {
					// e.g. 00-1a-2b-3c-4d-5e becomes 001a2b3c4d5e, then 00:1A:2B:3C:4D:5E once the
					// trailing colon is trimmed.
					macAddress = HEXPAIR_PATTERN.Replace(normAddress.ToUpper(), "$&:").TrimEnd(new Char[] { ':' });
				}
			}
			
			return macAddress;
		}

		public static bool validateNetMask(String netMask)
		{
			bool valid = (netMask != null);
			if (valid) {
				Match m = IPV4_ADDRESS_PATTERN.Match(netMask);
				bool seenNonMax = false;
				if (!m.Success) {
					valid = false;
				} else {
					for (Int32 i = 1; valid && (i <= 4); i++) {
						Int32 n = Int32.Parse(m.Groups[i].Value);
						if (seenNonMax && (n != 0)) {
							valid = false;
						} else if (n != 255) {
							seenNonMax = true;
							valid = (n == 254) || (n == 252) || (n == 248) || (n == 240) || (n == 224) || (n == 192) || (n == 128) || (n == 0);
						}
					}
				}
			}
			return valid;
		}

		public static String defaultSubnet(String address)
		{
			String netMask = null;
			if (address != null) {
				Match m = IPV4_ADDRESS_PATTERN.Match(address);
				if (m.Success) {
					Int32 firstOctet = Int32.Parse(m.Groups[1].Captures[0].Value);
					if (firstOctet >= 192)
						netMask = "255.255.255.0";
					else if (firstOctet >= 128)
						netMask = "255.255.0.0";
					else
						netMask = "255.0.0.0";
				}
			}
			return netMask;
		}
    }
}
