/*
 * Event handler signature for connection status changes, passing the sender and event arguments.
 */
using System.Runtime.InteropServices;

namespace Janus.Crestron.Blaze.PowerZone
{
    [ComVisible(true)]
    public delegate void ConnectionStatusHandler(object sender, ConnectionStatusEventArgs args);
}
