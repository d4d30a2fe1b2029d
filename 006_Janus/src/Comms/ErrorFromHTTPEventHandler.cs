/*
 * Callback signature for HTTP errors, giving the originating request, its status code and the
 * response content.
 */
using System.Runtime.InteropServices;

namespace Janus.Comms
{
    [ComVisible(true)]
    public delegate void ErrorFromHTTPEventHandler(HTTPReq request, int statusCode, string content);
}
