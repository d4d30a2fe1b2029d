/*
 * Adapts the base HTTP client to Crestron's HttpClient. CreateRequest wraps each HTTPReq in an
 * HTTPCrestronRequest that is bound to the one CrestronClientHTTP proxy held by this instance. On
 * each Dispatch the proxy builds a fresh HttpClient, copies its stored settings into it, and
 * records it against the request so Abort can reach it while the call blocks. Outgoing data goes
 * through CrestronClientRequestHTTP, and results come back as CrestronClientResponseHTTP, which
 * releases the response and its HttpClient together.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;
using Janus.ThreadSafe;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Janus.Comms
{
    /// <summary>
    /// Implementation of the HTTPClientBase that uses the SimpL# Crestron.SimplSharp.Net.Http library.
    /// </summary>
    public class HTTPClient : HTTPClientBase
    {
        /// <summary>
        /// Created once in the constructor and shared by every request this instance creates;
        /// Dispose casts it back to CrestronClientHTTP to release it.
        /// </summary>
        private ICrestronClient _client;

        /// <summary>
        /// Instantiates a new HTTPClient.
        ///
        /// Note: when you are done using this, you _must_ call Dispose() on it. Failure
        /// to do so may cause your program to become unstable.
        /// </summary>
        public HTTPClient()
        {
            _client = new CrestronClientHTTP();
        }
        #region HTTPClientBase
        /// <summary>
        /// Username and Password are read from the base when the request is created, so a later
        /// change only affects requests created after it.
        /// </summary>
        protected override HTTPCommsRequest CreateRequest(HTTPReq request)
        {
            return new HTTPCrestronRequest(this, Username, Password, _client, request);
        }

        /// <summary>
        /// The proxy is disposed only while _disposed is false; a failure there is logged and
        /// swallowed so that base.Dispose still runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                DBG.d("Dispose() - HTTPClient");
                try
                {
                    ((CrestronClientHTTP)_client)?.Dispose();
                }
                catch
                {
                    DBG.e("HttpCommsClean - Could not Dispose");
                }
            }
            base.Dispose(disposing);
        }
        #endregion

        // HTTP comms proxy.
        protected class CrestronClientHTTP : ICrestronClient
        {
            /// <summary>
            /// Holds only requests that are currently inside Dispatch. If two Dispatch calls use
            /// the same HTTPReq, the second overwrites the first entry, and the first call's
            /// finally then removes the second call's entry.
            /// </summary>
            protected TSDictionary<HTTPReq, HttpClient> _activeClients = new TSDictionary<HTTPReq, HttpClient>();
            /// <summary>
            /// KeepAlive is on for every dispatched client unless a caller sets it off.
            /// </summary>
            private bool _keepAlive = true;
            public CrestronClientHTTP()
            {
                DBG.d($"Dispose CrestronClientHTTP#{GetHashCode()}");
            }
            #region ICrestronClient
            public void Dispose()
            {
                DBG.d($"Dispose CrestronClientHTTP#{GetHashCode()}");
            }

            /// <summary>
            /// The settings below have private getters: callers can only set them, and their values
            /// are read only when Dispatch copies them into a new HttpClient.
            /// </summary>
            public string UserName
            {
                private get;
                set;
            }

            public string Password
            {
                private get;
                set;
            }

            public string UserAgent
            {
                private get;
                set;
            }

            public bool KeepAlive
            {
                private get
                {
                    return _keepAlive;
                }
                set
                {
                    _keepAlive = value;
                }
            }

            public string Accept
            {
                private get;
                set;
            }

            public int Timeout
            {
                private get;
                set;
            }

            public bool TimeoutEnabled
            {
                private get;
                set;
            }

            public ICrestronClientRequest NewRequest()
            {
                return new CrestronClientRequestHTTP();
            }

            /// <summary>
            /// Each call uses its own HttpClient. On success that client is handed to the response
            /// wrapper, and disposing the wrapper releases the client. An HttpException is rethrown
            /// as HTTPCrestronException carrying any error response. Other exception types pass
            /// through unwrapped.
            /// </summary>
            public ICrestronClientResponse Dispatch(ICrestronClientRequest cresRequest, HTTPReq request)
            {
                var client = new HttpClient();
                // Credentials are copied only when set; a null value leaves the HttpClient's own
                // default in place.
                if (UserName != null) client.UserName = UserName;
                if (Password != null) client.Password = Password;
                client.UserAgent = UserAgent;
                client.KeepAlive = KeepAlive;
                client.Accept = Accept;
                client.Timeout = Timeout;
                client.TimeoutEnabled = TimeoutEnabled;
                try
                {
                    HttpClientResponse response;
                    // The client is registered before the blocking call so that Abort, made from
                    // another caller during the call, can find it.
                    _activeClients[request] = client;
                    try
                    {
                        // cresRequest must be a CrestronClientRequestHTTP, as returned by
                        // NewRequest; any other type makes this cast throw InvalidCastException.
                        response = client.Dispatch(((CrestronClientRequestHTTP)cresRequest).Request);
                        return new CrestronClientResponseHTTP(response, client);
                    }
                    catch (HttpException e)
                    {
                        // The error wrapper is built without the client, because the client is
                        // disposed on the next line and must not be disposed again when the
                        // wrapper is released.
                        var errorResponse = e.Response == null
                           ? null
                           : new CrestronClientResponseHTTP(e.Response);
                        client.Dispose();
                        throw new HTTPCrestronException(errorResponse, e);
                    }
                }
                finally
                {
                    // Runs on success and failure alike; the entry is removed, so no finished
                    // request stays in the dictionary.
                    _activeClients.Remove(request);
                }
            }

            /// <summary>
            /// Has effect only while the request is inside Dispatch; afterwards the entry is gone
            /// and Abort does nothing.
            /// </summary>
            public void Abort(HTTPReq request)
            {
                // TryGetValue fails when the request never reached Dispatch or has already
                // finished, so in those cases nothing is aborted.
                HttpClient client;
                if (_activeClients.TryGetValue(request, out client))
                {
                    // Removed before aborting so a second Abort for the same request does not
                    // abort the client again.
                    _activeClients.Remove(request);
                    client.Abort();
                }
            }
            #endregion
        }

        //
        // AsyncClient Implementation Classes
        //
        protected class CrestronClientRequestHTTP : ICrestronClientRequest
        {
            /// <summary>
            /// One HttpClientRequest per wrapper; every property here reads or writes straight
            /// through to it.
            /// </summary>
            public readonly HttpClientRequest Request = new HttpClientRequest();
            #region ICrestronClientRequest
            public UrlParser Url
            {
                get
                {
                    return Request.Url;
                }
                set
                {
                    Request.Url = value;
                }
            }
            /// <summary>
            /// Only the exact upper-case strings POST, PUT and DELETE are recognised. Any other
            /// value, such as "post" or "PATCH", is stored as GET, so reading the property back
            /// then returns "GET".
            /// </summary>
            public String RequestType
            {
                get
                {
                    switch (Request.RequestType)
                    {
                        case Crestron.SimplSharp.Net.Http.RequestType.Post:
                            return "POST";
                        case Crestron.SimplSharp.Net.Http.RequestType.Put:
                            return "PUT";
                        case Crestron.SimplSharp.Net.Http.RequestType.Delete:
                            return "DELETE";
                        default:
                            return "GET";
                    }
                }

                set
                {
                    switch (value)
                    {
                        case "POST":
                            Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Post;
                            break;
                        case "PUT":
                            Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Put;
                            break;
                        case "DELETE":
                            Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Delete;
                            break;
                        default:
                            Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Get;
                            break;
                    }
                }
            }

            /// <summary>
            /// The content and content-type setters are write-only; the values live only in the
            /// underlying HttpClientRequest.
            /// </summary>
            public byte[] ContentBytes
            {
                set
                {
                    Request.ContentBytes = value;
                }
            }

            public string ContentString
            {
                set
                {
                    Request.ContentString = value;
                }
            }

            public string ContentType
            {
                set
                {
                    Request.Header.ContentType = value;
                }
            }

            public void SetHeaderValue(string key, string value)
            {
                Request.Header.SetHeaderValue(key, value);
            }

            public void Dispose()
            {
            }
            #endregion
        }

        // Pseudo-HTTPClientResponse that wraps Crestron's implementation
        protected class CrestronClientResponseHTTP : ICrestronClientResponse
        {
            /// <summary>
            /// Null is passed only when a caller does not supply a response; Dispose checks for it.
            /// </summary>
            private HttpClientResponse _response;
            /// <summary>
            /// Null for error responses built by the one-argument constructor, so disposing those
            /// leaves the client alone.
            /// </summary>
            private HttpClient _client;

            public CrestronClientResponseHTTP(HttpClientResponse response) : this (response, null) { }
            public CrestronClientResponseHTTP(HttpClientResponse response, HttpClient client)
            {
                _response = response;
                _client = client;
            }
            #region ICrestronClientResponse
            public int Code
            {
                get
                {
                    return _response.Code;
                }
            }

            public string FirstHeader
            {
                get
                {
                    return _response.Header.FirstHeader;
                }
            }

            public byte[] ContentBytes
            {
                get
                {
                    return _response.ContentBytes;
                }
            }

            public string ContentString
            {
                get
                {
                    return _response.ContentString;
                }
            }

            /// <summary>
            /// Headers are added into the caller's dictionary. A repeated header name keeps only
            /// its last value; for example, two Set-Cookie headers leave only the second.
            /// </summary>
            public void GetHeaders(Dictionary<string, string> outHeaders)
            {
                foreach (var header in _response.Header)
                {
                    outHeaders[header.Name] = header.Value;
                }
            }

            /// <summary>
            /// The response is released first, then the client. For a successful Dispatch this is
            /// the only place its HttpClient is disposed.
            /// </summary>
            public void Dispose()
            {
                if (_response != null) _response.Dispose();
                if (_client != null) _client.Dispose();
            }
            #endregion
        }
    }
}
