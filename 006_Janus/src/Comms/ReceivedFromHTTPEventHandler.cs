/*
 * Callback signature delivering a completed HTTP response object to subscribers.
 */
using System.Runtime.InteropServices;

namespace Janus.Comms
{
    [ComVisible(true)]
    public delegate void ReceivedFromHTTPEventHandler(HTTPResp response);
}
