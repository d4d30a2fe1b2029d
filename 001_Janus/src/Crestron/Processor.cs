using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace Janus.Crestron
{

	/// <summary>
	/// Cross-runtime compatible processor helper API
	/// </summary>
	public static class Processor
	{

		/// <summary>
		/// Fetches the processor's MAC address from the Ethernet adapter, in the
		/// format 00:11:22:33:44:55
		/// </summary>
		public static string MacAddress
		{
			get { return CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0); }
		}


		public static IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
		{
			byte[] ipAdressBytes = address.GetAddressBytes();
			byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

			// An IPv4 address with an IPv6 mask, or the reverse, is rejected here.
			if (ipAdressBytes.Length != subnetMaskBytes.Length)
				throw new System.ArgumentException("Lengths of IP address and subnet mask do not match.");

			byte[] broadcastAddress = new byte[ipAdressBytes.Length];
			for (int i = 0; i < broadcastAddress.Length; i++)
			{
				broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
			}
			return new IPAddress(broadcastAddress);
		}
		/// <summary>
		/// Reterns subnetmask address for the ipAddress passed in
		/// </summary>
		/// <param name="ipaddress">ip address in String </param>
		/// <returns>subnet mask address</returns>
		public static string ReturnSubnetmask(string ipaddress)
		{
			uint firstOctet = ReturnFirstOctet(ipaddress);
			// The ">= 0" check is always true for a uint.
			if (firstOctet >= 0 && firstOctet <= 127)
			{
				return ("255.0.0.0");
			}
			else if (firstOctet >= 128 && firstOctet <= 191)
			{
				return ("255.255.0.0");
			}
			else if (firstOctet >= 192 && firstOctet <= 223)
			{
				return ("255.255.255.0");
			}
			else
			{
				return ("0.0.0.0");
			}
		}

		/// <summary>
		/// Returns first octect interger from an IP Address
		/// </summary>
		/// <param name="ipAddress">IP Address in String</param>
		/// <returns>first octect integer</returns>
		public static uint ReturnFirstOctet(string ipAddress)
		{

			// Throws on text that does not parse as an address.
			IPAddress ip = IPAddress.Parse(ipAddress);
			byte[] address = ip.GetAddressBytes();
			return address[0];
		}


		/// <summary>
		/// Takes the first "IP Address ... : value" line of the IPCONFIG console output, or an
		/// empty string if none matches.
		/// </summary>
		public static string IAddress
		{
			get
			{
				string response = "";
				string ipAdd = "";
				CrestronConsole.SendControlSystemCommand("IPCONFIG", ref response);

				MatchCollection matches = Regex.Matches(response,
							@"IP Address.+? : (.+)",
							RegexOptions.Multiline);
				foreach (Match match in matches)
				{
					GroupCollection groups = match.Groups;
					ipAdd = groups[1].ToString().Trim();
					break;
				}
				return ipAdd;
			}
		}


		/// <summary>
		/// Fetches the processor's MAC address from the Ethernet adapter, in the
		/// format 001122334455
		/// </summary>
		public static string MacAddressRaw { get { return MacAddress.Replace(":", ""); } }

		public static short ProgramRuningSlot
		{
			get
			{
				// Only appliances report a program slot; every other platform reports slot 1.
				if (CrestronEnvironment.DevicePlatform == eDevicePlatform.Appliance)
					return (short)InitialParametersClass.ApplicationNumber;
				return 1;
			}
		}
	}
}
