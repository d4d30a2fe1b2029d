using System;
using System.Collections.Generic;

namespace Janus.Discovery
{
	/// <summary>
	/// SDDP device information
	/// </summary>
	public class SDDPDevice
	{
		/// <summary>
		/// IP address
		/// </summary>
		public string Ip {get;set;}
		/// <summary>
		/// Host name
		/// </summary>
		public string HostName {get;set;}
		/// <summary>
		/// Lease time in seconds
		/// </summary>
		public uint MaxAge {get;set;}
		/// <summary>
		/// Product type and number
		/// </summary>
		public string ProductType {get;set;}
		/// <summary>
		/// Primary proxy
		/// </summary>
		public string PrimaryProxy {get;set;}
		/// <summary>
		/// List of all proxies
		/// </summary>
		public string Proxies {get;set;}
		/// <summary>
		/// Manufacturer
		/// </summary>
		public string Manufacturer {get;set;}
		/// <summary>
		/// Model
		/// </summary>
		public string Model {get;set;}
		/// <summary>
		/// Driver
		/// </summary>
		public string Driver {get;set;}
		/// <summary>
		/// Configuration URL
		/// </summary>
		public string ConfigURL {get;set;}

		/// <summary>
		/// Display function
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Unset fields appear as empty text in the output.
			return String.Format("{0}: {1} {2} {3} {4}", Ip, HostName, Manufacturer, Model, ProductType);
		}

		/// <summary>
		/// Is this a complete device?
		/// </summary>
		/// <returns></returns>
		public bool IsValid
		{
			// This is the minimum needed to accept a message. MaxAge, Manufacturer, Model and the
			// proxy fields may still be unset.
			get {
				return Ip != null
					&& HostName != null
					&& ProductType != null
					&& Driver != null;
			}
		}
	}
}
