using System;
using System.Text;
using Janus.CwsHelpers;

using Janus.Timer;
using Janus.Comms;
using Janus.Utils;

namespace Janus.Discovery
{
	/// <summary>
	/// Simple Device Discovery (SDDP)
	/// Fast and reliable discovery protocol for devices.
	/// </summary>
	public class SDDPDiscoverer : Discoverer<SDDPDevice>, IDisposable
	{
		/// <summary>
		/// Period in milliseconds between searches; 600000 ms is 10 minutes. PollingPeriod falls
		/// back to this for zero or negative values.
		/// </summary>
		public const int DEFAULT_POLL_PERIOD = 600000;	// 10 minutes

		/// <summary>
		/// Logs under the base Discoverer&lt;SDDPDevice&gt; type name, not this class's name.
		/// </summary>
		protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Discoverer<SDDPDevice>).FullName);

		private static readonly char[] EOLCHARS = new char[] {'\r', '\n'};

		private bool _discoveryOn;
		private UDP _udp;
		private int _typeIndex;
		private AsyncTimer _pollingTimer;
		private Locker _udpLocker = new Locker("UDP Discovery");

		/// <summary>
		/// Starts empty, so the first StartDiscovery call never matches the current configuration
		/// and always opens a socket.
		/// </summary>
		private string[] _deviceTypes = new string[0];
		private int _pollPeriod = DEFAULT_POLL_PERIOD;

		/// <summary>
		/// Constructor
		/// </summary>
		public SDDPDiscoverer()
		{
		}

		public override void Dispose(bool disposing) {
			if (_udpLocker != null) {
				_udpLocker.Dispose ();
				_udpLocker = null;
			}
			base.Dispose (disposing);
		}

		/// <summary>
		/// Find any device using SDDP
		/// </summary>
		public override void StartDiscovery()
		{
			StartDiscovery("*");
		}

		/// <summary>
		/// Find any device using SDDP
		/// </summary>
		/// <param name="deviceTypes">Device types to search for</param>
		public virtual void StartDiscovery(params string[] deviceTypes)
		{
			DBG.v("StartDiscovery");
			using (var l = _udpLocker.Acquire ()) {
				// Types are compared in order, so the same set given in a different order counts
				// as a change and restarts discovery.
				bool matching = (deviceTypes.Length == _deviceTypes.Length);
				for (int i = 0; i < deviceTypes.Length && matching; ++i) {
					matching = (deviceTypes [i] == _deviceTypes [i]);
				}
				// StopDiscovery takes the same locker while it is already held here, so this path
				// relies on the locker allowing re-entry by the same thread.
				if (_udp != null && !matching) {
					// configuration different, stop in preparation for a restart
					StopDiscovery ();
				}
				if (_udp == null) {
					DBG.i ("Starting SDDP discovery");

					_deviceTypes = deviceTypes;
					_typeIndex = 0;

					// listen for incoming data from anyone
					_udp = new Janus.Comms.UDP ();
					_udp.DataRX += new Janus.Comms.Socket.J_SocketRXEventHandler (this._dataReceive);
					_udp.SocketStatusChange += new Janus.Comms.Socket.J_SocketStatusChangeEventHandler (this._onConnectionChange);
					_udp.ConnectTo ("239.255.255.250", 1902);
				}
			}
		}

		private void _onConnectionChange(Janus.Comms.Socket socket, Janus.Comms.Socket.J_SocketStatus status)
		{
			DBG.d ("OnConnectionChange " + socket.GetHashCode ().ToString () + " status: " + status.ToString ());
			if (Janus.Comms.Socket.J_SocketStatus.CONNECTED == status) {
				// Guards against a repeated CONNECTED status starting a second search and polling
				// chain.
				if (!_discoveryOn) {
					_discoveryOn = true;
					_search ();
				}
			} else if (Janus.Comms.Socket.J_SocketStatus.NO_CONNECT == status) {
				_discoveryOn = false;
				_stopPollingTimer();
			}
		}

		public bool DiscoveryOn { get { return _discoveryOn; } }

		public int PollingPeriod {
			get {
				return _pollPeriod;
			}
			set {
				// Zero or negative values reset the period to the default rather than disabling
				// polling.
				if (value <= 0) {
					_pollPeriod = DEFAULT_POLL_PERIOD;
				} else {
					_pollPeriod = value;
				}
				// A new period takes effect at once by restarting the timer, which postpones the
				// next search by a full new period.
				if (_discoveryOn) {
					_stopPollingTimer ();
					_startPollingTimer ();
				} else {
					DBG.v ("Timeout changed to " + _pollPeriod.ToString () + " but not currently discovering");
				}
			}
		}

		/// <summary>
		/// Stop Search for all devices, using SDDP
		/// </summary>
		public override void StopDiscovery()
		{
			DBG.i("Stopping SDDP discovery");
			using (var l = _udpLocker.Acquire ()) {
				_stopPollingTimer ();

				if (_udp != null) {
					_udp.Disconnect();
					_udp.DataRX -= new Janus.Comms.Socket.J_SocketRXEventHandler(this._dataReceive);
					_udp.SocketStatusChange -= new Janus.Comms.Socket.J_SocketStatusChangeEventHandler(this._onConnectionChange);
					_udp = null;
				}
			}
		}

		/// <summary>
		/// Look for SDDP devices of the next configured type
		/// </summary>
		private void _search()
		{
			// Only one device type is searched per call. With three types and a 10 minute period,
			// each type is searched every 30 minutes.
			string searchMessage =
				"SEARCH " + _deviceTypes[_typeIndex] + " SDDP/1.0\r\n" +
				"From: \"239.255.255.250:1902\"\r\n" +
				"Tran: \r\n" +
				"Timeout: 30\r\n";

			DBG.d("Sending SEARCH: " + searchMessage);
			byte[] encSearchMessage = Encoding.ASCII.GetBytes(searchMessage);
			_udp.SendData(encSearchMessage);
			// Any pending timer is replaced so that only one polling timer is ever live.
			_stopPollingTimer();

			// Send messages for the device types configured in turn (since multiple Searches in one 
			// datagram makes end devices confused and refuse to respond)
			_typeIndex = (_typeIndex < _deviceTypes.Length-1) ? _typeIndex+1 : 0;
			_startPollingTimer();
		}

		/// <summary>
		/// Start a self-cancelling polling timer.
		/// </summary>
		private void _startPollingTimer()
		{
			//start new polling timer
			DBG.v("Next SDDP discovery in " + _pollPeriod.ToString() + "ms");
			// A fresh timer is created each time; _stopPollingTimer only stops and forgets the old
			// one.
			_pollingTimer = new Janus.Timer.AsyncTimer("SDDPDiscoveryPollingTimer");
			_pollingTimer.Callback = new TimerCallback(this._timerCalledBack);
			_pollingTimer.Start(_pollPeriod);
		}

		/// <summary>
		/// Stop the polling timer if active
		/// </summary>
		private void _stopPollingTimer()
		{
			// stop old polling timer (if there)
			if (_pollingTimer != null)
			{
				_pollingTimer.Stop();
			}
			_pollingTimer = null;
		}

		/// <summary>
		/// Self-cancelling polling timer's handler.
		/// </summary>
		/// <param name="from">The timer that cancelled</param>
		private void _timerCalledBack(AsyncTimer from)
		{
			DBG.d("Discovery timer callback " + from.GetHashCode().ToString());
			_search();
		}

		/// <summary>
		/// Incoming data handler
		/// </summary>
		/// <param name="socket">The socket receiving the data</param>
		/// <param name="theData">The received data</param>
		private void _dataReceive(Socket socket, byte[] theData)
		{
			//read data into a string
			string data = Encoding.UTF8.GetString(theData, 0, theData.Length);
                
			//check it's sensible looking
			if (data.IndexOf("SDDP/1.0 200 OK\r\n") == 0 ||
				data.IndexOf("NOTIFY ALIVE SDDP/1.0\r\n") == 0 ||
				data.IndexOf("NOTIFY IDENTIFY SDDP/1.0\r\n") == 0 ||
				data.IndexOf("NOTIFY OFFLINE SDDP/1.0\r\n") == 0)
			{
				DBG.d("DataReceive: " + data);

				// create a SDDP message object
				SDDPDevice device = new SDDPDevice();

				// parse the lines
				foreach (string line in data.Split(EOLCHARS))
				{
					// Only "Name: value" lines count. A separator at position 0 or no separator
					// skips the line, which covers the empty strings that Split yields between
					// '\r' and '\n'.
					int i = line.IndexOf(": ");
					if (i > 0)
					{
						string header = line.Substring(0, i);
						string value = line.Substring(i + 2);
						try
						{
							// remove quotes
							if (value.Length > 1 && value[0] == '\"' && value[value.Length - 1] == '\"')
							{
								value = value.Substring(1, value.Length - 2);
								value = value.Replace("\\\"", "\"").Replace("\\\\", "\\");
							}
                            
							switch (header)
							{
							case "From":
								// extract IP part (port is always 1902)
								i = value.IndexOf(':');
								if (i < 0)
									device.Ip = value;
								else
									device.Ip = value.Substring(0, i);
								break;
							case "Host":
								device.HostName = value;
								break;
							case "Max-Age":
								// A non-numeric or negative Max-Age throws, and the catch below
								// drops only that line and keeps parsing.
								device.MaxAge = UInt32.Parse(value);
								break;
							case "Type":
								device.ProductType = value;
								break;
							case "Primary-Proxy":
								device.PrimaryProxy = value;
								break;
							case "Proxies":
								device.Proxies = value;
								break;
							case "Manufacturer":
								device.Manufacturer = value;
								break;
							case "Model":
								device.Model = value;
								break;
							case "Driver":
								device.Driver = value;
								break;
							case "Config-URL":
								device.ConfigURL = value;
								break;
							case "Tran":
								break;	// ignore
							default:
								DBG.w("Unexpected field in SDDP message: " + header + ": " + value);
								break;
							}
						}
						catch (Exception e)
						{
							DBG.w("Failed to parse SDDP line: " + line + ": " + e);
						}
					}
				}
				DBG.i("Found " + device);

				// Check it matches a type of device we're interested in
				bool found = false;
				// Messages missing Ip, Host, Type or Driver are ignored, including OFFLINE
				// notices.
				if (!device.IsValid) {
					DBG.v ("Invalid SDDP message");
				} else {
					foreach (var type in _deviceTypes)
					{
						// "*" matches anything. Otherwise a type matches exactly or as a prefix
						// followed by ':' anywhere in ProductType; for example "light" matches
						// "acme:light:v2".
						if (type == "*" || type == device.ProductType || device.ProductType.IndexOf(type + ":") >= 0)
						{
							found = true;
							break;
						}
					}
					if (!found) {
						DBG.v ("Unwanted SDDP type: " + device.ProductType);
					}
				}
                   
				if (found)
				{
					// Every accepted prefix other than NOTIFY OFFLINE counts as a sighting.
					if (data.IndexOf("SDDP/1.0 200 OK\r\n") == 0 ||
						data.IndexOf("NOTIFY ALIVE SDDP/1.0\r\n") == 0 ||
						data.IndexOf("NOTIFY IDENTIFY SDDP/1.0\r\n") == 0)
					{
						DBG.v("Found SDDP device: " + device);
						this.RaiseDiscovery(device);
					} else {
						DBG.v("SDDP device offline: " + device);
						this.RaiseOffline(device);
					}
				}
                    
			}
		}
	}
}
