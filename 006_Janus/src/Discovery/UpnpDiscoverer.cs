using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using Crestron.SimplSharp;

using Janus;
using Janus.Comms;
using Janus.Debug;
using Janus.Timer;
using Janus.Xml;

namespace Janus.Discovery
{
    [ComVisible(true)]
    public class UpnpDiscoverer : Discoverer<UpnpDevice>
    {
        new protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(Discoverer<UpnpDevice>).FullName);

        bool _discoveryOn = false;
        /// <summary>
        /// Sent as the ST header of every M-SEARCH; each StartDiscovery overwrites it.
        /// </summary>
        string _serviceType;
        /// <summary>
        /// One socket serves the whole lifetime; each StartDiscovery removes its handlers before
        /// adding them, so they are attached once however often it is called.
        /// </summary>
        UDP udp = new UDP();
        /// <summary>
        /// GetRequest runs inside the receive handler, so the handler waits for each description
        /// before the next datagram is handled.
        /// </summary>
        HTTPClient httpFetch = new HTTPClient();
        /// <summary>
        /// Replaced on every M-SEARCH.
        /// </summary>
        AsyncTimer _PollingTimer ;
    
        public UpnpDiscoverer()
        {
        }

        override public void StartDiscovery()
        {
            // "ssdp:all" is the search target that every device answers.
            StartDiscovery("ssdp:all");
        }

        virtual public void StartDiscovery(string serviceType)
        {
            // 239.255.255.250
            // 1900
            DBG.i("Starting discovery");
            _serviceType = serviceType;
            udp.DataRX -= DataReceive;
            udp.SocketStatusChange -= OnConnectionChange;
            udp.DataRX += DataReceive;
            udp.SocketStatusChange += OnConnectionChange;
            // The CONNECTED this raises sends an M-SEARCH straight away.
            udp.ConnectTo("239.255.255.250", 1900);
        }

        void OnConnectionChange (Socket socket, Socket.J_SocketStatus status)
        {
            if (Janus.Comms.Socket.J_SocketStatus.CONNECTED == status)
            {
                _discoveryOn = true;
                // There is no guard on _discoveryOn, so every CONNECTED sends a search and starts
                // a new timer.
                MSearch();
            }
            else if (Janus.Comms.Socket.J_SocketStatus.DISCONNECTED == status)
            {
                // Stopping the timer here is what ends polling after StopDiscovery.
                _discoveryOn = false;
                if (null != _PollingTimer)
                {
                    _PollingTimer.Stop();
                    _PollingTimer = null;
                }
            }
        }

        public bool DiscoveryOn { get { return _discoveryOn; } }

        override public void StopDiscovery()
        {
            DBG.i("Stopping discovery");
            // The handlers stay attached, and the next StartDiscovery reuses the same socket.
            udp.Disconnect();
        }

        private void MSearch()
        {
            DBG.d("Sending M-SEARCH");
            // MX:3 allows devices up to three seconds to reply, as the SSDP header defines.
            string theData = "M-SEARCH * HTTP/1.1\r\n" +
                             "HOST: 239.255.255.250:1900\r\n" +
                             "ST: " + _serviceType + "\r\n" +
                             "MAN:\"ssdp:discover\"\r\n" +
                             "MX:3\r\n\r\n";

            byte[] theBytes = Encoding.ASCII.GetBytes(theData);
            udp.SendData(theBytes);

            // The previous timer is stopped before a new one starts, so only one timer drives the
            // searches.
            if (null != _PollingTimer)
            {
                _PollingTimer.Stop();
            }

            StartNewPollTimer();
        }

        private void StartNewPollTimer()
        {
            _PollingTimer = new AsyncTimer("DiscoveryPollingTimer");
            _PollingTimer.Callback = TimerCalledBack;
            // 10000 ms: searches repeat every ten seconds, and PollingPeriod has no counterpart
            // here.
            _PollingTimer.Start(10000);
        }

        private void TimerCalledBack(AsyncTimer from)
        {
            MSearch();
        }

        private void DataReceive(Socket socket, byte[] theData)
        {
            string data = Encoding.ASCII.GetString(theData, 0, theData.Length);
            // Only replies containing "HTTP/1.1 200 OK" are read, so NOTIFY announcements are
            // ignored.
            if (data.Contains("HTTP/1.1 200 OK"))
            {
                // Lowercasing makes the header name case-insensitive; the index fits the original
                // text because ASCII keeps its length, and 9 is the length of "location:".
                int location = data.ToLower().IndexOf("location:");
                DBG.d("DataReceive: "+data);
                if (-1 != location)
                {
                    string locationString = data.Substring(location + 9).TrimStart();
                    DBG.d("location: "+locationString);
                    location = locationString.IndexOf("\r\n");
                    if (-1 != location)
                    {
                        locationString = locationString.Substring(0, location).Trim();
                    }
                    if (locationString.Length > 7)
                    {
                        // The host ends at the port's ':' or, with no port given, at the path's '/'.
                        string locationIP = locationString.Substring(7);
                        // A URL with neither ':' nor '/' after the host is passed over, and no
                        // device is reported.
                        if (-1 != locationIP.IndexOfAny(new char[] { ':', '/' }))
                        {
                            locationIP = locationIP.Substring(0, locationIP.IndexOfAny(new char[] { ':', '/' }));
                            string result = null;
                            try
                            {
                                // A failed GET is logged, result stays null and nothing is raised.
                                result = httpFetch.GetRequest(locationString, null);
                            }
                            catch (Exception ex)
                            {
                                Debug.Debug.LogException(ex);
                                DBG.w("Unable to GET uPnP device at location: "+locationString);
                            }
                            if (null != result)
                            {
                                DBG.d("Returning: " + locationIP);
                                UpnpDevice device = null;
                                try
                                {
                                    // A missing element reads as an empty element with a null
                                    // value, so only that field stays null; only a description
                                    // that does not parse throws, before the device is built.
                                    Janus.Xml.Element root = Janus.Xml.Element.Parse(result);
                                    Janus.Xml.Element deviceElement = root.GetElement("device");
                                    device = new UpnpDevice();
                                    device.DeviceType = deviceElement.GetElement("deviceType").GetValueAsString();
                                    device.FriendlyName = deviceElement.GetElement("friendlyName").GetValueAsString();
                                    device.Manufacturer = deviceElement.GetElement("manufacturer").GetValueAsString();
                                    device.ManufacturerUrl = deviceElement.GetElement("manufacturerURL").GetValueAsString();
                                    device.ModelDescription = deviceElement.GetElement("modelDescription").GetValueAsString();
                                    device.ModelName = deviceElement.GetElement("modelName").GetValueAsString();
                                    device.ModelNumber = deviceElement.GetElement("modelNumber").GetValueAsString();
                                    device.SerialNumber = deviceElement.GetElement("serialNumber").GetValueAsString();
                                    device.Udn = deviceElement.GetElement("UDN").GetValueAsString();
                                    // Ip comes from the LOCATION URL, not from the address the
                                    // datagram arrived from.
                                    device.Ip = locationIP;
                                    DBG.i("Found " + device.Manufacturer+" "+device.ModelName);
                                }
                                catch (Exception ex)
                                {
                                    Debug.Debug.LogException(ex);
                                }
                                // device is null only when the description did not parse.
                                if (null != device)
                                {
                                    // Every qualifying reply, on every 10-second search, fetches
                                    // the description again and raises the device again.
                                    RaiseDiscovery(device);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds one device's description fields; all of them except Ip come from the fetched XML and
    /// may be null.
    /// </summary>
    [ComVisible(true)]
    public class UpnpDevice
    {
        public string Ip { get; set; }
        public string DeviceType { get; set; }
        public string FriendlyName { get; set; }
        public string Manufacturer { get; set; }
        public string ManufacturerUrl { get; set; }
        public string ModelDescription { get; set; }
        public string ModelName { get; set; }
        public string ModelNumber { get; set; }
        public string SerialNumber { get; set; }
        public string Udn { get; set; }
    }
}
