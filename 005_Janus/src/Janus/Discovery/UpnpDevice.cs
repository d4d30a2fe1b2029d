using System;

namespace Janus.Discovery
{
	/// <summary>
	/// uPnP Device
	/// </summary>
	public class UpnpDevice
	{
		#region metadata
		public string DeviceType { get; set; }
		public string FriendlyName { get; set; }
		public string Manufacturer { get; set; }
		public string ManufacturerUrl { get; set; }
		public string ModelDescription { get; set; }
		public string ModelName { get; set; }
		public string ModelNumber { get; set; }
		public string SerialNumber { get; set; }
		public string Udn { get; set; }
		#endregion metadata

		/// <summary>
		/// Taken from the host part of the description location, not from the XML.
		/// </summary>
		public string Ip { get; set; }

		/// <summary>
		/// Simple display format.
		/// </summary>
		/// <returns>String that contains the Manufacturer, Model and Friendly Name</returns>
		public override string ToString()
		{
			return String.Format("{0} {1} ({2})", Manufacturer, ModelName, FriendlyName);
		}
	}
}
