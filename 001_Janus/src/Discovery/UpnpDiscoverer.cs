/*
 * Finds UPnP devices by SSDP multicast search and reports each one as a UpnpDevice through
 * RaiseDiscovery. StartDiscovery attaches handlers to a UDP socket and connects it to the SSDP
 * group. Once the socket reports CONNECTED, MSearch sends an M-SEARCH and arms a timer that
 * repeats the search until the socket disconnects. For each 200 OK reply, the LOCATION URL is
 * fetched over HTTP, the device description XML is parsed, and the host taken from the URL is
 * stored with the parsed fields.
 */
using System.Text;
using Janus.Comms;

namespace Janus.Discovery
{
    public class UpnpDiscoverer : Discoverer<UpnpDevice>
    {
		protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(Discoverer<UpnpDevice>).FullName);
		/// <summary>
		/// One UDP socket both sends searches and receives replies. StopDiscovery disconnects it,
		/// and OnConnectionChange then stops the polling.
		/// </summary>
		private UDP udp = new UDP();
        private HTTPClient httpFetch = new HTTPClient();

        private bool _discoveryOn = false;
        string _serviceType;

        /// <summary>
        /// The repeating search timer; MSearch replaces it on each search, and it is set to null on
        /// disconnect.
        /// </summary>
        private Timer.AsyncTimer _PollingTimer;

        public UpnpDiscoverer()
        {
        }

        public override void StartDiscovery()
        {
            // With no service type the search asks for every device.
            StartDiscovery("ssdp:all");
        }

        public virtual void StartDiscovery(string serviceType)
        {
            DBG.i("Starting discovery");

            // Kept for every later MSearch, so calling this again also changes the search type
            // used by the timer's next round.
            _serviceType = serviceType;

            // Handlers are removed before they are added, so they are attached once however often
            // this is called.
            udp.DataRX -= new Socket.J_SocketRXEventHandler(DataReceive);
            udp.DataRX += new Socket.J_SocketRXEventHandler(DataReceive);
            udp.SocketStatusChange -= new Socket.J_SocketStatusChangeEventHandler(OnConnectionChange);
            udp.SocketStatusChange += new Socket.J_SocketStatusChangeEventHandler(OnConnectionChange);
            // This is the standard SSDP multicast group and port. Searching only starts once the
            // socket reports CONNECTED.
            udp.ConnectTo("239.255.255.250", 1900);
        }

        void OnConnectionChange(Socket socket, Socket.J_SocketStatus status)
        {

            // Only CONNECTED and DISCONNECTED are acted on; CONNECTING changes nothing.
            if (Socket.J_SocketStatus.CONNECTED == status)
            {
                _discoveryOn = true;
                MSearch();
            }
            else
                if (Socket.J_SocketStatus.DISCONNECTED == status)
                {
                    _discoveryOn = false;
                    if (_PollingTimer != null)
                    {
						_PollingTimer.Stop();
                        _PollingTimer = null;
                    }

                }
        }

        public bool DiscoveryOn
        {
            get
            {
                return _discoveryOn;
            }
        }

        public override void StopDiscovery()
        {
            DBG.i("Stopping discovery");

            udp.Disconnect();
        }

        private void MSearch()
        {
            DBG.d("Sending M-SEARCH");
            // Sent as the MX value, the most seconds a device may wait before replying.
            string time = "3";

            const string template =
                "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nST: [1]\r\nMAN:\"ssdp:discover\"\r\nMX:[3]\r\n\r\n";

            // For example, with serviceType ssdp:all the request carries the lines "ST: ssdp:all"
            // and "MX:3".
            string command = template.Replace("[1]", _serviceType).Replace("[3]", time);
            var data = Encoding.ASCII.GetBytes(command);
            udp.SendData(data);
            // The running timer is stopped and a fresh one started with the 10000 interval, so
            // only the newest timer drives the next search.
            if (_PollingTimer != null)
            {
                _PollingTimer.Stop();
            }
            StartNewPollTimer();
        }

        private void StartNewPollTimer()
        {
			_PollingTimer = new Timer.AsyncTimer("DiscoveryPollingTimer");
			_PollingTimer.Callback = new Timer.TimerCallback(TimerCalledBack);
            _PollingTimer.Start(10000);
        }

		private void TimerCalledBack(Timer.AsyncTimer from)
        {
            MSearch();
        }

        private void DataReceive(Socket socket, byte[] theData)
        {
            string data = Encoding.ASCII.GetString(theData, 0, theData.Length);

            // Only search responses are handled; NOTIFY announcements sent to the group lack this
            // status line and are ignored.
            if (data.Contains("HTTP/1.1 200 OK"))
            {
                // The header name is found case-insensitively through a lowered copy. The index
                // still fits the original string because lowering ASCII keeps its length, and the
                // 9 skips the nine characters of "location:".
                var start = data.ToLower().IndexOf("location:");
                DBG.d("DataReceive: " + data);
                if (-1 != start)
                {
                    string locStr = data.Substring(start + 9).TrimStart();
                    DBG.d("location: " + locStr);
                    int end = locStr.IndexOf("\r\n");
                    if (-1 != end)
                        locStr = locStr.Substring(0, end).Trim();

                    if (locStr.Length > 7)
                    {
                        string ip = locStr.Substring(7);
                        // The host ends at the port's colon, or at the path when the default port is used.
                        int hostEnd = ip.IndexOfAny(new[] { ':', '/' });
                        if (-1 != hostEnd)
                        {
                            ip = ip.Substring(0, hostEnd);
                            string response = null;
                            // A failed fetch is logged and the reply is dropped, so one
                            // unreachable device does not stop later replies from being handled.
                            try
                            {
                                response = httpFetch.GetRequest(locStr, null);
                            }
                            catch (System.Exception e)
                            {
	                            Janus.Debug.Debug.LogException(e);
                                DBG.w("Unable to GET uPnP device at location: " + locStr);
                            }

                            if (response != null)
                            {
                                DBG.d("Returning: " + ip);
                                UpnpDevice dev = null;

                                // Parse errors are only logged; RaiseDiscovery then runs whenever
                                // dev was assigned.
                                try
                                {
                                    var root = Xml.Element.Parse(response);

                                    var deviceNode = root.GetElement("device");

                                    dev = new UpnpDevice();
                                    dev.DeviceType = deviceNode.GetElement("deviceType").GetValueAsString();
                                    dev.FriendlyName = deviceNode.GetElement("friendlyName").GetValueAsString();
                                    dev.Manufacturer = deviceNode.GetElement("manufacturer").GetValueAsString();
                                    dev.ManufacturerUrl = deviceNode.GetElement("manufacturerURL").GetValueAsString();
                                    dev.ModelDescription = deviceNode.GetElement("modelDescription").GetValueAsString();
                                    dev.ModelName = deviceNode.GetElement("modelName").GetValueAsString();
                                    dev.ModelNumber = deviceNode.GetElement("modelNumber").GetValueAsString();
                                    dev.SerialNumber = deviceNode.GetElement("serialNumber").GetValueAsString();
                                    dev.Udn = deviceNode.GetElement("UDN").GetValueAsString();
                                    dev.Ip = ip;
                                    DBG.i("Found " + dev.Manufacturer + " " + dev.ModelName);
                                }
                                catch (System.Exception e)
                                {
	                                Janus.Debug.Debug.LogException(e);
				                }

                                if (dev != null)
                                    RaiseDiscovery(dev);
                            }
                        }
                    }
                }
            }
        }
        
    }

    /// <summary>
    /// Holds the fields read from a device's description XML, plus the host taken from its LOCATION
    /// URL.
    /// </summary>
    public class UpnpDevice
    {
        // [device]<deviceType>urn:schemas-upnp-org:device:BasicDevice:1</deviceType>
        public string DeviceType { get; set; }

        // [device]<friendlyName>Living Room</friendlyName>
        public string FriendlyName { get; set; }

        // [device]<manufacturer>BrightSign</manufacturer>
        public string Manufacturer { get; set; }

        // [device]<manufacturerURL>http://www.brightsign.biz</manufacturerURL>
        public string ManufacturerUrl { get; set; }

        // [device]<modelDescription>Brightsign BrightScript</modelDescription>
        public string ModelDescription { get; set; }

        //[device]<modelName>BrightSign HD Model XD1030</modelName>
        public string ModelName { get; set; }

        // [device]<modelNumber>1030</modelNumber>
        public string ModelNumber { get; set; }

        // [device]<serialNumber>BSHAJEJ20000594</serialNumber>
        public string SerialNumber { get; set; }

        // [device]<UDN>0</UDN>
        public string Udn { get; set; }

        // IP Address
        public string Ip { get; set; }

        /// <summary>
        /// Formats as manufacturer, model and then friendly name in parentheses, for example "Maker
        /// Model (Den)".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1} ({2})", Manufacturer, ModelName, FriendlyName);
        }
    }

}
