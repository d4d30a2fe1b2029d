using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using Janus.Debug;

namespace Janus.Comms {
	/// <summary>
	/// Plain TCP client. All connection changes pass through _setStatus, so each change is reported
	/// once.
	/// </summary>
	sealed class TCPSocketClient : Socket, SocketClient {
		private readonly Debug.Debug DBG;
		/******************************************************************
		 * 
		 * Private Vars
		 *    
		 * 
		 ******************************************************************/
		// vars like the socket, the receive buffer, the connection settings & a status
		private System.Net.Sockets.Socket _sClient; // the socket that we are going to use when we create one
		private byte[] _dataBuffer;
		private string _host;
		private int _port;
		private int _bufferSize;
		/// <summary>
		/// Starts at DISCONNECTED, the enum's first value, so a disconnect before any connection
		/// raises nothing.
		/// </summary>
		private J_SocketStatus _lastStatus;
		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

		/******************************************************************
		 * 
		 * Public Functions
		 *    
		 * 
		 ******************************************************************/

		// Constructor
		public TCPSocketClient () {
			DBG = new Debug.Debug (this, true);
		}

		public void Initialise (string host, int port, int bufferSize)
		{
			_host = host;
			_port = port;
			_bufferSize = bufferSize;
		}

		public override void Dispose (bool disposing)
		{
			// Disconnect runs first because it raises status through locks that base.Dispose then
			// disposes.
			Disconnect ();
			base.Dispose (disposing);
		}

		/******************************************************************
		 * 
		 * IsConnected Property
		 *    
		 * Is the underlying socket connected to anything?
		 ******************************************************************/
		public bool IsConnected {
			get { return (_sClient != null && _sClient.Connected); }
		}

		/******************************************************************
		 * 
		 * Port Property
		 *    
		 * Get the remote port.
		 *
		 * Returns 0 if there is a problem
		 ******************************************************************/
		public Int32 Port {
			get {
				Int32 p;

				if (_sClient != null) {
					try {
						p = ((IPEndPoint) _sClient.RemoteEndPoint).Port;
					} catch {
						p = 0;
					}
				} else {
					return 0;
				}

				return p;
			}
		}

		/******************************************************************
		 * 
		 * RemoteAddress Property
		 *    
		 * Get the remote IP Address
		 *
		 * Returns 0.0.0.0 if there is a problem
		 ******************************************************************/
		public string RemoteAddress {
			get {
				string ip;

				if (_sClient != null) {
					try {
						ip = ((IPEndPoint) _sClient.RemoteEndPoint).Address.ToString ();
					} catch {
						ip = "0.0.0.0";
					}
				} else {
					return "0.0.0.0";
				}

				return ip;
			}
		}

		/******************************************************************
		 * 
		 * LocalAddress Property
		 *    
		 * Get the local IP Address
		 *
		 * Returns "0.0.0.0" if there is a problem
		 ******************************************************************/
		public string LocalAddress {
			get {
				string ip;

				if (_sClient != null) {
					try {
						ip = ((IPEndPoint) _sClient.LocalEndPoint).Address.ToString ();
					} catch {
						ip = "0.0.0.0";
					}
				} else {
					return "0.0.0.0";
				}

				return ip;
			}
		}

		/******************************************************************
		 * 
		 * Connect function
		 *    
		 * Attempts to connect to the address set by Initialise.
		 ******************************************************************/
		public void Connect () {
			ConnectTo (_host, _port, _bufferSize);
		}

		// Connect function. This is called to initiate the socket and try
		// to connect to the host it is made to connect to. When it either
		// connects to the host or fails the connection status is reported.
		public override void ConnectTo (string host, int port, int bufferSize) {

			DBG.d ("TCP Connect to: " + host + ":" + port.ToString () + " with a buffer of: " + bufferSize.ToString () + " bytes");
			// The buffer size is the most bytes one receive can deliver.
			_dataBuffer = new byte[bufferSize];

			IPAddress hostDNS;
			try {
				// A literal IP is used as is. Otherwise only the first address from the lookup is
				// tried.
				hostDNS = IPAddress.Parse (host);
			} catch {
				// This is outside the try below, so a name that does not resolve throws to the
				// caller instead of reporting disconnected.
				hostDNS = Dns.GetHostEntry (host).AddressList[0];
			}

			IPEndPoint ipEnd = new IPEndPoint (hostDNS, port);

			_sClient = new System.Net.Sockets.Socket (ipEnd.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

			try {
				DBG.v ("begin connect");
				// Returns at once. The result is reported only from _onWindowsSocketConnect.
				_sClient.BeginConnect (ipEnd, new AsyncCallback (_onWindowsSocketConnect), _sClient);
				DBG.v ("finish begin connect");
			} catch (Exception e) {
				DBG.e ("ConnectTo failed: " + e);
			}
		}

		public override void ConnectTo (string host, int port) {
			ConnectTo (host, port, DEFAULT_BUFFERSIZE);
		}

		/******************************************************************
		 *
		 * Disconnect Function
		 *
		 * Closes the socket
		 ******************************************************************/
		public override void Disconnect () {
			DBG.d ("Disconnecting: " + RemoteAddress + ":" + Port.ToString ());
			bool delete = false;
			if (_sClient != null) {
				// _sClient is kept after closing, so a repeated Disconnect closes again.
				// _setStatus then ignores the repeated DISCONNECTED.
				_sClient.Close ();
				delete = true;
			}

			if (delete) {
				_setStatus (J_SocketStatus.DISCONNECTED);
			}
		}

		/******************************************************************
		 * 
		 * sendData function
		 *    
		 * Called to send data to the already assigned socket.
		 ******************************************************************/
		public override void SendData(byte[] theData) {
			int numBytes = 0;
			// Send the data to the socket
			DBG.vbin ("Attempting synchronous send of ", theData, "TraceTCPComms");
			try {
				// Before ConnectTo, _sClient is null. The exception is caught and reported as 0
				// bytes sent.
				numBytes = _sClient.Send (theData);
			} catch {
				// Error sending, this is handled below
			}

			// Report what was sent
			DBG.v ("Synchronous sent " + numBytes + " bytes", "TraceTCPComms");

			Raise_TX (this, numBytes);
		}

		/******************************************************************
		 * 
		 * sendData Asynch function
		 *    
		 * Called to Asynch send data to the already assigned socket.
		 ******************************************************************/
		public override void SendDataASync (byte[] theData) {
			bool success = true;

			// Send the data to the socket
			DBG.vbin ("Attempting asynchronous send of ", theData, "TraceTCPComms");
			try {
				// The socket is passed as the state so the callback can call EndSend on it.
				_sClient.BeginSend (theData, 0, theData.Length, 0, new AsyncCallback (_onWindowsSocketSend), _sClient);
			} catch {
				// Error sending, this is handled below
				success = false;
			}

			// Did it fail immediately?
			if (!success) {
				DBG.v ("Asynchronous send failed", "TraceTCPComms");
				Raise_TX (this, 0);
			}
		}

		/******************************************************************
		 *
		 * _onWindowsSocketConnect Function
		 *
		 * This is the function we create to use with the beginConnect
		 * callback. 
		 ******************************************************************/
		private void _onWindowsSocketConnect (IAsyncResult ar) {
			DBG.v ("_onWindowsSocketConnect()");
			System.Net.Sockets.Socket s = (System.Net.Sockets.Socket) ar.AsyncState;

			// try to connect. This is trapped in a "catch" statement in case there
			// is an error or a failure. 
			try {
				s.EndConnect (ar);
				// CONNECTED is raised before the first receive begins, so listeners see the status
				// before any data.
				_setStatus (J_SocketStatus.CONNECTED);
				s.BeginReceive (_dataBuffer, 0, _dataBuffer.Length, 0, new AsyncCallback (_onWindowsSocketReceive), s);
			} catch (Exception e) {
				DBG.w ("_onWindowsSocketConnect failed: " + e);
				// A failure in EndConnect or in starting the first receive both end here.
				_setStatus (J_SocketStatus.DISCONNECTED);
			}
		}

		/******************************************************************
		 *
		 * _onWindowsSocketReceive Function
		 *
		 * This is the function we create to use with the beginReceive
		 * callback. we try / catch to see if a byte or more was in the
		 * buffer and then read it.
		 *
		 ******************************************************************/
		private void _onWindowsSocketReceive (IAsyncResult ar) {
			System.Net.Sockets.Socket s = (System.Net.Sockets.Socket) ar.AsyncState;

			// This is a try / catch in case there is an error or failure. we
			// read how many bytes are ready to go. If it's 1 or more we can
			// process data. 
			try {
				// Make sure we are connected
				if (s.Connected) {
					int bytesRead = s.EndReceive (ar);

					if (bytesRead > 0) {
						// Only bytesRead bytes are copied. For example, 5 bytes read into a
						// 32000-byte buffer gives a 5-byte array.
						byte[] receivedData = _dataBuffer.Take<byte> (bytesRead).ToArray (); // Need to new it up so that it doesn't get overwritten

						DBG.vbin("Received ", receivedData, "TraceTCPComms");
						// Swallow exceptions from custom RX handler
						try {
							Raise_RX (this, receivedData);
							if (onReceivedFromNetwork != null) {
								onReceivedFromNetwork (receivedData);
							}
						} catch (Exception e) {
							DBG.e ("Raise ex: " + e, "TraceTCPComms");
						}

						// Swallow non-connected exceptions
						// But handle the disconnected one
						try {
							// The next receive starts only after the handlers return, so
							// deliveries stay in order.
							s.BeginReceive (_dataBuffer, 0, _dataBuffer.Length, 0, new AsyncCallback (_onWindowsSocketReceive), s);
						} catch (Exception e) {
							DBG.e ("BeginReceive ex: " + e, "TraceTCPComms");
						}
					} else {
						_setStatus (J_SocketStatus.DISCONNECTED); // 0 bytes: the peer closed
					}
				}
			} catch (System.Net.Sockets.SocketException) {
				// If Disconnect has already reported DISCONNECTED, _setStatus drops this one.
				_setStatus (J_SocketStatus.DISCONNECTED);
			} catch (Exception e) {
				// Other exceptions are only logged. No further receive is started, so receiving
				// stops.
				DBG.e ("Receive ex: " + e, "TraceTCPComms");
			}
		}

		/******************************************************************
		 *
		 * _onWindowsSocketSend Function
		 *
		 * This is the function we create to use with the beginSend
		 * callback. 
		 *
		 ******************************************************************/
		private void _onWindowsSocketSend (IAsyncResult ar) {
			System.Net.Sockets.Socket s = (System.Net.Sockets.Socket) ar.AsyncState;
			int bytesSent = 0;

			// Finish sending the data: none counts as sent if the connection failed meanwhile
			try {
				// EndSend returns the count the socket actually sent.
				bytesSent = s.EndSend (ar);
			} catch {
				// Error sending, reported as 0 bytes below
			}

			// Notify about the data that was sent
			DBG.v ("Asynchronous sent " + bytesSent + " bytes", "TraceTCPComms");
			Raise_TX (this, bytesSent);
		}

		private void _setStatus (J_SocketStatus status)
		{
			// Ignore if the status is unchanged
			if (_lastStatus == status) {
				DBG.v ("Ignoring already reported connection status: " + status.ToString ());
				return;
			}

			DBG.d ("Socket connection status changed from " + _lastStatus.ToString () + " to " + status.ToString ());
			_lastStatus = status;

			// Notify the original event
			Raise_SocketStatusChange (this, status);

			// Notify the cresnet one
			// Status == CONNECTING is useless to us
			if (onConnectionStatusChanged != null && (status != J_SocketStatus.CONNECTING)) {
				onConnectionStatusChanged (status == J_SocketStatus.CONNECTED);
			}
		}

		/******************************************************************
		 *
		 * toString Function
		 *
		 * print method for the socket
		 *
		 * return "$ type #hash $: $ local IP $ is connected to $ remote IP $:$ port $"
		 * or "$ type #hash $: Not Connected"
		 *
		 ******************************************************************/
		public override string ToString () {
			// The hash is written as 8 hex digits to tell instances apart in logs. For example,
			// 0x1A2B gives "00001A2B".
			string s = base.ToString () + "#" + GetHashCode ().ToString ("X8");
			if (IsConnected) {
				return s + ": " + LocalAddress + " is connected to " + RemoteAddress + ":" + Port.ToString ();
			} else {
				return s + ": Not Connected";
			}
		}
	}
}
