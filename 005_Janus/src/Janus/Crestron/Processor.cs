using System;
using Crestron.SimplSharp;
using System.Text.RegularExpressions;

namespace Janus.Crestron
{
	public static class Processor
	{
		/// <summary>
		/// Returns the mac address of the ethernet port
		/// </summary>
		/// <value>The mac address.</value>
		public static string MacAddress
		{
			get { return CrestronEthernetHelper.GetEthernetParameter (CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0); }
		}

		/// <summary>
		/// Calculates the broadcast address based on the IP address and subnetmask.
		/// </summary>
		public static IPAddress GetBroadcastAddress (IPAddress address, IPAddress subnetMask)
		{
			byte[] ipAdressBytes = address.GetAddressBytes();
			byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

			// Mixing an IPv4 and an IPv6 value fails here.
			if ( ipAdressBytes.Length != subnetMaskBytes.Length ) 
			{
				throw new ArgumentException ("Lengths of IP address and subnet mask do not match.");
			}

			byte[] broadcastAddress = new byte[ipAdressBytes.Length];
			for ( int i = 0; i < broadcastAddress.Length; i++ ) 
			{
				broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
			}
			return new IPAddress(broadcastAddress);
		}

		/// <summary>
		/// Returns the default subnetmask for an IP address. This only assumes standard subnetmasks in use.
		/// </summary>
		public static string ReturnSubnetmask (string ipaddress)
		{
			uint firstOctet = ReturnFirstOctet (ipaddress);

			if (firstOctet >= 0 && firstOctet <= 127)
			{
				return "255.0.0.0";           
			}
			if (firstOctet >= 128 && firstOctet <= 191)
			{
				return "255.255.0.0";                    
			}
			if (firstOctet >= 192 && firstOctet <= 223)
			{
				return "255.255.255.0";                    
			}
			return "0.0.0.0";
		}

		public static uint ReturnFirstOctet (string ipAddress)
		{      
			return (uint)IPAddress.Parse (ipAddress).GetAddressBytes()[0];         
		}

		public static string IAddress
		{
			get
			{
				string consoleResponse = "";
				string address = "";
				// Takes the value of the first "IP Address" line of the IPCONFIG output, or an
				// empty string when none matches.
				CrestronConsole.SendControlSystemCommand("IPCONFIG", ref consoleResponse);
				foreach (Match match in Regex.Matches(consoleResponse, "IP Address.+? : (.+)") )
				{
					address =  match.Groups[1].ToString().Trim();
					break;
				}
				return address;
			}
		}

		/// <summary>
		/// Returns the mac address of the ethernet port without colon characters.
		/// </summary>
		/// <value>The mac address raw version.</value>
		public static string MacAddressRaw
		{
			get { return MacAddress.Replace (":",""); }
		}

		/// <summary>
		/// Slot processor is running in
		/// </summary>
		/// <value>The program runing slot.</value>
		public static short ProgramRuningSlot
		{
			get
			{
				// Check if control subsystem does support slots
				if (CrestronEnvironment.DevicePlatform == eDevicePlatform.Appliance)
				{
					// Only appliances report a numbered program slot; every other platform reports
					// 1.
					return (short)InitialParametersClass.ApplicationNumber;
				}
				else
				{
					// Catch all to return program 1
					return 1;
				}
			}
		}

	}
}
