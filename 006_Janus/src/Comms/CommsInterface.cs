/*
 * Contract for a byte-oriented connection: callers connect, send raw bytes, check whether the link
 * is connected, and subscribe to status and received-data events.
 */
using System;
using System.Runtime.InteropServices;

namespace Janus.Comms
{
    [ComVisible(true)]
    public interface CommsInterface : IDisposable
    {
        void Connect();
        void Disconnect();

        bool IsConnected { get; }

        void SendData(byte[] data);

        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
    }
}
