/*
 * Sends and receives UDP datagrams for one remote host, reporting through the Socket base class
 * events. ConnectTo resolves the host and creates an outbound socket on a system-chosen local
 * port. Only when the target is the limited broadcast address or a multicast group does it also
 * create an inbound socket, bound to the local port, that takes broadcasts or joins the group.
 * Each socket runs a self-restarting asynchronous receive whose packets are raised as RX under a
 * shared lock, and sends go from the outbound socket to the remote endpoint. ConnectTo must run
 * before sending; Disconnect clears the remote endpoint, which stops further sends.
 */
using System;
using System.Linq;

using System.Net;
using System.Net.Sockets;

using Janus.Utils;

namespace Janus.Comms
{
	internal sealed class UDP : Socket
	{
		#region Constructors

		public UDP ()
		{
		}

		#endregion

		#region Dispose

		/// <summary>
		/// Disconnects first so status listeners hear DISCONNECTED, then releases the receive lock
		/// and hands over to the base class.
		/// </summary>
		public override void Dispose (bool disposing)
		{
			Disconnect ();
			if ( _rxLock != null )
			{
				_rxLock.Dispose ();
				_rxLock = null;
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Properties

		public bool IsConnected
		{
			// Only the remote endpoint is checked, because UDP has no connection state of its own;
			// ConnectTo sets it and Disconnect clears it.
			get { return _remoteEP != null; }
		}

		public int Port
		{
			get { return _port; }
		}

		public string RemoteAddress
		{
			get
			{
				if ( _connectTo != null )
				{
					return _connectTo.ToString();
				}
				else
				{
					return "0.0.0.0";
				}
			}
		}

		public string LocalAddress { get { return "0.0.0.0"; } }

		#endregion

		#region MethDefs
		/// <summary>
		/// Picks the first IPv4 address of this host. _localEP uses the configured port for the
		/// inbound socket, while port 0 in _localEPRandom lets the system choose a free port for
		/// the outbound socket.
		/// </summary>
		private void SetLocalEndPoint()
		{
			IPHostEntry ipHostInfo = Dns.GetHostEntry(Dns.GetHostName()); // Create DNS entry object
			int nIndex = 0;
			for (; nIndex < ipHostInfo.AddressList.Length; nIndex++) // Cycle list
			{
				if (ipHostInfo.AddressList[nIndex].AddressFamily == AddressFamily.InterNetwork) // Look for v4
					break;
			}
			_localEP = new IPEndPoint(ipHostInfo.AddressList[nIndex], _port); // Create local endpoint
			_localEPRandom = new IPEndPoint(ipHostInfo.AddressList[nIndex], 0); // Create local endpoint		
		}

		public override void ConnectTo (string host, int port, int bufferSize)
		{
			DBG.d( "Connect to: " + host + ":" + port.ToString() + " with a buffer of: " + bufferSize.ToString() + " bytes" );
			
			// Each receive loop reads into its own buffer, sized per connection.
			dataBuffer = new byte[bufferSize];
			_inBuffer = new byte[bufferSize];
			_port = port;
			// Need to work out our IP sort out the endpoint
			SetLocalEndPoint(); // Work out our IP		

			try
			{
				// A literal IP is used directly; anything that fails to parse is looked up in DNS
				// and the first returned address is taken.
				_connectTo = IPAddress.Parse( host );
			}
			catch
			{
				IPHostEntry ipHostInfo = Dns.GetHostEntry( host );	// Create DNS entry object
				_connectTo = ipHostInfo.AddressList[0];
			}

			_remoteEP = new IPEndPoint( _connectTo, port );	// Create remote endpoint
											
			if ( _sInOut != null )	// Close existing outbound
				_sInOut.Close();

			// Create outbound socket on RANDOM port
			_sInOut = new System.Net.Sockets.Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp );
			_sInOut.Bind( _localEPRandom );
						
			if ( _sIn != null )	// Close existing inbound
				_sIn.Close();

			_sIn = null;

			var address = _connectTo.GetAddressBytes(); // Get the IP address into an array

			if ((255 == address[0] && 255 == address[1] && 255 == address[2] && 255 == address[3]) || // Absolute broadcast
				 (address[0] >= 224 && address[0] <= 239)) // or multicast
			{
				// Create inbound UDP socket
				_sIn = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				// Address reuse lets other sockets on this machine bind the same broadcast or
				// multicast port.
				_sIn.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				_sIn.Bind(_localEP); // Bind to our endpoint, before joining a group

				if (255 == address[0] && 255 == address[1] && 255 == address[2] && 255 == address[3]) // Absolute broadcast
				{
					_sIn.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1); // So we can send and receive broadcast packets
					_sInOut.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1); // Sends go out on this one
				}
				else if (address[0] >= 224 && address[0] <= 239) // Multicast
				{
					// Joins the group on the local IPv4 interface chosen by SetLocalEndPoint.
					MulticastOption optAddMulticast = new MulticastOption(_remoteEP.Address, _localEP.Address);
					_sIn.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, optAddMulticast); // Receive multicasts
				}
			}

			// Start receiving asynchronously
			try
			{
				if ( _sIn != null )
					_sIn.BeginReceive( _inBuffer, 0, _inBuffer.Length, SocketFlags.None, new AsyncCallback( _onWindowsSocketReceive ), _sIn );
				// Each socket passes itself as the async state, and the callback uses it to pick
				// the matching buffer.
				_sInOut.BeginReceive( dataBuffer, 0, dataBuffer.Length, SocketFlags.None, new AsyncCallback( _onWindowsSocketReceive ), _sInOut );

				Raise_SocketStatusChange( this, J_SocketStatus.CONNECTED );
			}
			catch
			{
				// A failure to start receiving is reported as DISCONNECTED instead of CONNECTED.
				Raise_SocketStatusChange( this, J_SocketStatus.DISCONNECTED );
			}
		}

		public override void ConnectTo (string host, int port)
		{
			ConnectTo(host, port, DEFAULT_BUFFERSIZE);
		}

		public override void Disconnect ()
		{
			DBG.d( "Disconnecting: " + RemoteAddress + ":" + Port.ToString() );
			// Clearing the endpoint first makes IsConnected false and turns later sends into
			// zero-byte TX reports.
			_remoteEP = null;

			if (_sIn != null)
			{
				try { _sIn.Shutdown(SocketShutdown.Both); } catch (SocketException) { } // unconnected UDP: ENOTCONN, shut down all the same				
			}

			if (_sInOut != null)
			{
				try { _sInOut.Shutdown(SocketShutdown.Both); } catch (SocketException) { }				
			}

			Raise_SocketStatusChange( this, J_SocketStatus.DISCONNECTED );
		}

		/// <summary>
		/// Sends on the calling thread. If there is no endpoint or SendTo throws, the count stays
		/// 0, and TX is raised with that count either way.
		/// </summary>
		public override void SendData (byte[] theData)
		{
			int sent = 0;

			DBG.vbin( "Attempting synchronous send to " + _remoteEP?.ToString(), theData, "TraceUDPComms" );

			if ( _remoteEP != null )
			{
				try
				{
					sent = _sInOut.SendTo( theData, _remoteEP );
				}
				catch (Exception ex)
				{
					DBG.e( "Synchronous send failed: " + ex, "TraceUDPComms" );
				}
			}

			DBG.v("Synchronous sent " + sent.ToString() + " bytes", "TraceUDPComms");

			Raise_TX( this, sent );
		}

		/// <summary>
		/// For a send that starts, TX comes later from _onWindowsSocketSend. Only a missing
		/// endpoint or a failed start raises TX with 0 here.
		/// </summary>
		public override void SendDataASync (byte[] theData)
		{
			bool okToSend = true;
			
			DBG.vbin( "Attempting asynchronous send to " + _remoteEP?.ToString(), theData, "TraceUDPComms" );

			if ( _remoteEP == null )
			{
				okToSend = false;
			}
			else
			{
				try
				{
					_sInOut.BeginSendTo( theData, 0, theData.Length, SocketFlags.None, _remoteEP, new AsyncCallback( _onWindowsSocketSend ), _sInOut );
				}
				catch ( Exception ex )
				{
					DBG.e( "Failed to asynchronously send: " + ex, "TraceUDPComms" );
					okToSend = false;
				}
			}

			// Deal with failure
			if ( !okToSend )
			{
				DBG.w( "Asynchronous send failed", "TraceUDPComms" );
				Raise_TX( this, 0 );
			}
		}

		/// <summary>
		/// Keeps one receive outstanding per socket and re-arms it after each datagram. A disposed
		/// socket ends the loop silently. A SocketException is logged and the receive restarted. A
		/// zero-byte read is neither raised nor re-armed.
		/// </summary>
		void _onWindowsSocketReceive( IAsyncResult ar )
		{
			// Process received data
			if ( ar != null )
			{
				System.Net.Sockets.Socket socket = (System.Net.Sockets.Socket)ar.AsyncState;
				byte[] buffer = socket == _sIn ? _inBuffer : dataBuffer;
				int bytesRead = 0;

				try
				{
					bytesRead = socket.EndReceive( ar );
				}
				catch ( ObjectDisposedException )
				{
					return;
				}
				catch ( SocketException ex )
				{
					// E.g. an ICMP reset from an unreachable peer port: the socket still works, so receive on
					DBG.w( "Receive failed: " + ex, "TraceUDPComms" );
					try
					{
						socket.BeginReceive( buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback( _onWindowsSocketReceive ), socket );
					}
					catch ( Exception )
					{
					}
					return;
				}

				// Handle any smaller reads
				if ( bytesRead > 0 )
				{
					// Copies just the bytes read, so listeners get an array that the next receive
					// into the shared buffer cannot overwrite. For example, a 37-byte datagram
					// read into a 1024-byte buffer yields a 37-byte packet.
					byte[] packet = buffer.Take( bytesRead ).ToArray();

					DBG.vbin( "Received ", packet, "TraceUDPComms" );

					// Callbacks for both sockets can run at once on pool threads, and the lock
					// makes them deliver RX one at a time.
					using ( _rxLock.Acquire() )						
						Raise_RX( this, packet );

					try
					{
						socket.BeginReceive( buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback( _onWindowsSocketReceive ), socket );
					}
					catch ( Exception ex )
					{
						DBG.w( "Failed to start async receiving: " + ex, "TraceUDPComms" );
					}
				}
			}
		}

		/// <summary>
		/// Completes an asynchronous send and raises TX with the byte count the socket reports.
		/// </summary>
		void _onWindowsSocketSend(IAsyncResult ar)
		{
			int sent = ((System.Net.Sockets.Socket)ar.AsyncState).EndSend(ar);
			DBG.d("Asynchronous sent " + sent.ToString() + " bytes", "TraceUDPComms");
			Raise_TX( this, sent );
		}

		public override string ToString()
		{
			if ( IsConnected )
			{
				return LocalAddress + " is connected to " + RemoteAddress + ":" + Port.ToString();
			}
			else
			{
				return "Not Connected";
			}
		}
		#endregion

		#region Variables
		/// <summary>
		/// _sIn exists only for broadcast or multicast targets; _sInOut sends, and receives
		/// replies, on its system-chosen port.
		/// </summary>
		private System.Net.Sockets.Socket _sIn = null, _sInOut = null;

		/// <summary>
		/// dataBuffer serves _sInOut and _inBuffer serves _sIn; ConnectTo sizes both.
		/// </summary>
		private byte[] dataBuffer, _inBuffer;
		private int _port;
		private IPEndPoint _remoteEP, _localEP, _localEPRandom;
		private IPAddress _connectTo;

		// Receive lock so only ever processing one recv at a time
		private Locker _rxLock = new Locker( "UDP Receive" );

		private static readonly Debug.Debug DBG = new Debug.Debug( typeof(UDP).FullName );
		#endregion
	}	
}
