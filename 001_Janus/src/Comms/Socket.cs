using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Janus.Debug;
using Janus.Timer;
using System.Linq;

namespace Janus.Comms
{
    /// <summary>
    /// Base for the transport sockets. Each event has its own lock, and a Raise_ method holds that
    /// lock while the handlers run, so adding or removing a handler waits until any in-flight raise
    /// has finished.
    /// </summary>
    internal abstract class Socket
    {

        public delegate void J_SocketStatusChangeEventHandler(Socket j_Socket, J_SocketStatus status);
        public delegate void J_SocketRXEventHandler(Socket j_Socket, byte[] theData);
        public delegate void J_SocketTXEventHandler(Socket j_Socket, int numOfBytes);
        /// <summary>
        /// Delegates are combined under J_SocketStatusChangeEventHandler_Lock and never touched
        /// directly, which keeps add, remove and raise from interleaving.
        /// </summary>
        private J_SocketStatusChangeEventHandler J_SocketStatusChangeEvent;
        private Janus.Utils.Sync J_SocketStatusChangeEventHandler_Lock = new Janus.Utils.Sync();

        /// <summary>
        /// This event is fired when the socket status has changed. 
        /// 
        /// Possible status values - 
        /// 
        /// Socket.J_SocketStatus.DISCONNECTED, 
        /// Socket.J_SocketStatus.CONNECTED, 
        /// Socket.J_SocketStatus.CONNECTING
        /// 
        /// </summary>
        public event J_SocketStatusChangeEventHandler SocketStatusChange
        {
            add
            {
                try
                {
                    J_SocketStatusChangeEventHandler_Lock.Lock();
                    J_SocketStatusChangeEvent += value;
                }
                finally
                {
                    J_SocketStatusChangeEventHandler_Lock.Unlock();
                }
            }
            remove
            {
                try
                {
                    J_SocketStatusChangeEventHandler_Lock.Lock();
                    J_SocketStatusChangeEvent -= value;
                }
                finally
                {
                    J_SocketStatusChangeEventHandler_Lock.Unlock();
                }
            }
        }
        /// <summary>
        /// Used by the inheriting class to Raise theSocketStatusChange event
        /// </summary>
        /// <param name="j_Socket"></param>
        /// <param name="status"></param>
        protected void Raise_SocketStatusChange(Socket j_Socket, Socket.J_SocketStatus status)
        {
            try
            {
                J_SocketStatusChangeEventHandler_Lock.Lock();
                // The null check and the invocation sit under the same lock as add and remove, so
                // the last handler cannot be removed between the check and the call.
                if (J_SocketStatusChangeEvent != null)
                {
                    // Handlers run on the raising thread while the lock is held, so a handler that
                    // subscribes to or unsubscribes from this same event would contend for that
                    // lock.
                    J_SocketStatusChangeEvent(j_Socket, status);
                }
            }
            finally
            {
                J_SocketStatusChangeEventHandler_Lock.Unlock();
            }
        }

        private J_SocketRXEventHandler J_SocketRXEvent;
        private Janus.Utils.Sync J_SocketRXEventHandler_Lock = new Janus.Utils.Sync();

        /// <summary>
        /// This event is fired when the bytes is received from the remote host
        /// </summary>
        public event J_SocketRXEventHandler DataRX
        {
            add
            {
                try
                {
                    J_SocketRXEventHandler_Lock.Lock();
                    J_SocketRXEvent += value;
                }
                finally
                {
                    J_SocketRXEventHandler_Lock.Unlock();
                }
            }
            remove
            {
                try
                {
                    J_SocketRXEventHandler_Lock.Lock();
                    J_SocketRXEvent -= value;
                }
                finally
                {
                    J_SocketRXEventHandler_Lock.Unlock();
                }
            }
        }
        /// <summary>
        /// Used by the inheriting class to Raise theJ_SocketRXEvent event
        /// </summary>
        /// <param name="j_Socket"></param>
        /// <param name="theData"></param>
        protected void Raise_RX(Socket j_Socket, byte[] theData)
        {
            try
            {
                J_SocketRXEventHandler_Lock.Lock();
                if (J_SocketRXEvent != null)
                {
                    // The same byte array goes to every subscriber, so a handler that changes it
                    // changes what later handlers see.
                    J_SocketRXEvent(j_Socket, theData);
                }
            }
            finally
            {
                J_SocketRXEventHandler_Lock.Unlock();
            }
        }

        private J_SocketTXEventHandler J_SocketTXEvent;
        private Janus.Utils.Sync J_SocketTXEventHandler_Lock = new Janus.Utils.Sync();

        /// <summary>
        /// This event is fired once data has been transmitted to the remote host
        /// </summary>
        public event J_SocketTXEventHandler DataTX
        {
            add
            {
                try
                {
                    J_SocketTXEventHandler_Lock.Lock();
                    J_SocketTXEvent += value;
                }
                finally
                {
                    J_SocketTXEventHandler_Lock.Unlock();
                }
            }
            remove
            {
                try
                {
                    J_SocketTXEventHandler_Lock.Lock();
                    J_SocketTXEvent -= value;
                }
                finally
                {
                    J_SocketTXEventHandler_Lock.Unlock();
                }
            }
        }
        /// <summary>
        /// Used by the inheriting class to Raise theJ_SocketTXEvent event
        /// </summary>
        /// <param name="j_Socket"></param>
        /// <param name="numOfBytes"></param>
        protected void Raise_TX(Socket j_Socket, int numOfBytes)
        {
            try
            {
                J_SocketTXEventHandler_Lock.Lock();
                if (J_SocketTXEvent != null)
                {
                    // numOfBytes is 0 when a send failed and the byte count when it went out, so
                    // subscribers can tell the two apart.
                    J_SocketTXEvent(j_Socket, numOfBytes);
                }
            }
            finally
            {
                J_SocketTXEventHandler_Lock.Unlock();
            }
        }

        /// <summary>
        /// Initiate a connection to the remote host. The port parameter is the 
        /// remote port used in the connection.
        /// </summary>
        public abstract void ConnectTo(string host, int port, int bufferSize);
        public abstract void ConnectTo(string host, int port); // no buffer size overload

        /// <summary>
        /// Close an open connection
        /// </summary>
        public abstract void Disconnect();

        /// <summary>
        /// Send data to the remote host
        /// </summary>
        /// <param name="theData"></param>
        public abstract void SendData(byte[] theData);

        /// <summary>
        /// Spawn a new thread and send data to the remote host
        /// </summary>
        /// <param name="theData"></param>
        public abstract void SendDataASync(byte[] theData);

        /// <summary>
        /// The numeric values are given explicitly, so code that stores or compares them as
        /// integers keeps working if members are reordered.
        /// </summary>
        public enum J_SocketStatus
        {
            DISCONNECTED = 0,
            CONNECTING = 1,
            CONNECTED = 2
        }

        /// <summary>
        /// Receive buffer size in bytes used by the ConnectTo overload that takes no size.
        /// </summary>
        public const int DEFAULT_BUFFERSIZE = 32000;
    }
}
