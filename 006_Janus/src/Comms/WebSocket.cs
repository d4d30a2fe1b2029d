/*
 * Wraps a Crestron WebSocketClient as a CommsInterface. Initialise stores a wss URL and a port,
 * and Connect starts an asynchronous handshake whose outcome arrives through the four callbacks
 * wired in the constructor. A successful connection raises onConnectionStatusChanged(true) and
 * arms the first ReceiveAsync. Each receive and each send completion re-arms it, so incoming
 * frames keep reaching onReceivedFromNetwork. A CLOSE frame, or a send reporting a closed
 * connection, starts DisconnectAsync, and a successful disconnect reports false. While not
 * connected, sends are only logged and the data is dropped.
 */
using System;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharp.Cryptography;
using Crestron.SimplSharp.Cryptography.X509Certificates;
using System.Text;

using Crestron.SimplSharp.CrestronWebSocketClient;
using Crestron.SimplSharp.Reflection;
using Crestron.SimplSharp;					// For Basic SIMPL# Classes
using Janus.Utils;


namespace Janus.Comms
{
	class WebSocket : CommsInterface, IDisposable
	{
		private readonly Janus.Debug.Debug DBG;

		/// <summary>
		/// Raw result code that SendCallback compares against; when the send result equals it, the
		/// socket is disconnected.
		/// </summary>
		private const int WebSocketResultConnectionClosed = -19;
		
		// Events
		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
		
		// Properties
		public bool SSL{ get{return cws.SSL;} set{cws.SSL = value;}}
		private string _urlFormat = "wss://{0}{1}";
		public bool IsConnected{	get{return cws.Connected;}}
		/// <summary>
		/// The client stores the port as uint, so it is converted back to int here.
		/// </summary>
		public int Port{get{return Convert.ToInt32(cws.Port);}}
		
		[Obsolete("Method1 is deprecated, please use Method2 instead.")]
		public string RemoteAddress{get{ return "";}}
		
		[Obsolete("Method1 is deprecated, please use Method2 instead.")]
		public string LocalAddress{get {return "";}}

		private WebSocketClient cws;

		/// <summary>
		/// Constructor
		/// </summary>  		
		public WebSocket ()
		{
			DBG = new Janus.Debug.Debug(this, true);
			
			// All connection changes and received data come back through these delegates; nothing
			// in this class polls the client.
			cws = new WebSocketClient();
			cws.ReceiveCallBack = ReceiveCallback;                              
			cws.SendCallBack = SendCallback;                                    
			cws.ConnectionCallBack = ConnectionCallBack;                         
			cws.DisconnectCallBack = DisconnectCallBack;
			
		}
		
		public void Dispose()
		{
			// Disconnects synchronously, unlike Disconnect, which uses DisconnectAsync. The client
			// reference is kept.
			if(cws != null)
			{
				cws.Disconnect();
			}
		}

		/// <summary>
		/// Updates the connection status and sends the event
		/// </summary>  
		private void _updateConnectionStatus(bool status)
		{
			DBG.d(String.Format("_updateConnectionStatus : {0}", status));

			if(onConnectionStatusChanged != null)
			{
				onConnectionStatusChanged(status);
			}
		}

		/// <summary>
		/// Sets the host, port and path of the remote endpoint.
		/// </summary>  
  		public void Initialise(string host, int port , string path)
		{
			DBG.i(string.Format("Initialise ip = {0}, Port = {1}, Path={2}",host,port,path));
			
			// Invalid input is only logged and the method returns early. The client keeps whatever
			// URL and port it already had, so a later Connect uses the previous target.
			if(String.IsNullOrEmpty(host) || String.IsNullOrEmpty(path))
			{
				DBG.e(string.Format("IP Address or Path Not set"));
				return;
			}
			if(port == 0)
			{
				DBG.e(string.Format("Port not set"));
				return;
			}
			
			
			string URL = string.Format(_urlFormat, host, path);
			
			DBG.v(string.Format("Websocket URL = {0}",URL));
			
			cws.URL = URL;
			cws.Port = (uint)port;			
		}
		
		[Obsolete("This is deprecated, please use Initialise(String host, int port , String path).")] 
		public void Initialise(string host, int port, int bufferSize, string path)
		{
			Initialise(host, port, path);	
		}
		
		/// <summary>
		/// Connects to the target remote host at the specified port number
		/// </summary> 
		public void Connect()
		{
			DBG.d("Connect Called");

			// The returned code is only logged; the connection status event is raised from
			// ConnectionCallBack.
			WebSocketClient.WEBSOCKET_RESULT_CODES result = cws.ConnectAsync();
			
			DBG.d(String.Format("Connect() Status : {0}",result));
		}
		
		/// <summary>
		/// Sets the target remote host at the specified port number
		/// </summary> 
		public void ConnectTo(string host, int port, int bufferSize, string path)
		{
			//Depreciated ignore bufferSize
			Initialise(host, port, path);
		}
		/// <summary>
		/// Sets the target remote host at the specified port number
		/// </summary> 
		public void ConnectTo(string host, int port, string path)
		{
			Initialise(host, port, path);
		}
		
		/// <summary>
		/// Disconnects from the remote host.
		/// </summary>
		public void Disconnect()
		{
			DBG.d("Connect DisconnectSocket");
			
			// Completion is reported to DisconnectCallBack, which raises the status change.
			cws.DisconnectAsync(null);
		}

		/// <summary>Sends data to the remote host.</summary>
		public void SendData(byte[] theData)
		{
			if (cws.Connected)
			{	
				DBG.vbin("SendData", theData);
				
				// Sends a binary frame and waits for it. SendDataASync sends the same frame
				// without waiting and logs the returned code.
				cws.Send(theData, (uint)theData.Length, WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__BINARY_FRAME);
			}                       
			else
			{
				DBG.d ("SendData - Cannot send not connected");
			}
		}
		
		/// <summary>Sends data to the remote host.</summary>
		public void SendDataASync(byte[] theData)
		{
			if (cws.Connected)
			{	
				DBG.vbin("SendData", theData);
				
				WebSocketClient.WEBSOCKET_RESULT_CODES result = cws.SendAsync(theData, (uint)theData.Length, WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__BINARY_FRAME);
				
				DBG.d(string.Format("SendDataASync Result - {0}",result));
			}                       
			else
			{
				DBG.d ("SendData - Cannot send not connected");
			}
		}
		
		public void SendPing()
		{
			DBG.d(String.Format("Sending Ping"));
			
			byte[] txData = Encoding.ASCII.GetBytes("ping");
			
			if(cws.Connected)
			{
				// Sends a PING control frame whose payload is the four ASCII bytes of "ping".
				// Nothing is sent while disconnected.
				cws.SendAsync(txData, (uint)txData.Length, WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__PING);
			}
		}

		/// <summary>Receive data asynchronously from the remote host.</summary>
		private int ReceiveCallback(byte[] data, uint datalen, WebSocketClient.WEBSOCKET_PACKET_TYPES opcode, WebSocketClient.WEBSOCKET_RESULT_CODES result)
		{
			DBG.v(String.Format("ReceiveCallback WEBSOCKET_PACKET_TYPES : {0}", opcode));
			DBG.v(String.Format("ReceiveCallback WEBSOCKET_RESULT_CODES : {0}", result));
					
			try
			{
				// A CLOSE frame ends the receive loop: the method returns before ReceiveAsync is
				// re-armed and starts an asynchronous disconnect.
				if (opcode == WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__CLOSE)
				{
					Disconnect();
					return 0;
				} 
				
				
				// Frames with a non-success result, or with no subscriber, are dropped, but
				// receiving is still re-armed below.
				if(onReceivedFromNetwork != null && result == WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS)
				{
					DBG.vbin("ReceiveCallback", data);
					
					// Send the data to the attached device handlers
					onReceivedFromNetwork(data);
				}
			}
			catch(Exception ex)
			{				
				Janus.Debug.Debug.LogException(ex);
				
				DBG.e(String.Format("ReceiveCallback Exception : {0}", ex.ToString()));
				
				// A handler's failure must not end receiving; re-arm as on success.
				cws.ReceiveAsync();
				return -1;
			}
			// Re-arms the receive so the next frame reaches this callback again.
			cws.ReceiveAsync();
			
			return 0;
		}
		
		private int SendCallback(WebSocketClient.WEBSOCKET_RESULT_CODES result)
		{
			DBG.d(String.Format("SendCallback : {0}", result));
			
			try
			{
				// Compared as an int against -19 rather than an enum member. On a closed
				// connection the socket is disconnected, yet ReceiveAsync is still called
				// afterwards.
				if((int)result == WebSocketResultConnectionClosed)
				{
					Disconnect();
				}
				cws.ReceiveAsync();
			}
			catch(Exception ex)
			{
				Janus.Debug.Debug.LogException(ex);
				return -1;
			}
			return 0;
		}
		
		private int ConnectionCallBack(WebSocketClient.WEBSOCKET_RESULT_CODES result)
		{
							
			DBG.d(String.Format("ConnectionCallBack {0}", result));
			
			// Only a successful handshake starts the receive loop; every other result reports
			// disconnected.
			if(result==WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS)
			{
				_updateConnectionStatus(true);
				cws.ReceiveAsync();
			}
			else
			{
				_updateConnectionStatus(false);
			}
			return 0;
		}
		
		private int DisconnectCallBack(WebSocketClient.WEBSOCKET_RESULT_CODES result, object obj)
		{
			
			DBG.d(String.Format("DisconnectCallBack {0}", result));
			
			// Non-success disconnect results raise no event, so subscribers keep the last status
			// they were given.
			if(result==WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS)
			{
				_updateConnectionStatus(false);
			}
			
			return 0;
		}
		
		
	}
}
