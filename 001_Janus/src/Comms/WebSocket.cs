/*
 * Wraps the platform WebSocketClient as a CommsInterface that sends and receives binary frames
 * over a wss URL. Initialise builds the URL from host and path and sets the port. Connect then
 * starts an asynchronous connect, whose callback reports the status and arms the first
 * ReceiveAsync. From then on, receiving is a chain: ReceiveCallback and SendCallback each re-arm
 * ReceiveAsync, and received payloads are raised through onReceivedFromNetwork. Disconnects are
 * requested asynchronously and reported through DisconnectCallBack.
 */
using System;
using System.Text;
using Debug = Janus.Debug.Debug;
using Crestron.SimplSharp.CrestronWebSocketClient;
using Crestron.SimplSharp;

namespace Janus.Comms
{
    internal class WebSocket : CommsInterface, IDisposable
    {
        private readonly Debug DBG;
        private string _urlFormat = "wss://{0}{1}";
        public WebSocket()
        {
            // All four client callbacks are wired once here, before any Initialise or Connect
            // call.
            DBG = new Debug(this, true);
            cws = new WebSocketClient();
            cws.ReceiveCallBack = new WebSocketClient.WebSocketClientAsyncReceiveCallback(ReceiveCallback);
            cws.SendCallBack = new WebSocketClient.WebSocketClientAsyncSendCallback(SendCallback);
            cws.ConnectionCallBack = new WebSocketClient.WebSocketClientAsyncConnectCallback(ConnectionCallBack);
            cws.DisconnectCallBack = new WebSocketClient.WebSocketClientAsyncDisconnectCallback(DisconnectCallBack);
        }

        /// <summary>
        /// Only requests a synchronous disconnect; the client object itself is kept.
        /// </summary>
        public void Dispose()
        {
            if (cws != null)
            {
                cws.Disconnect();
            }

        }

        private WebSocketClient cws;

        public bool SSL
        {
            get
            {
                return cws.SSL;
            }
            set
            {
                cws.SSL = value;
            }
        }

        public bool IsConnected
        {
            get
            {
                return cws.Connected;
            }
        }

        public int Port
        {
            get
            {
                return Convert.ToInt32(cws.Port);
            }
        }

        [Obsolete("Method1 is deprecated, please use Method2 instead.")]
        public string RemoteAddress
        {
            get
            {
                // Returns an empty string regardless of the connection.
                return "";
            }
        }

        [Obsolete("Method1 is deprecated, please use Method2 instead.")]
        public string LocalAddress
        {
            get
            {
                return "";
            }
        }

        private void _updateConnectionStatus(bool status)
        {
            DBG.d(String.Format("_updateConnectionStatus : {0}", status));
            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(status);
            }
        }
        /// <summary>
        /// Invalid input logs an error and returns, leaving any previously set URL and port in
        /// place. Only 0 is rejected as a port, and a negative port wraps in the uint cast; for
        /// example, -1 becomes 4294967295.
        /// </summary>
        public void Initialise(String host, int port, String path)
        {
            DBG.i(String.Format("Initialise ip = {0}, Port = {1}, Path={2}", host, port, path));
            if (String.IsNullOrEmpty(host) || String.IsNullOrEmpty(path))
            {
                DBG.e(String.Format("IP Address or Path Not set"));
                return;
            }
            if (port == 0)
            {
                DBG.e(String.Format("Port not set"));
                return;
            }
            var theUrl = String.Format(_urlFormat, host, path);
            DBG.v(String.Format("Websocket URL = {0}", theUrl));
            cws.URL = theUrl;
            cws.Port = (uint)port;
        }

        [Obsolete("This is deprecated, please use Initialise(String host, int port , String path).")]
        public void Initialise(String host, int port, int bufferSize, String path)
        {
            Initialise(host, port, path);
        }

        public void Connect()
        {
            DBG.d("Connect Called");
            // The result code is only logged; the actual connection outcome arrives through
            // ConnectionCallBack.
            WebSocketClient.WEBSOCKET_RESULT_CODES ret = cws.ConnectAsync();
            DBG.d(String.Format("Connect() Status : {0}",ret.ToString()));
        }

        /// <summary>
        /// Both ConnectTo overloads only store the URL and port, so Connect still has to be called;
        /// bufferSize is ignored.
        /// </summary>
        public void ConnectTo(String host, int port, int bufferSize, String path)
        {
            Initialise(host, port, path);
        }

        public void ConnectTo(String host, int port, String path)
        {
            Initialise(host, port, path);
        }

        public void Disconnect()
        {
            DBG.d("Connect DisconnectSocket");
            cws.DisconnectAsync(null);
        }

        /// <summary>
        /// Sends one binary frame; when the client is not connected, the data is dropped and only a
        /// log line is written.
        /// </summary>
        public void SendData(byte[] theData)
        {
            if (cws.Connected)
            {
                DBG.vbin("SendData", theData);
                cws.Send(theData, (uint)theData.Length, WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__BINARY_FRAME);
            }
            else
            {
                DBG.d("SendData - Cannot send not connected");
            }
        }

        public void SendDataASync(byte[] theData)
        {
            if (cws.Connected)
            {
                DBG.vbin("SendData", theData);
                // Completion is reported later to SendCallback, which also re-arms receiving.
                WebSocketClient.WEBSOCKET_RESULT_CODES res = cws.SendAsync(theData, (uint)theData.Length, WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__BINARY_FRAME);
                DBG.d(String.Format("SendDataASync Result - {0}", res));
            }
            else
            {
                DBG.d("SendData - Cannot send not connected");
            }
        }

        /// <summary>
        /// Sends a ping frame with the payload "ping"; when not connected, nothing is sent after
        /// the log line.
        /// </summary>
        public void SendPing()
        {
            DBG.d("Sending Ping");
            byte[] arr = Encoding.ASCII.GetBytes("ping");
            if (cws.Connected)
            {
                cws.SendAsync(arr, (uint)arr.Length, WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__PING);
            }
        }

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        /// <summary>
        /// Each call handles one frame and must re-arm ReceiveAsync to get the next one. A close
        /// frame returns before the re-arm, so receiving stops until a later successful connect
        /// starts it again; a handler's exception still re-arms.
        /// </summary>
        private int ReceiveCallback(byte[] data, uint datalen, WebSocketClient.WEBSOCKET_PACKET_TYPES opcode, WebSocketClient.WEBSOCKET_RESULT_CODES result)
        {
            DBG.v(String.Format("ReceiveCallback WEBSOCKET_PACKET_TYPES : {0}", opcode));
            DBG.v(String.Format("ReceiveCallback WEBSOCKET_RESULT_CODES : {0}", result));
            try
            {
                if (opcode == WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__CLOSE)
                {
                    // The disconnect is asynchronous; DisconnectCallBack later raises the false
                    // status.
                    Disconnect();
                    return 0;
                }

                else if (onReceivedFromNetwork != null)
                {
                    // Frames with a non-success result, or arriving while nobody subscribes, are
                    // dropped, but receiving is still re-armed below.
                    if (result == WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS)
                    {
                        DBG.vbin("ReceiveCallback", data);
                        onReceivedFromNetwork(data);
                    }
                }

            }
            catch(Exception exception)
            {
                Debug.LogException(exception);
                DBG.e(string.Format("ReceiveCallback Exception : {0}",exception.ToString()));
                cws.ReceiveAsync();
                return -1;
            }

            cws.ReceiveAsync();
            return 0;
        }

        /// <summary>
        /// A result code of -19 also requests a disconnect. Otherwise every completed send re-arms
        /// ReceiveAsync, and only an exception from those calls returns -1.
        /// </summary>
        private int SendCallback(WebSocketClient.WEBSOCKET_RESULT_CODES result)
        {
            DBG.d(String.Format("SendCallback : {0}",result));
            try
            {
                if (-19 == (int)result)
                {
                    Disconnect();
                }
                cws.ReceiveAsync();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Success raises true and arms the first receive of the chain; any other result raises
        /// false and starts no receive.
        /// </summary>
        private int ConnectionCallBack(WebSocketClient.WEBSOCKET_RESULT_CODES result)
        {
            DBG.d(String.Format("ConnectionCallBack {0}",result));
            if (result == WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS)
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

        /// <summary>
        /// Only a successful disconnect result raises the false status; other results are just
        /// logged.
        /// </summary>
        private int DisconnectCallBack(WebSocketClient.WEBSOCKET_RESULT_CODES result, Object obj)
        {
            DBG.d(String.Format("DisconnectCallBack {0}",result));
            if (result == WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS)
            {
                _updateConnectionStatus(false);
            }
            return 0;
        }
    }
}
