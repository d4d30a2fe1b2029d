/*
 * Declares the contracts for the communications layer and the callback shapes it uses.
 * CommsInterface is a byte-oriented link with connect, disconnect, a connection flag, a send call,
 * and events for status changes and received bytes. ExtendedCommsInterface adds an overload that
 * sends objects. HttpCommsInterface is the HTTP counterpart: it sends and aborts HTTPReq requests
 * and reports responses and errors through events. HTTPResp exposes the status, headers and body
 * of a response together with the request that produced it.
 */
using Janus.Http;
using System.Collections.Generic;

namespace Janus.Comms
{
    // represents a HTTP response from the server
    public interface HTTPResp
    {
        HTTPReq Request { get; }
        int StatusCode { get; }
        string StatusMessage { get; }
        byte[] getBytes();
        string getBody();
        Dictionary<string, string> Headers { get; }
    }

    public delegate void ConnectionStatusChangedEventHandler(bool isConnected);

    public delegate void ReceivedFromNetworkEventHandler(byte[] data);

    public delegate void ReceivedFromHTTPEventHandler(HTTPResp response);

    /// <summary>
    /// Carries the original request along with the status code and content, so a listener can tell
    /// which request failed.
    /// </summary>
    public delegate void ErrorFromHTTPEventHandler(HTTPReq request, int statusCode, string content);

    internal delegate void PrintDebug(string str);

    // describes basic functions for sending and receiving data via a socket
    public interface CommsInterface : System.IDisposable
    {
        void Connect();
        void Disconnect();
        bool IsConnected { get; }
        void SendData(byte[] data);

        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
    }

    internal interface ExtendedCommsInterface : CommsInterface
    {
        // overloaded SendData function for sending objects
        void SendData(object msg);
    }

    // describes functions for sending/receiving data via a HTTP protocol
    public interface HttpCommsInterface : System.IDisposable
    {
        void Connect();
        void Disconnect();
        bool IsConnected { get; }
        void SendRequest(HTTPReq request, int timeout);
        void AbortRequest(HTTPReq request);

        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        event ReceivedFromHTTPEventHandler onReceivedFromServer;
        event ErrorFromHTTPEventHandler onReceivedHttpError;
    }
}
