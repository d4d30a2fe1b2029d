/*
 * Puts a Crestron UDPServer behind the Janus Socket events. ConnectTo creates and enables the
 * server, starts listening asynchronously and reports CONNECTED. Every datagram received is raised
 * as a fresh byte array through RX before listening resumes. TX reports bytes sent: immediately
 * for the blocking SendData, and from the send callback when an asynchronous send is accepted.
 * Disconnect disables the server and reports DISCONNECTED; Dispose calls it before disposing the
 * server.
 */
using System.Collections.Generic;
using System.Linq;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

using Janus;
using Janus.Debug;


namespace Janus.Comms
{
    internal sealed class UDPBroadcast : Socket
    {
        //Public Methods
        public UDPBroadcast ()
        { }
        public void Dispose ()
        {
            // Disconnect runs before disposing; before any ConnectTo there is no client, and
            // Disconnect only raises DISCONNECTED.
            Disconnect();
            if (null != _client)
            {
                _client.Dispose();
            }
        }
        
        //Properties
        public bool IsConnected
        {
            get
            {
                // True only while a server exists and reports SOCKET_STATUS_CONNECTED.
                return (null != _client) && (SocketStatus.SOCKET_STATUS_CONNECTED == _client.ServerStatus);
            }
        }
        public int Port
        {
            get
            {
                if (null != _client)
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
                if (null != _client)
                {
                    return _client.AddressToAcceptConnectionFrom;
                }
                return "0.0.0.0";
            }
        }
        public string LocalAddress
        {
            get
            {
                if (null != _client)
                {
                    // This is the sender of the latest datagram received, so it moves with
                    // traffic.
                    return  _client.IPAddressLastMessageReceivedFrom;
                }
                return "0.0.0.0";
            }
        }

        
        //Private Methods

        //Overrides
        public override void ConnectTo (string host, int port, int bufferSize)
        {   
            DBG.d("Connect to: "+host+":"+port+" with a buffer of: "+bufferSize+" bytes");
            // A repeated ConnectTo replaces the held server with a new one.
            _client = new UDPServer(host, port, bufferSize); 
            _client.EnableUDPServer();
            _client.ReceiveDataAsync(_onCrestronSocketReceive);

            // CONNECTED follows straight after enabling; nothing from the far end is waited for.
            Raise_SocketStatusChange( this, J_SocketStatus.CONNECTED );
        }

        public override void ConnectTo ( string host, int port) 
        {
            // Uses the buffer size the base class supplies.
            ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }

        public override void Disconnect ()
        {   
            DBG.d("Disconnecting: "+RemoteAddress+":"+Port);
            // Before any ConnectTo there is no client to disable.
            if (null != _client)
            {
                _client.DisableUDPServer();
            }
            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
        }

        public override void SendData( byte[] theData )
        {
            int bytesSent = 0;
            SocketErrorCodes result;
            // This needs a prior ConnectTo, because it calls _client directly.
            result = _client.SendData(theData, theData.Length);
            if (SocketErrorCodes.SOCKET_OK == result)
            {
                bytesSent = theData.Length;
            }
            else
            {
                DBG.e("UDP Error: "+result);
            }
            DBG.d("Synchronous sent "+bytesSent+" bytes");

            // TX gets the array length on success or 0 on error, so with an empty array the two
            // cases look alike.
            Raise_TX(this, bytesSent);
        }

        public override void SendDataASync (byte[] theData)
        {
            bool success = true;
            DBG.d("Attempting asynchronous send of "+theData.Length+" bytes");
            SocketErrorCodes result = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
            // SOCKET_OPERATION_PENDING is treated as accepted; the callback raises TX once the
            // send finishes.
            if (SocketErrorCodes.SOCKET_OK != result && SocketErrorCodes.SOCKET_OPERATION_PENDING != result)
            {// May need to Queue a send despite error of "Operation Pending"
                success = false;
                DBG.w("Asynchronous send failed "+result);
            }
            if (!success)
            {
                DBG.w("Asynchronous send failed");
                // A send that fails at once reports zero bytes here instead of through the
                // callback.
                Raise_TX(this,0);
            }
        }

        private void _onCrestronSocketReceive(UDPServer myUDPClient,int numberOfBytesReceived)
        {
            // A callback of zero bytes ends the receive loop: neither RX nor a new receive follows
            // it.
            if (numberOfBytesReceived > 0)
            {
                // The copy holds exactly numberOfBytesReceived bytes, taken from the front of the
                // shared incoming buffer.
                byte[] theData = myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();

                Raise_RX(this, theData);
                // Listening resumes only once the RX handlers have returned.
                myUDPClient.ReceiveDataAsync( _onCrestronSocketReceive );
            }
        }
        private void _onCrestronSocketSend(UDPServer myUDPClient,int numberOfBytesSent)
        {
            DBG.d("Asynchronous sent "+numberOfBytesSent+" bytes");
            Raise_TX(this,numberOfBytesSent);
        }
        
        public override string ToString()
        {
            if(IsConnected)
            {
                // Formatted as "<last sender> is connected to <address>:<port>".
                return LocalAddress+" is connected to "+RemoteAddress+":"+Port;
            }
            else
            {
                return "Not Connected";
            }
        }
        
        // Attributes
        private UDPServer _client;
        private static readonly Debug.Debug DBG = new Debug.Debug( typeof(UDP).FullName );
    }
}
