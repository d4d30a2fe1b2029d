/*
 * Adapts a Crestron UDPServer to the Socket base class, turning its callbacks into the base's
 * status, RX and TX events. ConnectTo creates and enables the server, then starts an asynchronous
 * receive that re-arms itself after each datagram. Disconnect only disables the server, and
 * Dispose also releases it. The send methods dereference _client directly, so ConnectTo must run
 * first; the properties instead fall back to defaults while no server exists.
 */
using Crestron.SimplSharp;					// For Basic SIMPL# Classes
using Crestron.SimplSharp.CrestronSockets;	// For Crestron Socket Classes
using Janus.Debug;                          // For Debugging
using System.Linq;

namespace Janus.Comms
{
    internal sealed class UDP : Socket
    {
        #region Private variables

        /// <summary>
        /// Null until ConnectTo creates it; each later ConnectTo replaces it with a new server.
        /// </summary>
        private UDPServer _client;
        private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(UDP).FullName);
        #endregion Private variables

        public UDP()
        {
            
        }
        /// <summary>
        /// Safe before ConnectTo: Disconnect and Dispose skip a server that was never made.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            if (_client != null)
                _client.Dispose();
        }

        #region Overrides

        public bool IsConnected
        {
            // Reads the live server status rather than the last raised status event.
            get { return _client != null && _client.ServerStatus == SocketStatus.SOCKET_STATUS_CONNECTED; }
        }
        public int Port
        {
            get
            {
                if (_client != null)
                {
                    return _client.PortNumber;
                }
                else
                {
                    return 0;
                }
            }
        }
        public string RemoteAddress
        {
            get
            {
                if (_client != null)
                {
                    return _client.AddressToAcceptConnectionFrom;
                }
                else
                {
                    return "0.0.0.0";
                }
            }
        }
        public string LocalAddress
        {
            get
            {
                if (_client != null)
                {
                    // Reports the source address of the most recently received datagram, so it can
                    // change as messages arrive.
                    return _client.IPAddressLastMessageReceivedFrom;
                }
                else
                {
                    return "0.0.0.0";
                }
            }
        }


        private void SetLocalEndPoint()
        {
        }


        public override void ConnectTo(string host, int port, int bufferSize)
        {
            DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
            _client = new UDPServer(host, port, bufferSize);
            // The server is enabled before the first ReceiveDataAsync is registered; after that,
            // the receive callback re-registers itself.
            _client.EnableUDPServer();
            _client.ReceiveDataAsync(_onCrestronSocketReceive);
            // CONNECTED is raised directly after setup, not from a socket status callback.
            Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
        }

        public override void ConnectTo(string host, int port)
        {
            // Uses the base class's DEFAULT_BUFFERSIZE.
            ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }

        public override void Disconnect()
        {
            DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);
            // The null guard lets Disconnect run before ConnectTo and still raise DISCONNECTED;
            // the server is only disabled here and is released by Dispose.
            if (_client != null)
                _client.DisableUDPServer();
            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
        }

        public override void SendData(byte[] theData)
        {
            int bytesSent = 0;
            // This is a blocking send. On any code other than SOCKET_OK, TX still fires with 0
            // bytes, so listeners get exactly one TX per call.
            SocketErrorCodes response = _client.SendData(theData, theData.Length);
            if (response == SocketErrorCodes.SOCKET_OK)
            {
                bytesSent = theData.Length;
            }
            else
            {
                DBG.e("UDP Error: " + response);
            }
            DBG.d("Synchronous sent " + bytesSent + " bytes");
            Raise_TX(this, bytesSent);
        }

        public override void SendDataASync(byte[] theData)
        {
            bool success = true;
            DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
            SocketErrorCodes response = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);

            // SOCKET_OPERATION_PENDING means the send was queued; its TX comes from
            // _onCrestronSocketSend, so no zero-byte TX is raised for it.
            if (response != SocketErrorCodes.SOCKET_OK && SocketErrorCodes.SOCKET_OPERATION_PENDING != response)
            {
                success = false;
                DBG.w("Asynchronous send failed " + response);
            }

            // A failed queueing raises a zero-byte TX so that listeners still see an outcome for
            // the send.
            if (!success)
            {
                DBG.w("Asynchronous send failed");
                Raise_TX(this, 0);
            }

        }

        private void _onCrestronSocketReceive(UDPServer myUDPClient, int numberOfBytesReceived)
        {
            // A zero-byte callback is not re-registered, so receiving stops until a later
            // ConnectTo.
            if (numberOfBytesReceived > 0)
            {
                // The incoming buffer is sized by bufferSize, so only the first
                // numberOfBytesReceived bytes are copied out, e.g. 12 bytes from a 2048-byte
                // buffer.
                byte[] data = myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();
                Raise_RX(this, data);
                // Each ReceiveDataAsync covers one receive, so registering again here is what
                // keeps datagrams arriving.
                myUDPClient.ReceiveDataAsync(_onCrestronSocketReceive);
            }
        }

        private void _onCrestronSocketSend(UDPServer myUDPClient, int numberOfBytesSent)
        {
            DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
            Raise_TX(this, numberOfBytesSent);
        }

        public override string ToString()
        {
            if (IsConnected)
            {
                // Only the live connected state decides between the address summary and "Not
                // Connected".
                return LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
            }
            else
            {
                return "Not Connected";
            }
        }
        #endregion Overrides

    }
}
