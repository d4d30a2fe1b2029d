using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Linq;
using Janus.Debug;

namespace Janus.Comms {
	/// <summary>
	/// Connects over TCP, then runs TLS on the same socket. After connecting, reads and writes go
	/// through _ssl, never straight through _sClient.
	/// </summary>
	class SSLSocketClient : Socket, SocketClient {
		protected readonly Debug.Debug DBG;
		/******************************************************************
		 * 
		 * Private Vars
		 *    
		 * 
		 ******************************************************************/
		// vars like the socket, the receive buffer & the connection settings
		private System.Net.Sockets.Socket _sClient;
		private SslStream _ssl; // TLS over _sClient, made once it connects
		private string _sslHost; // the name the server's certificate must carry
		private byte[] dataBuffer;
		private string _host;
		private int _port;
		private int _bufferSize;
		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

		/******************************************************************
		 * 
		 * Public Functions
		 *    
		 * 
		 ******************************************************************/

		// Constructor
		public SSLSocketClient () {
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

			DBG.d ("SSL Connect to: " + host + ":" + port.ToString () + " with a buffer of: " + bufferSize.ToString () + " bytes");
			dataBuffer = new byte[bufferSize];
			// Kept for the certificate check, which runs later on the connect callback thread. If
			// the host is given as an IP literal, the certificate must name that address.
			_sslHost = host;

			IPAddress hostDNS;
			try {
				// A literal IP is used as is. Otherwise the name is looked up and only the first
				// address returned is tried.
				hostDNS = IPAddress.Parse (host);
			} catch {
				// This is outside the try below, so a name that does not resolve throws to the
				// caller instead of reporting disconnected.
				hostDNS = Dns.GetHostEntry (host).AddressList[0];
			}

			IPEndPoint ipEnd = new IPEndPoint (hostDNS, port);

			// The address family follows the chosen address, so IPv4 and IPv6 hosts both work.
			_sClient = new System.Net.Sockets.Socket (ipEnd.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

			try {
				DBG.v ("begin connect");
				// Returns at once. Success or failure is reported only from
				// _onWindowsSocketConnect.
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
			if (_sClient != null) {
				_sClient.Close ();
			}

			// Both notifications fire even when no socket was ever created.
			Raise_SocketStatusChange (this, J_SocketStatus.DISCONNECTED);
			if (onConnectionStatusChanged != null) {
				onConnectionStatusChanged (false);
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
			DBG.vbin ("Attempting synchronous send of ", theData, "TraceSSLComms");
			try {
				// Before the handshake completes _ssl is null. The exception is caught and
				// reported as 0 bytes sent.
				_ssl.Write (theData);
				// Write either sends everything or throws, so the count is the full length or 0.
				numBytes = theData.Length;
			} catch {
				// Error sending, this is handled below
			}

			// Report what was sent
			DBG.v ("Synchronous sent " + numBytes + " bytes", "TraceSSLComms");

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
			DBG.vbin ("Attempting asynchronous send of ", theData, "TraceSSLComms");
			try {
				// The array is passed as the state so the callback can report its length.
				_ssl.BeginWrite (theData, 0, theData.Length, new AsyncCallback (_onWindowsSocketSend), theData);
			} catch {
				// Error sending, this is handled below
				success = false;
			}

			// Did it fail immediately?
			if (!success) {
				DBG.d ("Asynchronous send failed");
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
			DBG.d ("_onWindowsSocketConnect()");
			System.Net.Sockets.Socket s = (System.Net.Sockets.Socket) ar.AsyncState;

			// try to connect. This is trapped in a "catch" statement in case there
			// is an error or a failure. 
			try {
				s.EndConnect (ar);
				// The server must show a valid certificate for the host name, as for https
				_ssl = new SslStream (new NetworkStream (s, true));
				// The handshake runs synchronously on the callback thread. A failed handshake or
				// certificate mismatch throws into the catch below and is reported as
				// disconnected.
				_ssl.AuthenticateAsClient (_sslHost);
				// Connected is reported only after the handshake, so listeners are not told to
				// send before the stream is authenticated.
				Raise_SocketStatusChange (this, J_SocketStatus.CONNECTED);
				if (onConnectionStatusChanged != null) {
					onConnectionStatusChanged (true);
				}

				// The first read starts only after listeners heard "connected", so data never
				// arrives before that status.
				_ssl.BeginRead (dataBuffer, 0, dataBuffer.Length, new AsyncCallback (_onWindowsSocketReceive), s);
			} catch (Exception e) {
				DBG.e ("_onWindowsSocketConnect failed: " + e);
				s.Close ();
				Raise_SocketStatusChange (this, J_SocketStatus.DISCONNECTED);
				if (onConnectionStatusChanged != null) {
					onConnectionStatusChanged (false);
				}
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
			// The socket, not the stream, is the state so its Connected flag can be checked before
			// ending the read.
			System.Net.Sockets.Socket s = (System.Net.Sockets.Socket) ar.AsyncState;

			// This is a try / catch in case there is an error or failure. we
			// read how many bytes are ready to go. If it's 1 or more we can
			// process data. 
			try {
				// Make sure we are connected
				if (s.Connected) {
					int bytesRead = _ssl.EndRead (ar);

					if (bytesRead > 0) {
						// Only bytesRead bytes are copied. For example, 5 bytes read into a
						// 32000-byte buffer gives a 5-byte array.
						byte[] receivedData = dataBuffer.Take<byte> (bytesRead).ToArray (); // Need to new it up so that it doesn't get overwritten
						
						DBG.vbin("Received ", receivedData, "TraceSSLComms");
						// Swallow exceptions from custom RX handler
						try {
							Raise_RX (this, receivedData);
							if (onReceivedFromNetwork != null) {
								onReceivedFromNetwork(receivedData);
							}
						} catch (Exception e) {
							DBG.e ("Raise ex: " + e);
						}

						// Swallow non-connected exceptions
						// But handle the disconnected one
						try {
							// The next read starts only after the handlers return. A slow handler
							// therefore delays further reads, and deliveries stay in order.
							_ssl.BeginRead (dataBuffer, 0, dataBuffer.Length, new AsyncCallback (_onWindowsSocketReceive), s);
						} catch (Exception e) {
							DBG.e ("BeginReceive ex: " + e, "TraceSSLComms");
							}
					} else {
						// 0 bytes: the peer closed
						Raise_SocketStatusChange (this, J_SocketStatus.DISCONNECTED);
						if (onConnectionStatusChanged != null) {
							onConnectionStatusChanged (false);
						}
					}
				}
			} catch (Exception e) when (e is System.Net.Sockets.SocketException || e is IOException) { // the stream wraps socket errors in IOException
				Raise_SocketStatusChange (this, J_SocketStatus.DISCONNECTED);
				if (onConnectionStatusChanged != null) {
					onConnectionStatusChanged (false);
				}
			} catch (Exception e) {
				DBG.e ("Receive ex: " + e, "TraceSSLComms");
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
			int bytesSent = 0;

			// Finish sending the data: all of it, or none if the connection failed meanwhile
			try {
				_ssl.EndWrite (ar);
				// EndWrite returns no count, so the length of the array passed as state stands for
				// the bytes sent.
				bytesSent = ((byte[]) ar.AsyncState).Length;
			} catch {
				// Error sending, reported as 0 bytes below
			}

			// Notify about the data that was sent
			DBG.d ("Asynchronous sent " + bytesSent + " bytes", "TraceSSLComms");
			Raise_TX (this, bytesSent);
		}

		/******************************************************************
		 *
		 * toString Function
		 *
		 * print method for the socket
		 *
		 * return "$ local IP $ is connected to $ remote IP $:$ port $"
		 * or "Not Connected"
		 *
		 ******************************************************************/
		public override string ToString () {
			if (IsConnected) {
				return LocalAddress + " is connected to " + RemoteAddress + ":" + Port.ToString ();
			} else {
				return "Not Connected";
			}
		}
	}
}
