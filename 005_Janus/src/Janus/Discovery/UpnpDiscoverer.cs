using System;
using Janus.Comms;
using Janus.CwsHelpers;
using Janus.Utils;
using Janus.Timer;
using Janus.Debug;

namespace Janus.Discovery
{
	/// <summary>
	/// Upnp device discoverer
	/// </summary>
	public class UpnpDiscoverer : Discoverer<UpnpDevice>, IDisposable
	{
		/// <summary>
		/// Logs under the base Discoverer&lt;UpnpDevice&gt; type name.
		/// </summary>
		protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Discoverer<UpnpDevice>).FullName);

		private bool _discoveryOn = false;
		/// <summary>
		/// One socket serves the whole life of the object. Each StartDiscovery call replaces its
		/// handlers, so repeated starts deliver every datagram once.
		/// </summary>
		private UDP udp = new UDP();
		private string _serviceType;
		private HTTPClient httpFetch = new HTTPClient();
		private AsyncTimer _PollingTimer;

		/// <summary>
		/// Constructor
		/// </summary>
		public UpnpDiscoverer()
		{
		}

		/// <summary>
		/// Find all universal plug and play devices
		/// </summary>
		public override void StartDiscovery()
		{
			// "ssdp:all" is the search target that every device answers.
			this.StartDiscovery("ssdp:all");
		}

		/// <summary>
		/// Find all universal plug and play devices
		/// </summary>
		/// <param name="serviceType">Multicast M_SEARCH for this category of devices.</param>
		public virtual void StartDiscovery(string serviceType)
		{
			DBG.i("Starting discovery");
			_serviceType = serviceType;

			// listen for incoming data from anyone
			this.udp.DataRX -= new Janus.Comms.Socket.J_SocketRXEventHandler(this.DataReceive);
			this.udp.DataRX += new Janus.Comms.Socket.J_SocketRXEventHandler(this.DataReceive);
			this.udp.SocketStatusChange -= new Janus.Comms.Socket.J_SocketStatusChangeEventHandler(this.OnConnectionChange);
			this.udp.SocketStatusChange += new Janus.Comms.Socket.J_SocketStatusChangeEventHandler(this.OnConnectionChange);
			udp.ConnectTo("239.255.255.250", 1900);
		}

		private void OnConnectionChange(Socket socket, Janus.Comms.Socket.J_SocketStatus status)
		{
			// Every CONNECTED status sends a search and restarts polling; no _discoveryOn guard is
			// applied here.
			if (Janus.Comms.Socket.J_SocketStatus.CONNECTED == status)
			{
				this._discoveryOn = true;

				this.MSearch();
			} else if (Janus.Comms.Socket.J_SocketStatus.NO_CONNECT == status) {
				this._discoveryOn = false;
				if (this._PollingTimer != null)
				{
					this._PollingTimer.Stop();
					this._PollingTimer = null;
				}
			}
		}

		public bool DiscoveryOn { get { return this._discoveryOn; } }

		/// <summary>
		/// Stop Search for all devices, using Upnp
		/// </summary>
		public override void StopDiscovery()
		{
			DBG.i("Stopping discovery");
			udp.Disconnect();
		}

		/// <summary>
		/// Look for <em>all</em> universal plug and play devices
		/// </summary>
		private void MSearch()
		{
			DBG.d("Sending M-SEARCH");
			string searchMessage = 
				  "M-SEARCH * HTTP/1.1\r\n"
				+ "HOST: 239.255.255.250:1900\r\n"
				+ "ST: " + this._serviceType + "\r\n"
				+ "MAN:\"ssdp:discover\"\r\n"
				+ "MX:3\r\n"
				+ "\r\n";

			byte[] encSearchMessage = System.Text.Encoding.ASCII.GetBytes(searchMessage);
			this.udp.SendData(encSearchMessage);
			if (this._PollingTimer != null)
			{
				this._PollingTimer.Stop();
			}
			StartNewPollTimer();
		}

		private void StartNewPollTimer()
		{
			//start new polling timer
			this._PollingTimer = new Janus.Timer.AsyncTimer("DiscoveryPollingTimer");
			this._PollingTimer.Callback = new TimerCallback(this.TimerCalledBack);
			// Searches repeat every 10 seconds while connected; this period is fixed.
			this._PollingTimer.Start(10000);
		}

		private void TimerCalledBack(AsyncTimer from)
		{
			this.MSearch();
		}

		/// <summary>
		/// Incoming data handler
		/// </summary>
		/// <param name="socket">The socket receiving the data</param>
		/// <param name="theData">The received data</param>
		private void DataReceive(Socket socket, byte[] theData)
		{
			//read data into a string
			string data = System.Text.Encoding.ASCII.GetString(theData, 0, theData.Length);

			//check it's sensible looking
			if (data.Contains("HTTP/1.1 200 OK"))
			{
				// The header name match ignores case. The index from the lowered copy applies to
				// the original string, because ToLower does not change ASCII string length.
				int pos = data.ToLower().IndexOf("location:");

				DBG.d("DataReceive: " + data);

				//extract location of description.xml
				if (-1 != pos)
				{
					// 9 is the length of "location:". TrimStart with an empty array trims
					// whitespace.
					string location = data.Substring(pos + 9).TrimStart(new char[0]);
					DBG.d("location: " + location);
					pos = location.IndexOf("\r\n");
					if (-1 != pos)
					{
						location = location.Substring(0, pos).Trim();
					}
					if (location.Length > 7)
					{
						//extract IP part of location (assumes IP address format)
						string locationIP = location.Substring(7);
						// The host ends at the port's ':' or, with no port given, at the path's '/'.
						if (-1 != locationIP.IndexOfAny(new char[] { ':', '/' }))
						{
							locationIP = locationIP.Substring(0, locationIP.IndexOfAny(new char[] { ':', '/' }));
							string description = null;
							try
							{
								// A blocking HTTP GET runs inside the receive handler, so later
								// datagrams wait until it finishes.
								description = this.httpFetch.GetRequest(location);
							}
							catch (Exception e)
							{
                                Debug.Debug.LogException(e);
								DBG.w("Unable to GET uPnP device at location: " + location);
							}

                            if (description != null)
                            {
                                DBG.d("Returning: " + locationIP);
                                UpnpDevice devicedata = null;
                                try
                                {
                                    // Any missing element throws and drops the whole device.
                                    // devicedata stays null until every field is read, so no
                                    // partial device is raised.
                                    var element = Xml.Element.Parse(description);
                                    // contains metadata we want
                                    var device = element.GetElement("device");
                                    devicedata = new UpnpDevice();
                                    devicedata.DeviceType = device.GetElement("deviceType").GetValueAsString();
                                    devicedata.FriendlyName = device.GetElement("friendlyName").GetValueAsString();
                                    devicedata.Manufacturer = device.GetElement("manufacturer").GetValueAsString();
                                    devicedata.ManufacturerUrl = device.GetElement("manufacturerURL").GetValueAsString();
                                    devicedata.ModelDescription = device.GetElement("modelDescription").GetValueAsString();
                                    devicedata.ModelName = device.GetElement("modelName").GetValueAsString();
                                    devicedata.ModelNumber = device.GetElement("modelNumber").GetValueAsString();
                                    devicedata.SerialNumber = device.GetElement("serialNumber").GetValueAsString();
                                    devicedata.Udn = device.GetElement("UDN").GetValueAsString();
                                    devicedata.Ip = locationIP;
                                    DBG.i("Found " + devicedata.Manufacturer + " " + devicedata.ModelName);
                                }
                                catch (Exception ex)
                                {
                                    Debug.Debug.LogException(ex);
                                }
                                if (devicedata != null)
                                {
                                    this.RaiseDiscovery(devicedata);
                                }
                            }
						}
					}
				}
			}
		}
	}
}
