using System;
using System.Net;
using System.Net.Sockets;

namespace Janus.Comms
{
	/// <summary>
	/// UDP transport on a UdpClient bound to the same local port it sends to, so it hears broadcast
	/// replies arriving on that port.
	/// </summary>
	internal sealed class UDPBroadcast : Socket
	{
		#region Constructors

		public UDPBroadcast ()
		{
		}

		#endregion

		#region Dispose

		public override void Dispose (bool disposing)
		{
			Disconnect();
			base.Dispose(disposing);
		}
		#endregion

		#region Properties

		public bool IsConnected
		{
			// Bound and not closed: a UDP socket has no connection of its own
			get { return _client != null && _client.Client != null; }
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

		public override void ConnectTo (string host, int port, int bufferSize)
		{
			DBG.d( "Connect to: " + host + ":" + port.ToString() + " with a buffer of: " + bufferSize.ToString() + " bytes" );

			try
			{
				// A literal address is used as is; otherwise the first DNS result is taken.
				_connectTo = IPAddress.Parse( host );
			}
			catch
			{
				IPHostEntry ipHostInfo = Dns.GetHostEntry( host );	// Create DNS entry object
				_connectTo = ipHostInfo.AddressList[0];
			}

			// Binds a local port equal to the remote port and throws if another socket already
			// holds it without sharing. A client from an earlier connect is closed first.
			if ( _client != null )
				_client.Close();
			_client = new UdpClient( port );
			_port = port;

			// Start receiving asynchronously
			_client.BeginReceive( new AsyncCallback( _onWindowsSocketReceive ), _client );

			Raise_SocketStatusChange( this, J_SocketStatus.CONNECTED );
		}

		public override void ConnectTo (string host, int port)
		{
			ConnectTo( host, port, DEFAULT_BUFFERSIZE );
		}

		public override void Disconnect ()
		{
			DBG.d( "Disconnecting: " + RemoteAddress + ":" + Port.ToString() );
			// Closing makes the pending receive end with ObjectDisposedException, which stops the
			// receive loop.
			if ( _client != null )
				_client.Close();
			Raise_SocketStatusChange( this, J_SocketStatus.DISCONNECTED );
		}

		public override void SendData (byte[] theData)
		{
			int sent = 0;

			DBG.vbin( "Synchronously sending to " + _connectTo?.ToString() + ":" + _port.ToString(), theData, "TraceUDPServerComms" );

			// Each send passes the stored address as a string and uses the same port as the
			// listener.
			sent = _client.Send( theData, theData.Length, _connectTo.ToString(), _port );

			DBG.v( "Synchronous sent " + sent.ToString() + " bytes", "TraceUDPServerComms" );

			Raise_TX( this, sent );
		}

		public override void SendDataASync (byte[] theData)
		{
			bool okToSend = true;

			DBG.vbin( "Attempting asynchronous send to " + _connectTo?.ToString() + ":" + _port.ToString(), theData, "TraceUDPServerComms" );

			try
			{
				_client.BeginSend( theData, theData.Length, _connectTo.ToString(), _port, new AsyncCallback( _onWindowsSocketSend ), _client );
			}
			catch ( Exception ex )
			{
				okToSend = false;
				DBG.w( "Asynchronous send failed: " + ex, "TraceUDPServerComms" );
			}
			// Deal with failure			
			if ( !okToSend )
				Raise_TX( this, 0 );
		}

		void _onWindowsSocketReceive( IAsyncResult ar )
		{
			// Pull data from receive buffer of the client that started this receive
			UdpClient client = (UdpClient)ar.AsyncState;
			IPEndPoint ipEndPoint = new IPEndPoint( IPAddress.Any, _port );
			byte[] packet = null;
			try
			{
				// ipEndPoint is filled with the sender's address and port.
				packet = client.EndReceive( ar, ref ipEndPoint );
			}
			catch ( ObjectDisposedException )
			{
				return;
			}
			catch ( SocketException ex )
			{
				// E.g. a connection reset from an unreachable port: the socket still works, so receive on
				DBG.w( "Receive failed: " + ex, "TraceUDPServerComms" );
			}

			if ( packet != null )
			{
				DBG.vbin( "Received from " + ipEndPoint?.ToString(), packet, "TraceUDPServerComms" );

				// Send received message back to client user function
				Raise_RX( this, packet );
			}

			// Restart receiver
			try
			{
				client.BeginReceive( new AsyncCallback( _onWindowsSocketReceive ), client );
			}
			catch ( ObjectDisposedException )
			{
			}
		}

		void _onWindowsSocketSend( IAsyncResult ar )
		{
			int sent = ( (UdpClient)ar.AsyncState ).EndSend( ar );
			DBG.d( "Asynchronous sent " + sent.ToString() + " bytes", "TraceUDPServerComms" );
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
		UdpClient _client;
		IPAddress _connectTo;
		private int _port;

		private static readonly Debug.Debug DBG = new Debug.Debug( typeof(UDP).FullName );
		#endregion
	}
}
