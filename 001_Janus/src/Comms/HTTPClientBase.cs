/*
 * Provides the shared HTTP request pipeline for concrete clients, which supply only CreateRequest
 * to turn an HTTPReq into a sendable transport request. Every send path ends in _sendRequest. It
 * attaches the stored session cookie and sends the request. It answers a digest challenge by
 * resending once with computed Authorization headers, then picks up any new session_id from
 * Set-Cookie. Finally it either raises onReceivedFromServer or returns the body. Initialise sets
 * the credentials and switches automatic digest handling on. Failures are caught and reported
 * through both error events rather than thrown to the caller.
 */
using Debug = Janus.Debug.Debug;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;


namespace Janus.Comms
{
    public abstract class HTTPClientBase : ExtendedCommsInterface, HttpCommsInterface
    {
        /// <summary>
        /// Maps the caller's original HTTPReq to the transport request currently sending it. The
        /// entry is replaced when a digest retry creates a new transport, and removed either in
        /// _sendRequest's finally block or by AbortRequest.
        /// </summary>
        protected Janus.ThreadSafe.TSDictionary<HTTPReq, HTTPCommsRequest> _pendingRequests = new Janus.ThreadSafe.TSDictionary<HTTPReq, HTTPCommsRequest>();

        protected static readonly Debug DBG = new Debug(typeof(HTTPClientBase).FullName);

        protected HTTPClientBase()
        {
        }

        protected bool _disposed;

        #region Implementation of HttpCommsInterface

        /// <summary>
        /// Implemented by subclasses to build the transport request for one HTTPReq; _sendRequest
        /// calls it once per send and again for a digest retry.
        /// </summary>
        protected abstract HTTPCommsRequest CreateRequest(HTTPReq request);

        internal Debug Debug
        {
            get { return DBG; }
        }

        protected String Username
        {
            get;
            private set;
        }

        protected String Password
        {
            get;
            private set;
        }

        protected String ContentType { get; private set; }

        public bool AutomaticallyProcessDigest { get; set; }

        /// <summary>
        /// Holds the session_id cookie value taken from a Set-Cookie response header. It is cleared
        /// by Initialise, ClearSessionCookie and on each digest challenge.
        /// </summary>
        protected String SessionId { get; set; }

        public void Initialise(String userName, String password)
        {
            Initialise(userName, password, null);
        }

        public void Initialise(String contentType)
        {
            Initialise(null, null, contentType);
        }

        public void Initialise(String userName, String password, String contentType)
        {
            Username = userName;
            Password = password;
            ContentType = contentType;
            // Every Initialise overload turns digest handling back on, even if a caller had
            // switched it off earlier.
            AutomaticallyProcessDigest = true;
            SessionId = null;
        }

        public void ClearSessionCookie()
        {
            SessionId = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only marks the instance as disposed; subclasses can override to release their own
        /// resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// If the send has already finished, its entry was removed in _sendRequest's finally block
        /// and nothing is aborted.
        /// </summary>
        public void AbortRequest(HTTPReq request)
        {
            DBG.d("HTTPClientBase.AbortRequest " + request.GetHashCode() + ": " + request.Method + " " + request.Url);
            HTTPCommsRequest comms;
            if (_pendingRequests.TryGetValue(request, out comms))
            {
                comms.Abort();
                _pendingRequests.Remove(request);
            }
        }

        /// <summary>
        /// Computes the digest response as
        /// MD5(hex(MD5(user:realm:password)):nonce:nc:cnonce:qop:hex(MD5("GET:" + path))), using
        /// lowercase hex throughout. It returns a new header dictionary rather than changing req.
        /// </summary>
        protected Dictionary<String, String> GenerateDigestHeaders(HTTPReq req, String realm, String nonce, String qop)
        {
            Uri uri = new Uri(req.Url);
            String path = uri.AbsolutePath;

            Crestron.SimplSharp.Cryptography.MD5 md5 = Crestron.SimplSharp.Cryptography.MD5.Create();

            byte[] digest1 = md5.ComputeHash(Encoding.UTF8.GetBytes(Username + ":" + realm + ":" + Password));

            byte[] digest2 = md5.ComputeHash(Encoding.UTF8.GetBytes("GET:" + path));

            String cnonce = GenerateRandomNonce();
            // The nonce count stays at 00000001 because each challenge is answered by exactly one
            // resend with a fresh cnonce.
            String nc = "00000001";

            byte[] digest3 = md5.ComputeHash(Encoding.UTF8.GetBytes(GetHexString(digest1) + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + GetHexString(digest2)));

            String digest3hex = GetHexString(digest3);

            Dictionary<String, String> headers = new Dictionary<string, string>();
            // The request's headers are copied first, then Authorization and Xsess are set over
            // them, so a caller-supplied Authorization header is replaced.
            foreach (KeyValuePair<String, String> entry in req.Headers)
            {
                headers.Add(entry.Key, entry.Value);
            }
            headers["Authorization"] = "Digest username=\"" + Username + "\",realm=\"" + realm + "\",nonce=\"" + nonce + "\",uri=\"" + path + "\",qop=\"" + qop + "\",nc=" + nc + ",cnonce=\"" + cnonce + "\",response=\"" + digest3hex + "\"";
            headers["Xsess"] = "y";
            return headers;
        }

        /// <summary>
        /// Produces two lowercase hex digits per byte; for example, bytes {0x0A, 0xFF} give "0aff".
        /// </summary>
        protected String GetHexString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
            {
                hex.AppendFormat("{0:x2}", b);
            }
            return hex.ToString();
        }

        /// <summary>
        /// Reads four random bytes as an int and masks off the sign bit, then formats the result as
        /// unpadded uppercase hex of 1 to 8 characters. For example, -5 (0xFFFFFFFB) masks to
        /// 0x7FFFFFFB and gives "7FFFFFFB".
        /// </summary>
        protected String GenerateRandomNonce()
        {
            byte[] randomBytes = new byte[4];
            Crestron.SimplSharp.Cryptography.RNGCryptoServiceProvider random = new Crestron.SimplSharp.Cryptography.RNGCryptoServiceProvider();
            random.GetBytes(randomBytes);
            return (BitConverter.ToInt32(randomBytes, 0) & Int32.MaxValue).ToString("X");
        }

        /// <summary>
        /// Header names are matched case-insensitively, so both "cookie" and "Cookie" values are
        /// logged as ***.
        /// </summary>
        private static String LogSafeValue(String key, String value)
        {
            if (String.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase) || String.Equals(key, "Cookie", StringComparison.OrdinalIgnoreCase) || String.Equals(key, "Set-Cookie", StringComparison.OrdinalIgnoreCase))
            {
                return "***";
            }
            return value;
        }

        /// <summary>
        /// Shared dictionary that serves as the default responseHeaders value and as the out target
        /// for callers that discard response headers.
        /// </summary>
        private static Dictionary<String, String> UNUSED_HEADERS = new Dictionary<String, String>();

        //Should be used for new requests going over the network.
        // Sets up a session if one doesn't already exist.
        public void SendRequest(HTTPReq request, int timeout)
        {
            // With callbacks set to true, the response goes only to onReceivedFromServer
            // subscribers and the returned body is dropped.
            this._sendRequest(request, timeout, true, out UNUSED_HEADERS);
        }

        /// <summary>
        /// Returns the body only when callbacks is false and a response arrived. It returns null
        /// after a null response, an error, or in callback mode, and it never lets exceptions
        /// escape.
        /// </summary>
        private String _sendRequest(HTTPReq request, int timeout, bool callbacks, out Dictionary<String, String> responseHeaders)
        {
            String bodyResponse = null;
            responseHeaders = UNUSED_HEADERS;
            HTTPCommsResponse commsResponse = null;

            try
            {
                HTTPReq newRequest = request.Copy();

                // Headers are added to newRequest only, so the caller's request remains the key
                // for _pendingRequests and for log lines.
                if (SessionId != null)
                {
                    if (newRequest.Headers.ContainsKey("Cookie") == false)
                    {
                        newRequest.Headers.Add("Cookie", "session_id=" + SessionId);
                    }
                    else
                    {
                        String cookie = newRequest.Headers["Cookie"];
                        // Appends the session only when session_id is neither at the start nor
                        // after a semicolon. For example, "a=1" becomes "a=1;session_id=S", while
                        // "session_id=X" is left unchanged.
                        if (cookie.IndexOf(";session_id=") < 0 && cookie.IndexOf("session_id=") != 0)
                        {
                            newRequest.Headers["Cookie"] = cookie + ";session_id=" + SessionId;
                        }
                    }
                    DBG.d("Set cookie header for existing session");
                }

                DBG.v("To Fetch: " + newRequest.Url);
                if (newRequest.Headers.Count > 0)
                {
                    DBG.v("Request headers:");
                    foreach (KeyValuePair<String, String> entry in newRequest.Headers)
                    {
                        DBG.v("Key=" + entry.Key + ", Value=" + LogSafeValue(entry.Key, entry.Value));
                    }
                }

                HTTPCommsRequest commsRequest = CreateRequest(newRequest);
                // The transport is registered before the blocking Send, so AbortRequest can reach
                // it while the call is in progress.
                _pendingRequests[request] = commsRequest;

                DBG.v("About to send " + request.GetHashCode() + ": " + request.Method + " " + request.Url);
                var watch = new Crestron.SimplSharp.Stopwatch();
                watch.Start();
                commsResponse = commsRequest.Send(timeout);
                watch.Stop();
                var requestTime = watch.ElapsedMilliseconds;
                // The timing log is wrapped so that a logging failure cannot turn a completed
                // request into a reported error.
                try
                {
                    DBG.d(string.Format("{0} - {1} - Time Taken : {2} ms", newRequest.Method, newRequest.Url, requestTime), "RequestTime");
                }
                catch
                {
                    DBG.v("Could not calculate time take toSend null?", "RequestTime");
                }
                DBG.v("Response " + request.GetHashCode() + ": " + request.Method + " " + request.Url + ": " + (commsResponse == null ? "null" : commsResponse.StatusMessage));

                // A null response raises both error events with status 0 and no exception text.
                // The finally block still clears the pending entry.
                if (commsResponse == null)
                {
                    if (onHttpError != null)
                    {
                        onHttpError(0, null);
                    }
                    if (onReceivedHttpError != null)
                    {
                        this.onReceivedHttpError(request, 0, "Null comms response");
                    }
                    return null;//Not having comms error means body will remain null.
                }

                if (commsResponse.Headers.Count > 0)
                {
                    DBG.v("Response headers:");
                    foreach (KeyValuePair<String, String> entry in commsResponse.Headers)
                    {
                        DBG.v("Key=" + entry.Key + ", Value=" + LogSafeValue(entry.Key, entry.Value));
                    }
                }

                //If required authentication, i.e auto process digest and the response contains challenge headers, and no authorization headers provided in request,   
                if (AutomaticallyProcessDigest)
                {
                    // A challenge in either the standard or the X-prefixed header triggers one
                    // resend. The resend's response is not checked for a further challenge.
                    if (commsResponse.Headers.ContainsKey("XWWW-Authenticate") || commsResponse.Headers.ContainsKey("WWW-Authenticate"))
                    {
                        if (!commsResponse.Headers.ContainsKey("Authorization"))
                        {
                            String wwwauth;
                            if (commsResponse.Headers.ContainsKey("XWWW-Authenticate"))
                            {
                                wwwauth = commsResponse.Headers["XWWW-Authenticate"];
                            }
                            else
                            {
                                wwwauth = (commsResponse.Headers["WWW-Authenticate"]);
                            }

                            // Example: Digest realm="r",nonce="n",qop="auth" parses to realm=r,
                            // nonce=n, qop=auth with quotes removed. A value containing ',' or
                            // '=', a space after a comma (which yields the key " nonce"), or a
                            // missing key throws; the general catch then reports it as -1.
                            wwwauth = wwwauth.Replace("Digest ", "");
                            String[] values = wwwauth.Split(',');
                            Dictionary<String, String> authResponses = values.Select(value => value.Split('=')).ToDictionary(pair => pair[0], pair => pair[1].Replace("\"", ""));

                            // The resend starts from the request held by the transport that
                            // received the challenge.
                            newRequest = commsResponse.CommsRequest.Request;

                            // Session state and the Cookie header are dropped so the authenticated
                            // resend carries no session, and a fresh session_id can be taken from
                            // its Set-Cookie.
                            this.SessionId = null;
                            newRequest.Headers.Remove("Cookie");
                            newRequest.Headers = GenerateDigestHeaders(newRequest, authResponses["realm"], authResponses["nonce"], authResponses["qop"]);


                            DBG.d("Resending request with authentication");
                            commsRequest = CreateRequest(newRequest);
                            _pendingRequests[request] = commsRequest;
                            // The challenged response is disposed here because commsResponse is
                            // about to point at the resend's response, which is the only one the
                            // finally block disposes.
                            commsResponse.Dispose();
                            var watch2 = new Crestron.SimplSharp.Stopwatch();
                            watch2.Start();
                            commsResponse = commsRequest.Send(timeout);
                            watch2.Stop();
                            var requestTime2 = watch2.ElapsedMilliseconds;
                            try
                            {
                                DBG.d(string.Format("Digest - {0} - {1} - Time Taken : {2} ms", newRequest.Method, newRequest.Url, requestTime2), "RequestTime");
                            }
                            catch
                            {
                                DBG.v("Digest - Could not calculate time take toSend null?", "RequestTime");
                            }
                        }
                    }
                }

                if (commsResponse.Headers.ContainsKey("Set-Cookie"))
                {
                    String responseSetCookie = commsResponse.Headers["Set-Cookie"];
                    String[] cookieValueStrings = responseSetCookie.Split(';');
                    // Example: "session_id=abc; Path=/; HttpOnly" gives keys "session_id", " Path"
                    // and " HttpOnly", so SessionId becomes "abc". Keys keep their leading spaces,
                    // while values have all spaces removed. A repeated attribute name makes
                    // ToDictionary throw.
                    Dictionary<String, String> cookieValues = cookieValueStrings.Select(value => value.Split('=')).ToDictionary(pair => pair[0], pair => (pair.Length > 1) ? pair[1].Replace(" ", "") : "");
                    if (cookieValues.ContainsKey("session_id"))
                    {
                        this.SessionId = cookieValues["session_id"];
                        DBG.v("Session cookie set");
                    }
                }

                // Subscribers receive the live response, which the finally block disposes as soon
                // as the handlers return, so any reading must happen inside the handler.
                if (callbacks)
                {
                    if (onReceivedFromServer != null)
                    {
                        onReceivedFromServer(commsResponse);
                    }
                }
                else
                {
                    // The caller receives the response's own Headers object, and the body is read
                    // before the finally block disposes the response.
                    responseHeaders = commsResponse.Headers;
                    bodyResponse = commsResponse.getBody();
                }
            }
            catch (HTTPCommsException e)
            {
                Debug.LogException(e);
                // A transport exception that carries a response reports its real status and body;
                // otherwise the status is -1.
                if (e.Response == null)
                {
                    reportHttpError(request, -1, null, e);
                }
                else
                {
                    reportHttpError(request, e.Response.StatusCode, e.Response.getBody(), e);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                reportHttpError(request, -1, null, e);
            }
            finally
            {
                // Runs on success, error and early return alike, so the pending entry for the
                // caller's request is always removed.
                DBG.v("Call complete for " + request.GetHashCode() + ": " + request.Method + " " + request.Url);
                _pendingRequests.Remove(request);

                if (commsResponse != null) commsResponse.Dispose();
            }
            return bodyResponse;
        }

        public string GetRequest(string url, Dictionary<string, string> headers)
        {
            Dictionary<string, string> respHeaders;
            return GetRequest(url, headers, out respHeaders);
        }

        public string GetRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders)
        {
            // Uses a timeout of 0 and no callbacks, so the body comes back to the caller instead
            // of going to onReceivedFromServer.
            return _sendRequest(new HTTPReq("GET", url, headers), 0, false, out respHeaders);
        }

        public string PostRequest(string url, string postData)
        {
            return PostPutRequest("POST", url, postData, null);
        }

        public string PostRequest(string url, string postData, Dictionary<string, string> headers)
        {
            return PostPutRequest("POST", url, postData, headers);
        }

        public string PutRequest(string url, string postData)
        {
            return PostPutRequest("PUT", url, postData, null);
        }

        public string PutRequest(string url, string postData, Dictionary<string, string> headers)
        {
            return PostPutRequest("PUT", url, postData, headers);
        }

        public string DeleteRequest(string url, Dictionary<string, string> headers)
        {
            Dictionary<string, string> respHeaders;
            return DeleteRequest(url, headers, out respHeaders);
        }

        public string DeleteRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders)
        {
            return _sendRequest(new HTTPReq("DELETE", url, headers), 0, false, out respHeaders);
        }

        /// <summary>
        /// type is sent as the HTTP method, headers may be null, and the response headers are
        /// discarded.
        /// </summary>
        public string PostPutRequest(string type, string url, string postData, Dictionary<string, string> headers)
        {
            HTTPReq req = new HTTPReq(type, url, headers);
            req.Body = postData;
            return _sendRequest(req, 0, false, out UNUSED_HEADERS);
        }

        /// <summary>
        /// Connect and Disconnect only raise the status event. There is no persistent connection,
        /// and IsConnected reports true regardless.
        /// </summary>
        public void Connect()
        {
            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(true);
            }
        }

        public void Disconnect()
        {
            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(false);
            }
        }

        public bool IsConnected { get { return true; } }

        /// <summary>
        /// Treats the bytes as a URL, issues a GET to it, and passes any non-empty body back as
        /// bytes through onReceivedFromNetwork.
        /// </summary>
        public void SendData(byte[] data)
        {
            String url = Comms.BYTE_ENCODING.GetString(data, 0, data.Length);
            String returned = GetRequest(url, null);
            if (returned != null && returned.Length > 0)
            {
                onReceivedFromNetwork(Comms.BYTE_ENCODING.GetBytes(returned));
            }
        }

        public void SendData(Object data)
        {
            // Objects that are not HTTPMsg, and methods other than the four listed, are ignored
            // without any event.
            HTTPMsg message = data as HTTPMsg;
            if (message != null)
            {
                String response;
                switch (message.Method)
                {
                    case "POST":
                        response = PostRequest(message.Url, message.Data, message.Headers);
                        if (response != null && response.Length > 0)
                        {
                            onReceivedFromNetwork(Comms.BYTE_ENCODING.GetBytes(response));
                        }
                        break;
                    case "PUT":
                        response = PutRequest(message.Url, message.Data, message.Headers);
                        if (response != null && response.Length > 0)
                        {
                            onReceivedFromNetwork(Comms.BYTE_ENCODING.GetBytes(response));
                        }
                        break;
                    case "GET":
                        response = GetRequest(message.Url, message.Headers);
                        if (response != null && response.Length > 0)
                        {
                            onReceivedFromNetwork(Comms.BYTE_ENCODING.GetBytes(response));
                        }
                        break;
                    case "DELETE":
                        response = DeleteRequest(message.Url, message.Headers);
                        if (response != null && response.Length > 0)
                        {
                            onReceivedFromNetwork(Comms.BYTE_ENCODING.GetBytes(response));
                        }
                        break;

                }
            }
        }

        /// <summary>
        /// A negative code means no HTTP response was available, so the exception text replaces
        /// content before both error events are raised.
        /// </summary>
        private void reportHttpError(HTTPReq req, int code, String content, Exception e)
        {
            if (code < 0)
            {
                content = e.ToString();
                DBG.d("HTTP Exception: Null response sent: " + content);
            }
            else
            {
                DBG.d("HTTP " + code + " Exception: " + e.ToString());
            }
            if (onHttpError != null)
            {
                onHttpError(code, content);
            }
            if (onReceivedHttpError != null)
            {
                this.onReceivedHttpError(req, code, content);
            }
            DBG.d("...in response to: " + req.Method + " " + req.Url);
        }
        #endregion

        #region Events

        [Obsolete("Please use onReceivedHttpError and MessageHandlerHTTP instead")]
        public event HttpErrorEventHandler onHttpError;
        /// <summary>
        /// Receives only the status and content; onReceivedHttpError also receives the originating
        /// request.
        /// </summary>
        public delegate void HttpErrorEventHandler(int statusCode, String content);

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        public event ReceivedFromHTTPEventHandler onReceivedFromServer;

        public event ErrorFromHTTPEventHandler onReceivedHttpError;

        #endregion
    }
}
