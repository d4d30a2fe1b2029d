/*
 * Extends CommsInterface with socket details (port, remote and local address), socket-specific
 * status, RX and TX events, asynchronous sending, and ConnectTo overloads, one of which also takes
 * a buffer size.
 */
namespace Janus.Comms
{
    internal interface SocketClient : CommsInterface
    {
        int Port { get; }
        string RemoteAddress { get; }
        string LocalAddress { get; }

        event Socket.J_SocketStatusChangeEventHandler SocketStatusChange;
        event Socket.J_SocketRXEventHandler DataRX;
        event Socket.J_SocketTXEventHandler DataTX;

        void SendDataASync(byte[] theData);
        void ConnectTo(string host, int port, int bufferSize);
        void ConnectTo(string host, int port);
    }
}
