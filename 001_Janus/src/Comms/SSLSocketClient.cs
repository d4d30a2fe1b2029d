using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Janus.Debug;
using Janus.Timer;
using System.Linq;


namespace Janus.Comms
{
    /// <summary>
    /// TLS client that feeds the same status and data to two sets of listeners, the Socket events
    /// and the SocketClient interface events. Call Initialise before Connect.
    /// </summary>
    internal class SSLSocketClient : Socket, SocketClient
	{
		private SecureTCPClient _client;
		private string _host;
		private int _port;
		private int _bufferSize;

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        protected readonly Janus.Debug.Debug DBG;

        public SSLSocketClient()
		{
            DBG = new Janus.Debug.Debug(this, true);
		}

        public void Initialise(string host, int port, int bufferSize)
        {
            _host = host;
            _port = port;
            _bufferSize = bufferSize;
        }

        public void Dispose()
        {
            if (_client != null)
            {
                // The client is disconnected before it is disposed, so the connection is closed
                // while the object is still usable.
                _client.DisconnectFromServer();
                _client.Dispose();
            }
        }

        public Boolean IsConnected
        {
            // Connected only when a client exists and reports SOCKET_STATUS_CONNECTED. WAITING and
            // every other state count as not connected.
            get { return _client != null && _client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED; }
        }

        public int Port
        {
            get
            {
                if (_client != null)
                {
                    return _client.PortNumber;
                }
                
                return 0;
            }
        }

        public string RemoteAddress
        {
            get
            {
                if (_client != null)
                {
                    return _client.AddressClientConnectedTo;
                }

                return "0.0.0.0";                
            }
        }

        public string LocalAddress
        {
            get
            {
                return "1.2.3.4";
            }
        }

        public void Connect()
        {
            // With no client (first call, or after a disconnect) Connect builds one from the values
            // given to Initialise. Otherwise it reuses that client without disconnecting it first.
            if (_client == null)
            {
                ConnectTo(_host, _port, _bufferSize);
            }
            else
            {
                // Reconnect using the existing client.
                _client.ConnectToServerAsync(t => { });
            }
        }

        //=== Inherited from Comms.Socket ============================

        /// <summary>
        ///  Make connection to remote host with buffer
        /// </summary>
        /// <param name="host">Host address</param>
        /// <param name="port">Port</param>
        /// <param name="bufferSize">Number of bytes in the data buffer</param>
        public override void ConnectTo(string host, int port, int bufferSize)
        {
		    DBG.d("SSL Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");

            // A client made for another host, port or buffer size is released, so a new one is made.
            if (_client != null && (host != _client.AddressClientConnectedTo || port != _client.PortNumber || bufferSize != _client.IncomingDataBuffer.Length))
            {
                _client.SocketStatusChange -= _onCrestronSocketChange;
                _client.Dispose();
                _client = null;
            }

            if (_client == null)
            {
                // First call then start the client.
                _client = new SecureTCPClient(host, port, bufferSize);
                _client.SocketStatusChange += _onCrestronSocketChange;
                
                // The client is put into a known state before connecting, so the status callback
                // starts from a disconnected socket.
                _client.DisconnectFromServer();      //  First put the socket in a known state
                _client.ConnectToServerAsync(t => { });
            }
            else
            {
                // The existing client was made for this host, port and buffer size, so it simply
                // reconnects.
                _client.DisconnectFromServer();      //  First put the socket in a known state

                // Let the underlying client worry about whether it has changed parameters.
                _client.ConnectToServerAsync(t => { });
            }
		}

        //  So interface has same no buffer connect, default buffer value is set
        public override void ConnectTo(string host, int port) { ConnectTo(host, port, DEFAULT_BUFFERSIZE); }  // no buffer size overload

        /// <summary>
        /// Close an open connection
        /// </summary>
        public override void Disconnect()
        {
		    DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);

            if (_client != null)
            {
                _client.DisconnectFromServer();
            }

            // Listeners hear DISCONNECTED at once, even if no client exists and the client's own
            // status callback has not fired yet.
            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(false);
            }
        }

        /// <summary>
        /// Send data to the remote host
        /// </summary>
        /// <param name="theData"></param>
        public override void SendData(byte[] theData)
        {
            int bytessent = 0;

		    DBG.d("Attempting synchronous send of " + theData.Length + " bytes");
		
            // This throws a NullReferenceException if no connection has been made since the last
            // disconnect, because _client is only created by ConnectTo.
            SocketErrorCodes result = _client.SendData(theData, theData.Length);
            switch (result)
            {
                case SocketErrorCodes.SOCKET_OK:
                    bytessent = theData.Length;
                    break;

                default:
                    DBG.w(string.Format("Synchronous send error {0}", result));
                    break;
            }

		    DBG.d("Synchronous sent " + bytessent + " bytes");
            // Raise_TX is raised even when the send fails, with a count of 0, so a listener always
            // gets one TX notification per call.
            Raise_TX(this, bytessent);
        }

        /// <summary>
        /// Spawn a new thread and send data to the remote host
        /// </summary>
        /// <param name="theData"></param>
        public override void SendDataASync(byte[] theData)
        {
            bool sending = true;

            DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");

            // When the send starts successfully, the TX event is raised later from
            // _onCrestronSocketSend. Only a failure to start is reported here, with a count of 0.
            SocketErrorCodes result = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
            if (result != SocketErrorCodes.SOCKET_OK && result != SocketErrorCodes.SOCKET_OPERATION_PENDING)
            {
                sending = false;
            }											

            // Raise an event indicating that the packet has failed to be sent
            if (!sending)
            {
                DBG.d("Asynchronous send failed");
                Raise_TX(this, 0);
            }
        }

        //=== Internal ============================

        /// <summary>
        /// Callback handler for the underlying Crestron TCPClient.
        /// </summary>
        /// <param name="myTCPClient"></param>
        /// <param name="clientSocketStatus"></param>
        private void _onCrestronSocketChange(SecureTCPClient myTCPClient, SocketStatus clientSocketStatus)
        {
            J_SocketStatus status;
            bool connected = false;

            DBG.d("_onCrestronSocketChange() - " + clientSocketStatus);

            //  Get the status of our TCP connection and create an event if the status has Changed
		    switch (clientSocketStatus)
		    {
                case SocketStatus.SOCKET_STATUS_CONNECTED:
                    status = J_SocketStatus.CONNECTED;
                    connected = true;
                    break;

                case SocketStatus.SOCKET_STATUS_WAITING:
                    status = J_SocketStatus.CONNECTING;
                    break;

                // Any status other than CONNECTED or WAITING is treated as a disconnect and
                // disposes the client; the reference is cleared so the next Connect makes a new one.
                default:
                    status = J_SocketStatus.DISCONNECTED;
                    _client.Dispose();
                    _client = null;
                    break;
		    }

            // Both sets of listeners hear about the change before receiving is armed.
            Raise_SocketStatusChange(this, status);
            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(connected);
            }

            // If we are now connected and we were not beforehand then initialise our receive
            if (J_SocketStatus.CONNECTED == status)
            {
                // Receiving is armed once per connect. Each receive callback re-arms it while data
                // keeps arriving.
                _client.ReceiveDataAsync(_onCrestronSocketReceive);
            }
        }

        /// <summary>
        /// Handle received data from the Crestron TCP Client.
        /// </summary>
        /// <param name="myTCPClient"></param>
        /// <param name="numberOfBytesReceived"></param>
        private void _onCrestronSocketReceive(SecureTCPClient myTCPClient, int numberOfBytesReceived)
        {
            DBG.d("_onCrestronSocketReceive() - " + numberOfBytesReceived);
            if (numberOfBytesReceived > 0)
            {
                // Only the first numberOfBytesReceived bytes are copied out, so listeners get an
                // array they own and not the client's reused buffer.
                byte[] rxData = myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();

                try
                {
                    Raise_RX(this, rxData);
                    if (onReceivedFromNetwork != null)
                    {
                        onReceivedFromNetwork(rxData);
                    }
                }
                catch (Exception ex)
                {
                    Janus.Debug.Debug.LogException(ex);
                    DBG.e("Raise ex: " + ex);
                }

                // Receiving is only re-armed when bytes arrived. A callback with 0 bytes ends the
                // receive loop until the next connect.
                myTCPClient.ReceiveDataAsync(_onCrestronSocketReceive);
            }
        }

        /// <summary>
        /// Handle send status from the Crestron TCP Client.
        /// </summary>
        /// <param name="myTCPClient"></param>
        /// <param name="numberOfBytesSent"></param>
        private void _onCrestronSocketSend(SecureTCPClient myTCPClient, int numberOfBytesSent)
        {
            DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
            Raise_TX(this, numberOfBytesSent);
        }

        public override String ToString()
        {
            return IsConnected
                       ? LocalAddress + " is connected to " + RemoteAddress + ":" + Port
                       : "Not Connected";
        }
    }
}
