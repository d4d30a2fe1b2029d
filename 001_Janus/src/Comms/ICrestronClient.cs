/*
 * Wraps a Crestron HTTP client behind interfaces so that requests can be built, dispatched and
 * aborted without depending directly on the platform classes. Client settings are write-only.
 * Dispatch receives both the platform-level request and the HTTPReq, and Abort receives only the
 * HTTPReq.
 */
using Crestron.SimplSharp.Net.Http;
using Janus.Http;
using System.Collections.Generic;

namespace Janus.Comms
{
    internal interface ICrestronClient
    {
        string UserName { set; }
        string Password { set; }
        string UserAgent { set; }
        bool KeepAlive { set; }
        string Accept { set; }
        int Timeout { set; }
        bool TimeoutEnabled { set; }

        ICrestronClientRequest NewRequest();
        ICrestronClientResponse Dispatch(ICrestronClientRequest cresRequest, HTTPReq request);
        void Abort(HTTPReq request);
    }

    public interface ICrestronClientRequest
    {
        UrlParser Url { get; set; }
        string RequestType { get; set; }
        byte[] ContentBytes { set; }
        string ContentString { set; }
        string ContentType { set; }

        void SetHeaderValue(string key, string value);
        void Dispose();
    }

    public interface ICrestronClientResponse
    {
        int Code { get; }
        string FirstHeader { get; }
        byte[] ContentBytes { get; }
        string ContentString { get; }

        /// <summary>
        /// Fills a dictionary supplied by the caller instead of returning a new one.
        /// </summary>
        void GetHeaders(Dictionary<string, string> outHeaders);
        void Dispose();
    }

    public interface IServerRequestHandler
    {
        void HandleResponse(OnHttpRequestArgs e);
    }
}
