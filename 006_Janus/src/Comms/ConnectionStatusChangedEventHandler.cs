/*
 * Callback signature for connection state changes, passing only whether the link is now connected.
 */
using System.Runtime.InteropServices;

namespace Janus.Comms
{
    [ComVisible(true)]
    public delegate void ConnectionStatusChangedEventHandler(bool isConnected);
}
