using System;
using System.Linq;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

namespace Janus.Comms {
	using Janus.Debug;
        
    /// <summary>
    /// Basic Device of a CrestronSockets class to escalate events to a centralized
    /// class for further processing.
    /// 
    /// This class is specific for UDPServers - that is UDP Broadcast and UDP Multicast
    /// (UDP Unicast uses a UDPClient), where we don't define a remote port and we're 
    /// taking anything that gets throw at us.
    /// 
    /// This device makes assumptions - in the file Device.cs we make a call to
    /// Initialise() to configure the host and port - we also call Send("") to
    /// keep the connection open all of the time.  
    /// </summary>
    internal sealed class UDPBroadcast : Socket {
        
        static readonly Debug DBG = new Debug(typeof(UDP).FullName);

        private UDPServer _client;

        #region Constructor and destructor

        public UDPBroadcast() {
        }

        #endregion

        public new void Dispose() {
            // Disconnect runs first so the DISCONNECTED event is raised while the server still
            // exists.
            this.Disconnect();
            if (_client != null) { _client.Dispose(); }
        }

        /// <summary>
        /// Is there a client connected?
        /// </summary>
        public Boolean IsConnected { get { return _client != null &&  _client.ServerStatus == SocketStatus.SOCKET_STATUS_CONNECTED; } }

        public Int32 Port { get { if (_client != null) { return _client.PortNumber; } return 0;} }
        public String RemoteAddress { get { if (_client != null) { return _client.AddressToAcceptConnectionFrom; } return "0.0.0.0"; } }
        public String LocalAddress { get { if (_client != null) { return _client.IPAddressLastMessageReceivedFrom; } return "0.0.0.0"; } }


        public override void ConnectTo(String host, Int32 port, Int32 bufferSize) {
            DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");

            // Setup the connection, releasing a server from an earlier connect so its port is free
            if (_client != null) { _client.Dispose(); }
            _client = new UDPServer(host, port, bufferSize);
            // The server must be enabled before registering for receive.
            _client.EnableUDPServer();

            // Register our callback
            _client.ReceiveDataAsync(_onCrestronSocketReceive);

            // Raise our connection event
            Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED); 
        }

        public override void ConnectTo(String host, Int32 port) {
            this.ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }

        public override void Disconnect() {
            DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);
            // DISCONNECTED is raised even when no server was ever created.
            if (_client != null) { _client.DisableUDPServer(); }

            // Raise our disconnection event
            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED); 
        }

        /// <summary>
        /// Send the data - making an assumption in the File Device.cs
        /// that we've got an open connection already.
        /// </summary>
        /// <param name="theData">Our Data</param>
        public override void SendData(Byte[] theData) {

            Int32 txBytes = 0;

            // _client is used without a null check, so ConnectTo must have been called first.
            SocketErrorCodes err = _client.SendData(theData, theData.Length);
            if (err == SocketErrorCodes.SOCKET_OK) {
                // Only a SOCKET_OK result counts as sent; on any error TX is raised with 0 bytes.
                txBytes = theData.Length;
            } else {
                DBG.e("UDP Error: " + err.ToString());
            }
            DBG.d("Synchronous sent " + txBytes + " bytes");
            // Escalate up...
            Raise_TX(this, txBytes);
        }

        /// <summary>
        /// Send the data - I've kept this in here - but in 
        /// reality now - I'm not sure what we need this for
        /// 
        /// Not a priority to debug
        /// </summary>
        /// <param name="theData"></param>
        public override void SendDataASync(byte[] theData) {
            Boolean txSuccess = true;

            //
            // Send the data
            // 
            DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
            // Completion is reported through _onCrestronSocketSend, which raises TX with the real
            // count.
            SocketErrorCodes err = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
            // OPERATION_PENDING is a normal queued send, so only other codes are failures here.
            if ((err != SocketErrorCodes.SOCKET_OK) &&
                (err != SocketErrorCodes.SOCKET_OPERATION_PENDING)) {

                txSuccess = false;
                DBG.w("Asynchronous send failed " + err);
            }

            if (!txSuccess) {

                DBG.w("Asynchronous send failed");

                // Escalate up...
                Raise_TX(this, 0);
            } 
        }

        /** 
         * Our Receipt call back handler - this function is called when the
         * CrestronSockets class gets some data off the top of the receive buffer.
         */
        private void _onCrestronSocketReceive(UDPServer myUDPClient, Int32 numberOfBytesReceived) {
            // Receiving is registered again only after a non-empty read, so a zero-byte callback
            // ends receiving until ConnectTo runs again.
            if (numberOfBytesReceived > 0) {

                // The incoming buffer is the full configured size, so only the first
                // numberOfBytesReceived bytes are copied out.
                Byte[] rxData = myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray<Byte>();

                // Escalate up to the device...
                Raise_RX(this, rxData);

                // Register again for receipt...
                myUDPClient.ReceiveDataAsync(_onCrestronSocketReceive);
            }
        }

        /** 
         * Our Send handler to watch when the CrestronSocket Class completes it's 
         * serialisation of our data packet.  If we incomplete to the signal as being less
         * bytes - we should probably make another call to SendDataAsync - with our byte array 
         */
        private void _onCrestronSocketSend(UDPServer myUDPClient, Int32 numberOfBytesSent) {
            DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
            // Escalate up...
            Raise_TX(this, numberOfBytesSent);
        }

        public override String ToString() {
            if (this.IsConnected) {
                return LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
            } 
            return "Not Connected";
        }
    }
}
