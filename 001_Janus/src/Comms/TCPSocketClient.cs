/*
 * Runs a TCP client connection on a Crestron TCPClient and reports on it through the Socket base
 * events and this class's own two events. Initialise stores the host, port and buffer size that
 * Connect uses later, and ConnectTo either reuses or replaces the underlying client before
 * starting an asynchronous connect. The status callback maps Crestron states onto J_SocketStatus
 * and sends them through _setStatus, which drops repeats; on connect it queues the first
 * asynchronous read. Each read callback raises the received bytes and queues the next read, so
 * reading runs as a chain until a read returns no bytes.
 */
using System;
using System.Linq;
using Crestron.SimplSharp.CrestronSockets;
using TCPClientEvent = Crestron.SimplSharp.CrestronSockets.TCPClientSocketStatusChangeEventHandler;

namespace Janus.Comms
{
    internal sealed class TCPSocketClient : Socket, SocketClient
    {
        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
        private readonly Janus.Debug.Debug DBG;
        private TCPClient _client;
        private string _host;
        private int _port;
        private int _bufferSize;
        /// <summary>
        /// Holds the last status reported; _setStatus compares against it to suppress duplicates,
        /// and Disconnect also reports through it.
        /// </summary>
        private Socket.J_SocketStatus _lastStatus;

        public TCPSocketClient()
        {
            DBG = new Janus.Debug.Debug(this, true);
        }

        public void Initialise(string host, int port, int bufferSize)
        {
            _host = host;
            _port = port;
            _bufferSize = bufferSize;
        }

        /// <summary>
        /// Disconnects first so a DISCONNECTED status can still be reported, then detaches the
        /// status handler and disposes the client.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            DBG.v(ToString() + ".Dispose, _client: " + _client +
                  "#" + (_client == null ? "null" : _client.GetHashCode().ToString("X8")));
            if (_client != null)
            {
				_client.SocketStatusChange -= new TCPClientEvent(this._onCrestronSocketChange);
                _client.Dispose();
            }
        }

        public bool IsConnected
        {
            get { return _client != null && _client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED; }
        }

        public int Port { get { return _client != null ? _client.PortNumber : 0; } }

        public string RemoteAddress { get { return _client != null ? _client.AddressClientConnectedTo : "0.0.0.0"; } }

        public string LocalAddress { get { return "1.2.3.4"; } }

        /// <summary>
        /// With no client yet, the values stored by Initialise are used; otherwise the existing
        /// client reconnects with its own settings.
        /// </summary>
        public void Connect()
        {
            if (_client == null)
                ConnectTo(_host, _port, _bufferSize);
            else
				_client.ConnectToServerAsync((client) => { });
		}

        /// <summary>
        /// For example, calling ConnectTo("HOST", 23, 1024) on a client built for port 23 with a
        /// 2048-byte buffer disposes that client and builds a new one, because the buffer length
        /// differs.
        /// </summary>
        public override void ConnectTo(string host, int port, int bufferSize)
        {
            DBG.d("TCP Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");

            // A client made for another host, port or buffer size is released, so a new one is made.
            if (_client != null && (host != _client.AddressClientConnectedTo || port != _client.PortNumber || bufferSize != _client.IncomingDataBuffer.Length))
            {
                _client.SocketStatusChange -= new TCPClientEvent(this._onCrestronSocketChange);
                _client.Dispose();
                _client = null;
            }

            if (_client == null)
            {
                _client = new TCPClient(host, port, bufferSize);
                DBG.v(" TCP Connect to: " + host + ":" + port + " created new client " + Debug.Debug.ObjectID(_client));
                _client.SocketStatusChange += new TCPClientEvent(this._onCrestronSocketChange);

                // Disconnecting before each connect puts the client in a known state. The empty
                // callback leaves every result to the status handler.
                _client.DisconnectFromServer();
				_client.ConnectToServerAsync((client) => { });
            }
            else
            {
                DBG.v(" TCP Connect to: " + host + ":" + port + " using existing client " + Debug.Debug.ObjectID(_client));
                _client.DisconnectFromServer();
				_client.ConnectToServerAsync((client) => { });
            }
        }

        public override void ConnectTo(string host, int port)
        {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }

        public override void Disconnect()
        {
            DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);
            // The CEN socket doesn't seem to report its disconnect status when RX disconnect, TX is fine
            // So, we'll handle our own disconnect status reports for everything
            var reportDisconnect = false;
            // Only a client not already in NO_CONNECT is disconnected and reported, so repeated
            // Disconnect calls do not raise repeated statuses.
            if (_client != null && _client.ClientStatus != SocketStatus.SOCKET_STATUS_NO_CONNECT)
            {
                DBG.v("Disconnecting from client for " + RemoteAddress + ":" + Port);
                _client.DisconnectFromServer();
                reportDisconnect = true;
            }

            if (reportDisconnect)
                _setStatus(Socket.J_SocketStatus.DISCONNECTED);
        }

        public override void SendData(byte[] theData)
        {
            var numSent = 0;
            DBG.d("Attempting synchronous send of " + theData.Length + " bytes");
            // This needs a client made by Connect or ConnectTo, otherwise _client is null and the
            // call throws. The send is all or nothing: TX gets the full length on SOCKET_OK and
            // zero for any other code.
            var code = _client.SendData(theData, theData.Length);
            if (code == SocketErrorCodes.SOCKET_OK)
                numSent = theData.Length;
            DBG.d("Synchronous sent " + numSent + " bytes");
            Raise_TX(this, numSent);
        }

        public override void SendDataASync(byte[] theData)
        {
            var goodData = true;

            DBG.v("Attempting asynchronous send of " + theData.Length + " bytes");
            var ret = _client.SendDataAsync(theData, theData.Length, this._onCrestronSocketSend);

            // A pending result counts as success, because the byte count arrives later through
            // _onCrestronSocketSend; only other codes raise TX with zero right away.
            if (SocketErrorCodes.SOCKET_OK != ret && SocketErrorCodes.SOCKET_OPERATION_PENDING != ret)
                goodData = false;

            if (!goodData)
            {
                DBG.d("Asynchronous send failed");
                Raise_TX(this, 0);
            }
        }

        private void _onCrestronSocketChange(TCPClient myTCPClient, SocketStatus clientSocketStatus)
        {
            DBG.d(" _onCrestronSocketChange() - " + clientSocketStatus + " client: " + Debug.Debug.ObjectID(_client));

            J_SocketStatus status;
            // Every Crestron state other than connected or connecting, including error states, is
            // treated as disconnected.
            switch (clientSocketStatus)
            {
                case SocketStatus.SOCKET_STATUS_CONNECTED:
                    status = J_SocketStatus.CONNECTED;
                    break;
                case SocketStatus.SOCKET_STATUS_CONNECTING:
                    status = J_SocketStatus.CONNECTING;
                    break;
                default:
                    status = J_SocketStatus.DISCONNECTED;
                    break;
            }

            _setStatus(status);

            if (J_SocketStatus.CONNECTED == status)
            {
                // Pre-queue a read
                _client.ReceiveDataAsync(this._onCrestronSocketReceive);
            }
        }

        private void _onCrestronSocketReceive(TCPClient myTCPClient, int numberOfBytesReceived)
        {
            DBG.v("_onCrestronSocketReceive() - " + numberOfBytesReceived);
            // A count of zero ends the read chain, since no new read is queued. Only the received
            // bytes are copied from the shared buffer; for example, 12 bytes arriving in a
            // 2048-byte buffer give a 12-byte array.
            if (numberOfBytesReceived > 0)
            {
                // Raise the event...
                byte[] indata = myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();
                // Handler exceptions are caught and logged, so a failing subscriber cannot stop
                // the next read from being queued.
                try
                {
                    this.Raise_RX(this, indata);
                    if (onReceivedFromNetwork != null)
                        onReceivedFromNetwork(indata);
                }
                catch (Exception e)
                {
                    Debug.Debug.LogException(e);

                    DBG.e("Raise ex: " + e);
                }

                // Requeue another read, if there is more data its easier to just requeue another call
                myTCPClient.ReceiveDataAsync(this._onCrestronSocketReceive);
            }
        }

        private void _onCrestronSocketSend(TCPClient myTCPClient, int numberOfBytesSent)
        {
            DBG.v("Asynchronous sent " + numberOfBytesSent + " bytes");
            Raise_TX(this, numberOfBytesSent);
        }

        private void _setStatus(Socket.J_SocketStatus status)
        {
            // Repeated states are dropped; for example, a second CONNECTED after one has already
            // been reported raises nothing.
            if (_lastStatus == status)
            {
                DBG.v("Ignoring already reported connection status: " + status);
                return;
            }

            DBG.d("Socket connection status changed from " + _lastStatus + " to " + status);
            _lastStatus = status;
            this.Raise_SocketStatusChange(this, status);
            if (onConnectionStatusChanged != null)
            {
                // The boolean event only carries connected or not connected, so CONNECTING is
                // raised only on the base event.
                if (status != Socket.J_SocketStatus.CONNECTING)
                    onConnectionStatusChanged(status == Socket.J_SocketStatus.CONNECTED);
            }
        }

        public override string ToString()
        {
            var id = base.ToString() + "#" + GetHashCode().ToString("X8");
            return IsConnected ? id + ": " + LocalAddress + " is connected to " + RemoteAddress + ":" + Port : id + ": Not Connected";
        }
    }
}
