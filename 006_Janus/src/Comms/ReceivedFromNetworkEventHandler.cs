/*
 * Callback signature delivering a block of raw bytes received from the network.
 */
using System.Runtime.InteropServices;

namespace Janus.Comms
{
    [ComVisible(true)]
    public delegate void ReceivedFromNetworkEventHandler(byte[] data);
}
