/*
 * Internal socket client contract that extends the byte connection with port and address details,
 * socket-level status events, receive and transmit events, and asynchronous sending.
 */
using System;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp;
using Janus.Timer;
using Janus.Debug;

namespace Janus.Comms
{
    internal interface SocketClient : CommsInterface, IDisposable
    {
        int Port { get; }

        string RemoteAddress { get; }
        string LocalAddress { get; }

        event Socket.J_SocketStatusChangeEventHandler SocketStatusChange;

        event Socket.J_SocketRXEventHandler DataRX;
        event Socket.J_SocketTXEventHandler DataTX;

        void SendDataASync(byte[] theData);

        /// <summary>
        /// Overload that takes an explicit buffer size along with the host and port.
        /// </summary>
        void ConnectTo(string host, int port, int bufferSize);

        void ConnectTo(string host, int port);
    }
}
