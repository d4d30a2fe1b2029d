using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using Crestron.SimplSharp;

using Janus;
using Janus.Comms;
using Janus.Debug;
using Janus.Timer;
using Janus.Utils;

namespace Janus.Discovery
{
    [ComVisible(true)]
    public class SDDPDiscoverer : Discoverer<SDDPDevice>
    {
        new protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(Discoverer<SDDPDevice>).FullName);

        /// <summary>
        /// 600000 ms, so by default a SEARCH goes out every ten minutes.
        /// </summary>
        public const int DEFAULT_POLL_PERIOD = 600000;
        private static readonly char[] EOLCHARS = new char[] { '\r', '\n' };

        bool _discoveryOn = false;
        Locker _udpLocker = new Locker();
        UDP _udp;
        /// <summary>
        /// Empty until the first StartDiscovery; StartDiscovery compares it with the new request to
        /// decide whether to restart.
        /// </summary>
        string[] _deviceTypes = new string[0];
        /// <summary>
        /// Position in _deviceTypes of the type the next SEARCH will name.
        /// </summary>
        int _typeIndex = 0;
        
        int _pollPeriod = DEFAULT_POLL_PERIOD;
        AsyncTimer _pollingTimer;

        public SDDPDiscoverer()
        { }

        override public void StartDiscovery()
        {
            // "*" passes the type filter for every device.
            StartDiscovery(new string[] { "*" });
        }   

        virtual public void StartDiscovery(params string[] deviceTypes)
        {
            // 239.255.255.250
            // 1902
            DBG.v( "StartDiscovery" );
            using (_udpLocker.Acquire())
            {
                // Types match only if they have the same length and the same order, so ["a","b"]
                // after ["b","a"] restarts discovery.
                bool matching = deviceTypes.Length == _deviceTypes.Length;
                for (int i = 0; i < deviceTypes.Length && matching; ++i)
                {
                    matching = deviceTypes[i] == _deviceTypes[i];
                }
                // A socket searching for other types is torn down so that a new one is built
                // below; with the same types, the call changes nothing.
                if (null != _udp && !matching)
                {
                    StopDiscovery();
                }
                if (null == _udp)
                {
                    DBG.i("Starting SDDP discovery");
                    // These are set before ConnectTo because the CONNECTED it raises leads to the
                    // first SEARCH, which reads them.
                    _deviceTypes = deviceTypes;
                    _typeIndex = 0;
                    _udp = new UDP();
                    _udp.DataRX += _dataReceive;
                    _udp.SocketStatusChange += _onConnectionChange;
                    _udp.ConnectTo("239.255.255.250", 1902);
                }
            }
        }

        void _onConnectionChange (Socket socket, Socket.J_SocketStatus status)
        {
            DBG.d("OnConnectionChange "+socket.GetHashCode()+" status: "+status);
            if (Socket.J_SocketStatus.CONNECTED == status)
            {
                // The flag keeps a repeated CONNECTED from sending an extra SEARCH and starting a
                // second timer chain.
                if (!_discoveryOn)
                {
                    _discoveryOn = true;
                    _search();
                }
            }
            else if (Socket.J_SocketStatus.DISCONNECTED == status)
            {
                // Stopping the timer here ends the periodic searches whenever the socket goes
                // down.
                _discoveryOn = false;
                if (null != _pollingTimer)
                {
                    _pollingTimer.Stop();
                    _pollingTimer = null;
                }
            }
        }
        
        public bool DiscoveryOn { get { return _discoveryOn; } }

        public int PollingPeriod
        {
            get { return _pollPeriod; }
            set
            {            
                // Zero or a negative value restores the default, so setting 0 gives 600000.
                if ( value <= 0 )
                {
                    _pollPeriod = DEFAULT_POLL_PERIOD;
                }
                else
                {
                    _pollPeriod = value;
                }
                // While discovering, the timer restarts, so the next SEARCH comes a full new
                // period from now.
                if ( _discoveryOn )
                {
                    _stopPollingTimer();
                    _startPollingTimer();
                }
                else
                {
                    DBG.v("Timeout changed to "+(_pollPeriod)+" but not currently discovering");
                }
            }
        }

        override public void StopDiscovery ()
        {
            DBG.i("Stopping SDDP discovery");
            using ( _udpLocker.Acquire())
            {
                _stopPollingTimer();
                if (null != _udp)
                {
                    // Disconnect runs before the handlers are detached, so the DISCONNECTED it
                    // raises can still reach _onConnectionChange and clear _discoveryOn.
                    _udp.Disconnect();
                    _udp.DataRX -= _dataReceive;
                    _udp.SocketStatusChange -= _onConnectionChange;
                    // Clearing the field makes the next StartDiscovery build a fresh socket.
                    _udp = null;
                }
            }
        }

        private void _search ()
        {
            // One type per SEARCH: with types ["a","b"], successive searches name a, b, a and so
            // on.
            string theData = "SEARCH "+_deviceTypes[_typeIndex]+" SDDP/1.0\r\n" +
                             "From: \"239.255.255.250:1902\"\r\n" +
                             "Tran: \r\n" +
                             "Timeout: 30\r\n";

            DBG.d("Sending SEARCH: "+theData);

            byte[] theBytes = Encoding.ASCII.GetBytes( theData );
            _udp.SendData(theBytes);

            // The old timer is dropped before the index advances and a new one starts, so only one
            // timer drives the searches.
            _stopPollingTimer();

            // Wraps at the end: with two types the index goes 0, 1, 0; with one type it stays 0.
            _typeIndex = (_typeIndex >= _deviceTypes.Length - 1) ? 0 : _typeIndex + 1;

            _startPollingTimer();
        }

        private void _startPollingTimer ()
        {
            DBG.v("Next SDDP discovery in "+_pollPeriod+"ms");
            _pollingTimer = new AsyncTimer("SDDPDiscoveryPollingTimer");
            _pollingTimer.Callback = _timerCalledBack;
            _pollingTimer.Start(_pollPeriod);
        }
        
        private void _stopPollingTimer ()
        {
            if (null != _pollingTimer)
            {
                _pollingTimer.Stop();
            }
            _pollingTimer = null;
        }

        private void _timerCalledBack(AsyncTimer from)
        {
            DBG.d("Discovery timer callback "+from.GetHashCode());
            // _search restarts the timer itself, which keeps the cycle going.
            _search();
        }
            

        private void _dataReceive(Socket socket, byte[] theData)
        {
            string data = Encoding.UTF8.GetString(theData, 0, theData.Length);
            // The kind of message is judged only by its first line, so anything else, including
            // SEARCH requests, is ignored.
            bool rxFound = data.IndexOf("SDDP/1.0 200 OK\r\n") == 0 ||
                           data.IndexOf("NOTIFY ALIVE SDDP/1.0\r\n") == 0 ||
                           data.IndexOf("NOTIFY IDENTIFY SDDP/1.0\r\n") == 0;
            bool rxOffline = data.IndexOf("NOTIFY OFFLINE SDDP/1.0\r\n") == 0;
            if (rxFound || rxOffline)
            {
                DBG.d("DataReceive: " + data);

                SDDPDevice device = new SDDPDevice();

                // Splitting on '\r' and '\n' separately leaves empty strings between them; these
                // have no ": " and are skipped, and colonPos > 0 also skips lines with an empty
                // field name.
                string[] lines = data.Split( EOLCHARS );
                foreach (string line in lines)
                {
                    int colonPos = line.IndexOf( ": " );
                    if (colonPos > 0)
                    {
                        string field = line.Substring(0, colonPos);
                        string value = line.Substring(colonPos + 2);
                        try
                        {
                            // A quoted value loses its quotes and then has \" turned into " and \\
                            // into \, so "x \"y\"" becomes x "y".
                            if (value.Length > 1 && value[0] == '"' && value[value.Length-1] == '"')
                            {
                                value = value.Substring(1, value.Length - 2);
                                value = value.Replace("\\\"", "\"");
                                value = value.Replace("\\\\", "\\");
                            }

                            switch (field)
                            {
                                case "From":
                                    // A value such as "host:1902" keeps only the part before the
                                    // colon as Ip.
                                    colonPos = value.IndexOf( ':' );
                                    if (colonPos < 0) 
                                    {
                                        device.Ip = value;
                                    }
                                    else 
                                    {
                                        device.Ip = value.Substring(0, colonPos);
                                    }
                                    break;
                                case "Host": device.HostName = value; break;
                                // A non-numeric Max-Age throws; the catch below logs it and skips
                                // only this line.
                                case "Max-Age": device.MaxAge = uint.Parse(value); break;
                                case "Type": device.ProductType = value; break;
                                case "Primary-Proxy": device.PrimaryProxy = value; break;
                                case "Proxies": device.Proxies = value; break;
                                case "Manufacturer": device.Manufacturer = value; break;
                                case "Model": device.Model = value; break;
                                case "Driver": device.Driver = value; break;
                                case "Config-URL": device.ConfigURL = value; break;
                                // Tran is accepted but not stored.
                                case "Tran": break;
                                default: DBG.w("Unexpected field in SDDP message: "+field+": "+value); break;
                            }
                        }
                        catch (Exception ex)
                        {
                            DBG.w("Failed to parse SDDP line: "+line+": "+ex);
                        }
                    }
                }
                DBG.i("Found "+device);

                bool found = false;
                // A device needs Ip, HostName, ProductType and Driver to count as valid.
                if (!device.IsValid)
                {
                    DBG.v("Invalid SDDP message");
                }
                else
                {
                    foreach (string type in _deviceTypes)
                    {
                        // A type also matches when it appears followed by ':' anywhere in
                        // ProductType, so "foo" matches "foo:amp:2".
                        if (type == "*" || type == device.ProductType || device.ProductType.IndexOf(type+":") >= 0)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        DBG.v("Unwanted SDDP type: "+device.ProductType);
                    }
                }
                if (found)
                {
                    // 200 OK, NOTIFY ALIVE and NOTIFY IDENTIFY are raised as discovery, and NOTIFY
                    // OFFLINE as offline; every matching datagram is raised again.
                    if (rxFound)
                    {
                        DBG.v("Found SDDP device: "+device);
                        RaiseDiscovery(device);
                    }
                    else
                    {
                        DBG.v("SDDP device offline: "+device);
                        RaiseOffline(device);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds the fields parsed from one SDDP message; fields absent from the message stay null, or
    /// 0 for MaxAge.
    /// </summary>
    [ComVisible(true)]
    public class SDDPDevice 
    {
        public string Ip { get; set; }
        public string HostName { get; set; }
        public uint MaxAge { get; set; }
        public string ProductType { get; set; }
        public string PrimaryProxy { get; set; }
        public string Proxies { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Driver { get; set; }
        public string ConfigURL { get; set; }

        public override string ToString()
        {
            return String.Format("{0}: {1} {2} {3} {4}", Ip, HostName, Manufacturer, Model, ProductType);
        }

        public bool IsValid
        {
            get 
            {
                // MaxAge and the other fields are optional.
                return (Ip != null && HostName != null && ProductType != null && Driver != null);
            }
        }
    }
}
