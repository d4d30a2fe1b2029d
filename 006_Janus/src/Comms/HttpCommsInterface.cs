/*
 * Contract for an HTTP link: callers connect, submit each request with a timeout, and get results
 * through events, with separate events for server responses, HTTP errors and connection status
 * changes.
 */
using System.Runtime.InteropServices;

namespace Janus.Comms
{
    [ComVisible(true)]
    public interface HttpCommsInterface
    {
        void Connect();

        void Disconnect();

        bool IsConnected { get; }

        void SendRequest(HTTPReq request, int timeout);

        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        event ReceivedFromHTTPEventHandler onReceivedFromServer;
        event ErrorFromHTTPEventHandler onReceivedHttpError;
    }
}
