/*
 * Sends HTTP requests for a comms layer and runs a small listening server. HTTPClientBase copies
 * each HTTPReq, adds the stored session cookie, has a subclass turn the copy into an
 * HTTPCommsRequest and sends it. On a Digest challenge it resends once with a computed
 * Authorization header, and it keeps any session_id from Set-Cookie for later requests. Results go
 * either to onReceivedFromServer or back to the caller as a body string, and failures reach
 * onHttpError and onReceivedHttpError. HTTPSClient sends through HttpWebRequest, and HTTPServer
 * accepts sockets on a background thread and passes each request's text to a handler.
 */
namespace Janus.Comms {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Security;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;

	using global::Crestron.SimplSharp;

	using Janus.Debug;
	using Janus.ThreadSafe;
	using Janus.Utils;

	using Newtonsoft.Json;

	/// <summary>
	/// Holds credentials, content type and session cookie. It maps each caller's request object to
	/// the comms request in flight so that AbortRequest can reach it. Subclasses supply only
	/// CreateRequest.
	/// </summary>
	public abstract class HTTPClientBase : ExtendedCommsInterface, CommsInterface, IDisposable, HttpCommsInterface {

		protected static readonly Debug DBG = new Debug(typeof(HTTPClientBase).FullName);

		/// <summary>
		/// Out target for callers that drop the response headers. As a static field it is shared by
		/// every instance, and _sendRequest first points its out parameter here.
		/// </summary>
		private static Dictionary<string, string> UNUSED_HEADERS = new Dictionary<string, string>();

		public delegate void HttpErrorEventHandler(int statusCode, string content);

		/// <summary>
		/// Builds the transport request for an already copied HTTPReq. It is called once per send
		/// and again for the digest retry.
		/// </summary>
		protected abstract HTTPCommsRequest CreateRequest(HTTPReq request);

		internal Debug Debug { get { return DBG; } }

		protected string Username { get; private set; }
		protected string Password { get; private set; }
		protected string ContentType { get; private set; }
		/// <summary>
		/// When true, a first response with a WWW-Authenticate or XWWW-Authenticate header leads to
		/// one resend with Digest credentials. Initialise sets it to true.
		/// </summary>
		public bool AutomaticallyProcessDigest { get; set; }
		/// <summary>
		/// Holds the session_id cookie value from the last Set-Cookie that carried one. It is added
		/// to the Cookie header of later requests until it is cleared or a digest challenge resets
		/// it.
		/// </summary>
		protected string SessionId { get; set; }

		protected bool _disposed = false;

		/// <summary>
		/// Keys are the caller's HTTPReq objects, not the copies that are sent. Values are the
		/// comms request in flight, or null once the call has finished or been aborted.
		/// </summary>
		protected TSDictionary<HTTPReq, HTTPCommsRequest> _pendingRequests = new TSDictionary<HTTPReq, HTTPCommsRequest>();

		public void Initialise(string userName, string password) {
			Initialise(userName, password, null);
		}

		public void Initialise(string contentType) {
			Initialise(null, null, contentType);
		}

		/// <summary>
		/// Also drops any session cookie, so calling it again starts a fresh session. Basic auth is
		/// added by HTTPNET4Request only when both userName and password are non-null.
		/// </summary>
		public void Initialise(string userName, string password, string contentType) {
			this.Username = userName;
			this.Password = password;
			this.ContentType = contentType;
			this.AutomaticallyProcessDigest = true;
			this.SessionId = null;
		}

		public void ClearSessionCookie() {
			this.SessionId = null;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Clears and releases the pending map and nulls the field. Any later send then throws on
		/// the null map inside _sendRequest's try block and is reported with code -1.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (!_disposed) {
				if (_pendingRequests != null) {
					_pendingRequests.Clear();
					_pendingRequests.Dispose();
					_pendingRequests = null;
				}
				_disposed = true;
			}
		}

		/// <summary>
		/// Looks the entry up by the same object that was passed to the send, aborts its transport
		/// request and marks the entry null. If the entry is already null, the Abort call throws;
		/// that exception, like any other, is only logged.
		/// </summary>
		public void AbortRequest(HTTPReq request) {
			DBG.d("HTTPClientBase.AbortRequest " + request.GetHashCode() + ": " + request.Method + " " + request.Url);
			try {
				var reqs = _pendingRequests;
				if (reqs != null) {
					HTTPCommsRequest commsReq;
					if (reqs.TryGetValue(request, out commsReq)) {
						commsReq.Abort();
						reqs[request] = null;
					}
				}
			} catch (Exception e) {
				DBG.w("Failed to abort request: " + e);
			}
		}

		/// <summary>
		/// Computes HTTP Digest values: HA1 = MD5(user:realm:password), HA2 = MD5(method:path),
		/// response = MD5(HA1:nonce:nc:cnonce:qop:HA2), each as lowercase hex. Only AbsolutePath
		/// goes into HA2 and the uri field, so a query string is left out. The nonce count is fixed
		/// at 00000001 because each challenge is answered once. Returns a copy of the request
		/// headers with Authorization and Xsess set.
		/// </summary>
		protected Dictionary<string, string> GenerateDigestHeaders(HTTPReq req, string realm, string nonce, string qop) {
			Uri uri = new Uri(req.Url);
			var uriPath = uri.AbsolutePath;

			MD5 md5 = MD5.Create();
			var hash1Bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(Username + ":" + realm + ":" + Password));
			var hash2Bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(req.Method + ":" + uriPath));

			var cnonce = GenerateRandomNonce();
			var nc = "00000001";
			var digestResponseHashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(GetHexString(hash1Bytes) + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + GetHexString(hash2Bytes)));
			var digestResponse = GetHexString(digestResponseHashBytes);

			var headers = new Dictionary<string, string>();
			foreach (KeyValuePair<string, string> header in req.Headers) {
				headers.Add(header.Key, header.Value);
			}

			headers["Authorization"] = "Digest username=\"" + Username + "\",realm=\"" + realm + "\",nonce=\"" + nonce + "\",uri=\"" + uriPath + "\",qop=\"" + qop + "\",nc=" + nc + ",cnonce=\"" + cnonce + "\",response=\"" + digestResponse + "\"";
			headers["Xsess"] = "y";

			return headers;
		}

		/// <summary>
		/// Writes two lowercase hex digits per byte. For example, bytes 0x0f and 0xa0 give "0fa0".
		/// </summary>
		protected string GetHexString(byte[] ba) {
			StringBuilder hex = new StringBuilder(ba.Length * 2);
			foreach (byte b in ba) {
				hex.AppendFormat("{0:x2}", b);
			}

			return hex.ToString();
		}

		/// <summary>
		/// Reads four random bytes as an Int32, masks off the sign bit and writes the result as
		/// uppercase hex without padding. For example, 0x8000001F becomes "1F", so the result is 1
		/// to 8 digits long.
		/// </summary>
		protected string GenerateRandomNonce() {
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
				byte[] bytes = new byte[4];
				rng.GetBytes(bytes);
				return (BitConverter.ToInt32(bytes, 0) & int.MaxValue).ToString("X");
			}
		}

		/// <summary>
		/// Callback mode: the response goes to onReceivedFromServer and nothing is returned. A
		/// timeout of zero or less means the 60 second default in HTTPNET4Request.
		/// </summary>
		public void SendRequest(HTTPReq request, int timeout) {
			_sendRequest(request, timeout, true, out UNUSED_HEADERS);
		}

		// callbacks=false to return the response through respHeaders
		private string _sendRequest(HTTPReq request, int timeout, bool callbacks, out Dictionary<string, string> responseHeaders) {
			// Stays null in callback mode and on any failure. In return mode it holds the body,
			// which HTTPNET4Response replaces with the status code name when the body is empty.
			string result = null;
			responseHeaders = UNUSED_HEADERS;
			HTTPCommsResponse resp = null;
			try {
				HTTPReq origReq = request;
				// The copy gets its own header dictionary, so adding cookie or digest headers
				// leaves the caller's request unchanged. origReq stays the key that AbortRequest
				// uses.
				var req = request.Copy();
				if (SessionId != null) {
					if (!req.Headers.ContainsKey("Cookie")) {
						req.Headers.Add("Cookie", "session_id=" + SessionId);
					} else {
						var cookieHeader = req.Headers["Cookie"];
						// Appends the session only when no session_id cookie is already present,
						// either at the start of the header or after a ';'. For example, "a=1"
						// becomes "a=1;session_id=X", while "a=1;session_id=Y" is left as it is.
						if (!(cookieHeader.IndexOf(";session_id=") >= 0 || cookieHeader.IndexOf("session_id=") == 0)) {
							req.Headers["Cookie"] = cookieHeader + ";session_id=" + SessionId;
						}
					}
					DBG.d("Set cookie header for existing session: " + req.Headers["Cookie"]);
				}

				DBG.v("To Fetch: " + req.Url);
				if (req.Headers.Count > 0) {
					DBG.v("Request headers:");
					foreach (KeyValuePair<string, string> kvp in req.Headers) {
						DBG.v("Key=" + kvp.Key + ", Value=" + kvp.Value);
					}
				}

				HTTPCommsRequest commsReq = CreateRequest(req);
				// The comms request is registered before sending, so AbortRequest called from
				// another thread can reach the request while it is in flight.
				_pendingRequests[origReq] = commsReq;

				if (String.IsNullOrEmpty(request.Body)) {
					DBG.v("About to send " + request.GetHashCode() + ": " + request.Method + " " + request.Url);
				} else {
					DBG.v("About to send " + request.GetHashCode() + ": " + request.Method + " " + request.Url + " " + Debug.SafeString(request.Body));
				}

				Stopwatch stopwatch = Stopwatch.StartNew();
				resp = commsReq.Send(timeout);
				stopwatch.Stop();
				var elapsedTime = stopwatch.ElapsedMilliseconds;
				try {
					DBG.d(string.Format("{0} - {1} - Time Taken : {2} ms", req.Method, req.Url, elapsedTime), "RequestTime");

				} catch {
					DBG.v("Could not calculate time take toSend null?", "RequestTime");
				}

				DBG.v("Response " + request.GetHashCode() + ": " + request.Method + " " + request.Url + ": " + (resp == null ? "null" : resp.StatusMessage));


				// HTTPNET4Request.Send returns null on a timeout. That case is reported with code
				// 0, while exceptions are reported with -1 or the response's status code.
				if (resp == null) {
					if (onHttpError != null) {
						onHttpError(0, null);
					}
					if (onReceivedHttpError != null) {
						onReceivedHttpError(request, 0, "Null comms response");
					}
					return null;
				}

				if (resp.Headers.Count > 0) {
					DBG.v("Response headers:");
					foreach (KeyValuePair<string, string> header in resp.Headers) {
						DBG.v("Key=" + header.Key + ", Value=" + header.Value);
					}
				}

				// Only the first response is checked for a challenge. The response to the resend
				// is not examined, so there is at most one retry per call.
				if (this.AutomaticallyProcessDigest) {
					// process Digest Authorization
					if (resp.Headers.ContainsKey("XWWW-Authenticate") || resp.Headers.ContainsKey("WWW-Authenticate")) {
						if (!resp.Headers.ContainsKey("Authorization")) {
							string xwwwauth;
							if (resp.Headers.ContainsKey("XWWW-Authenticate")) {
								xwwwauth = resp.Headers["XWWW-Authenticate"];
							} else {
								xwwwauth = resp.Headers["WWW-Authenticate"];
							}
							// Strips the scheme word so the regex sees only the parameters. For
							// example, 'Digest realm="r", nonce="n", qop="auth"' gives realm=r,
							// nonce=n and qop=auth.
							xwwwauth = xwwwauth.Replace("Digest ", "");
							// Each key=value or key="value" part, whatever the spaces after its
							// comma; a quoted value keeps its commas and '=' signs. A repeated key
							// makes ToDictionary throw, which reaches the outer catch and is
							// reported with code -1.
							var xwwwauthDictionary = Regex.Matches(xwwwauth, @"(\w+)=(""[^""]*""|[^,]*)").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value.Replace("\"", ""));

							// This is the same copy that was sent, reached through the response,
							// so its Cookie header must be removed here as well.
							req = resp.CommsRequest.Request;
							// remove old session cookie
							SessionId = null;

							// reset the cookie headers to avoid any expired session cookie
							req.Headers.Remove("Cookie");

							// The challenge must include realm, nonce and qop. If any is missing,
							// the lookup throws and no retry is sent. Of a qop list such as
							// "auth,auth-int" the first is taken.
							req.Headers = GenerateDigestHeaders(req, xwwwauthDictionary["realm"], xwwwauthDictionary["nonce"], xwwwauthDictionary["qop"].Split(',')[0].Trim());

							DBG.d("Resending request with authentication");

							// The new comms request replaces the old one under the caller's key,
							// so an abort now reaches the retry. The first response is disposed
							// before the second send.
							commsReq = CreateRequest(req);
							_pendingRequests[origReq] = commsReq;
							resp.Dispose();
							
							Stopwatch digestStopwatch = Stopwatch.StartNew();
							resp = commsReq.Send(timeout);
							digestStopwatch.Stop();
							var digestElapsedTime = digestStopwatch.ElapsedMilliseconds;
							try {
								DBG.d(string.Format("Digest - {0} - {1} - Time Taken : {2} ms", req.Method, req.Url, digestElapsedTime), "RequestTime");

							} catch {
								DBG.v("Digest - Could not calculate time take toSend null?", "RequestTime");
							}

						}
					}
				}

				if (resp.Headers.ContainsKey("Set-Cookie")) {
					var cookie = resp.Headers["Set-Cookie"];
					// Several cookies come joined by ", ", so keys are trimmed. Only the text between
					// the first and second '=' is kept as the value, with its spaces removed; a key
					// repeated across cookies, such as Path, keeps its first value.
					var headerPairs = cookie.Split(';', ',');
					// For example, "session_id=ab c; Path=/" yields session_id -> "abc" and Path
					// -> "/", so SessionId becomes "abc".
					var headers = headerPairs.Select(value => value.Split('=')).GroupBy(pair => pair[0].Trim()).ToDictionary(g => g.Key, g => (g.First().Length > 1 ? g.First()[1].Replace(" ", "") : ""));
					if (headers.ContainsKey("session_id")) {
						SessionId = headers["session_id"];
						DBG.v("Session cookie set to " + SessionId);
					}
				}

				// In return mode the body is read here, before the finally block disposes the
				// response.
				if (callbacks) {
					if (onReceivedFromServer != null) {
						onReceivedFromServer(resp);
					}
				} else {
					responseHeaders = resp.Headers;
					result = resp.getBody();
				}
			} catch (HTTPCommsException e) {
				Debug.LogException(e);
				if (e.Response == null) {
					reportHttpError(request, -1, null, e);
				} else {
					reportHttpError(request, e.Response.StatusCode, e.Response.getBody(), e);
				}
			} catch (Exception e) {
				Debug.LogException(e);
				reportHttpError(request, -1, null, e);
			} finally {
				DBG.v("Call complete for " + request.GetHashCode() + ": " + request.Method + " " + request.Url);
				// This sets the value to null instead of removing the key, so every request object
				// that was sent keeps an entry. AbortRequest handles the null through TryGetValue,
				// which still returns true. Read into a local as AbortRequest does: Dispose may have run.
				var reqs = _pendingRequests;
				if (reqs != null) reqs[request] = null;
				if (resp != null) {
					resp.Dispose();
				}
			}
			return result;
		}

		public string GetRequest(string url, Dictionary<string, string> headers) {
			Dictionary<string, string> responseHeaders;
			return GetRequest(url, headers, out responseHeaders);
		}

		/// <summary>
		/// A timeout of 0 selects the 60 second default. respHeaders is the response's own
		/// dictionary on success and UNUSED_HEADERS otherwise.
		/// </summary>
		public string GetRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders) {
			return _sendRequest(new HTTPReq(HTTPReq.GET, url, headers), 0, false, out respHeaders);
		}

		public string PostRequest(string url, string postData) {
			return PostPutRequest("POST", url, postData, null);
		}

		public string PostRequest(string url, string postData, Dictionary<string, string> headers) {
			return PostPutRequest("POST", url, postData, headers);
		}

		public string PutRequest(string url, string postData) {
			return PostPutRequest("PUT", url, postData, null);
		}

		public string PutRequest(string url, string postData, Dictionary<string, string> headers) {
			return PostPutRequest("PUT", url, postData, headers);
		}

		public string DeleteRequest(string url, Dictionary<string, string> headers) {
			Dictionary<string, string> responseHeaders;
			return DeleteRequest(url, headers, out responseHeaders);
		}

		public string DeleteRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders) {
			return _sendRequest(new HTTPReq(HTTPReq.DELETE, url, headers), 0, false, out respHeaders);
		}

		/// <summary>
		/// type is used as the HTTP method exactly as given. The out argument is the shared static
		/// field, so a successful call assigns the response headers to it.
		/// </summary>
		public string PostPutRequest(string type, string url, string postData, Dictionary<string, string> headers) {
			var req = new HTTPReq(type, url, headers);
			req.Body = postData;
			return _sendRequest(req, 0, false, out UNUSED_HEADERS);
		}

		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

		/// <summary>
		/// No network work happens here. Connect and Disconnect only raise the status event, and
		/// IsConnected always reports true.
		/// </summary>
		public void Connect() {
			if (onConnectionStatusChanged != null) {
				onConnectionStatusChanged(true);
			}
		}

		public void Disconnect() {
			if (onConnectionStatusChanged != null) {
				onConnectionStatusChanged(false);
			}
		}

		public bool IsConnected {
			get {
				return true;
			}
		}

		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

		/// <summary>
		/// Decodes the bytes as a URL and sends a GET. A non-empty body is encoded again and raised
		/// through onReceivedFromNetwork, which is called without a null check and so needs a
		/// subscriber.
		/// </summary>
		public void SendData(byte[] data) {
			var url = Comms.BYTE_ENCODING.GetString(data, 0, data.Length);
			var response = GetRequest(url, null);
			if (response != null && response.Length > 0) {
				onReceivedFromNetwork(Comms.BYTE_ENCODING.GetBytes(response));
			}
		}

		[Obsolete("Please use onReceivedHttpError and MessageHandlerHTTP instead")]
		public event HttpErrorEventHandler onHttpError;

		public event ReceivedFromHTTPEventHandler onReceivedFromServer;

		public event ErrorFromHTTPEventHandler onReceivedHttpError;

		/// <summary>
		/// Only HTTPMsg objects are handled; other objects and unlisted methods are ignored. As in
		/// the byte overload, empty or failed responses raise nothing.
		/// </summary>
		public void SendData(object data) {
			var req = data as HTTPMsg;
			if (req != null) {
				switch (req.Method) {
					case HTTPMsg.POST: {
						var response = PostRequest(req.Url, req.Data, req.Headers);
						if (response != null && response.Length > 0) {
							onReceivedFromNetwork(Comms.BYTE_ENCODING.GetBytes(response));
						}
						return;
					}
					case HTTPMsg.PUT: {
						var response = PutRequest(req.Url, req.Data, req.Headers);
						if (response != null && response.Length > 0) {
							onReceivedFromNetwork(Comms.BYTE_ENCODING.GetBytes(response));
						}
						return;
					}
					case HTTPMsg.GET: {
						var response = GetRequest(req.Url, req.Headers);
						if (response != null && response.Length > 0) {
							onReceivedFromNetwork(Comms.BYTE_ENCODING.GetBytes(response));
						}
						return;
					}
					case HTTPMsg.DELETE: {
						var response = DeleteRequest(req.Url, req.Headers);
						if (response != null && response.Length > 0) {
							onReceivedFromNetwork(Comms.BYTE_ENCODING.GetBytes(response));
						}
						return;
					}
				}
			}
		}

		/// <summary>
		/// For negative codes the content is replaced by the exception text, so both events receive
		/// that text in place of a body. Every caller passes a non-null exception.
		/// </summary>
		private void reportHttpError(HTTPReq req, int code, string content, Exception e) {
			if (code < 0) {
				content = e.ToString();
				DBG.d("HTTP Exception: Null response sent: " + content);
			} else {
				DBG.d("HTTP " + code + " Exception: " + e.ToString());
			}
			if (onHttpError != null) {
				onHttpError(code, content);
			}
			if (onReceivedHttpError != null) {
				onReceivedHttpError(req, code, content);
			}
			DBG.d("...in response to: " + req.Method + " " + req.Url);
		}
	}

	/// <summary>
	/// Message form taken by SendData(object), where Data becomes the request body.
	/// </summary>
	internal class HTTPMsg {
		public const string GET = "GET";
		public const string POST = "POST";
		public const string PUT = "PUT";
		public const string DELETE = "DELETE";
		public string Url { get; set; }
		public string Method { get; set; }
		public Dictionary<string, string> Headers { get; set; }
		public string Data { get; set; }

		[Obsolete("Please use HTTPReq and MessageHandlerHTTP instead")]
		public HTTPMsg() {
		}
	}

	/// <summary>
	/// When Bytes is set, it is sent in place of Body. Headers may be null; Copy replaces a null
	/// with an empty dictionary, and _sendRequest sends only copies.
	/// </summary>
	public class HTTPReq {
		public const string GET = "GET";
		public const string POST = "POST";
		public const string PUT = "PUT";
		public const string DELETE = "DELETE";
		public string Url { get; set; }
		public string Method { get; set; }
		public Dictionary<string, string> Headers { get; set; }
		public byte[] Bytes { get; set; }
		public string Body { get; set; }

		public HTTPReq() {
		}

		public HTTPReq(string method, string url, Dictionary<string, string> headers) {
			this.Url = url;
			this.Method = method;
			this.Headers = headers;
		}

		public HTTPReq(string method, string url)
			: this(method, url, null) {
		}

		/// <summary>
		/// The copy is shallow except for the header dictionary, so the Bytes array and the strings
		/// are shared with the original.
		/// </summary>
		public HTTPReq Copy() {
			var req = (HTTPReq)this.MemberwiseClone();
			if (this.Headers == null) {
				req.Headers = new Dictionary<string, string>();
			} else {
				req.Headers = new Dictionary<string, string>(this.Headers);
			}
			return req;
		}

		public override string ToString() {
			return base.ToString() + " " + this.Method + " " + this.Url;
		}
	}

	/// <summary>
	/// Represents one send of one HTTPReq. Request is the object given at construction, which the
	/// digest retry reads back through the response.
	/// </summary>
	public abstract class HTTPCommsRequest {
		public readonly HTTPReq Request;
		public abstract HTTPCommsResponse Send(int timeout);
		public abstract void Abort();
		public HTTPCommsRequest(HTTPReq request) {
			this.Request = request;
		}
	}

	/// <summary>
	/// Headers start empty for subclasses to fill. _sendRequest reads the body before it disposes
	/// the response in its finally block.
	/// </summary>
	public abstract class HTTPCommsResponse : HTTPResp {
		public readonly HTTPCommsRequest CommsRequest;

		public HTTPReq Request {
			get {
				return this.CommsRequest.Request;
			}
		}

		public int StatusCode { get; protected set; }
		public string StatusMessage { get; protected set; }
		public Dictionary<string, string> Headers { get; protected set; }

		public abstract byte[] getBytes();
		public abstract string getBody();
		public abstract void Dispose();

		public HTTPCommsResponse(HTTPCommsRequest request) {
			this.CommsRequest = request;
			this.Headers = new Dictionary<string, string>();
		}

	}

	/// <summary>
	/// Takes its Message from innerException, so innerException must be non-null.
	/// </summary>
	class HTTPCommsException : Exception {
		public HTTPCommsResponse Response { get; private set; }
		public HTTPCommsException(HTTPCommsResponse response, Exception innerException)
			: base(innerException.Message, innerException) {
			this.Response = response;
		}
	}

	/// <summary>
	/// Builds a fully configured HttpWebRequest in the constructor and can send it once. _completed
	/// is set by the first Send or by Abort, and any later Send throws as aborted.
	/// </summary>
	class HTTPNET4Request : HTTPCommsRequest {
		protected HTTPClientBase _owner;
		protected byte[] _data;
		protected HttpWebRequest _client;
		protected bool _completed = false;

		public HTTPNET4Request(HTTPClientBase owner, string username, string password, HTTPReq request)
			: base(request) {
			_owner = owner;
			_client = WebRequest.Create(request.Url) as HttpWebRequest;
			// A server certificate is accepted only when no SSL policy errors are reported; the
			// callback is set on this request alone.
			_client.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
			_client.Method = request.Method;
			// Body text is encoded as ASCII unless the Content-Type header names a charset. An
			// unknown charset is logged and ASCII is kept. If encoding fails, _data stays null and
			// no body is sent.
			if (request.Bytes != null) {
				_data = request.Bytes;
			} else if (request.Body != null) {
				System.Text.Encoding encoding = System.Text.Encoding.ASCII;
				if (request.Headers.ContainsKey("Content-Type")) {
					// For example, "text/plain; charset=UTF8" captures "UTF8", which the next
					// regex rewrites to "utf-8". Only the exact key "Content-Type" is looked up.
					Match match = Regex.Match(request.Headers["Content-Type"], @"charset\s*=\s*([^;]+)");
					if (match.Success) {

						var matchVal = match.Groups[1].Value;
						match = Regex.Match(matchVal, @"^utf([0-9]+)$", RegexOptions.IgnoreCase);
						if (match.Success) {
							matchVal = "utf-" + match.Groups[1].Value;
						}
						try {
							encoding = System.Text.Encoding.GetEncoding(matchVal);
						} catch (Exception) {
							_owner.Debug.e("Unsupported encoding: " + matchVal);
						}
					}
				}
				try {
					_data = encoding.GetBytes(request.Body);
				} catch (Exception e) {
					_owner.Debug.e("Unable to encode data: " + e.ToString());
				}
			}

			// POST and PUT without a body still send Content-Length 0; other methods without a
			// body send no length.
			if (_data != null) {
				_client.ContentLength = _data.Length;
			} else if (request.Method == HTTPReq.POST || request.Method == HTTPReq.PUT) {
				_client.ContentLength = 0;
			}

			// A request header named Authorization, such as the digest one, is written later in
			// the loop and replaces this Basic value.
			if (username != null && password != null) {
				string authInfo = username + ":" + password;
				_client.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(authInfo));
			}

			foreach (KeyValuePair<string, string> kvp in request.Headers) {
				_owner.Debug.d("Adding header: name=" + kvp.Key + ", value=" + kvp.Value);
				// Keys are matched without regard to case. HttpWebRequest does not accept
				// restricted headers through its Headers collection, so those are set through
				// properties; Connection values keep-alive and close become KeepAlive.
				switch (kvp.Key.ToLower()) {
					case "accept":
						_client.Accept = kvp.Value;
						break;
					case "connection":
						if (kvp.Value.ToLower() == "keep-alive") {
							_client.KeepAlive = true;
						} else if (kvp.Value.ToLower() == "close") {
							_client.KeepAlive = false;
						} else {
							_client.Connection = kvp.Value;
						}
						break;
					case "content-type":
						_client.ContentType = kvp.Value;
						break;
					case "expect":
						_client.Expect = kvp.Value;
						break;
					case "host":
						_client.Host = kvp.Value;
						break;
					case "keep-alive":
						_client.KeepAlive = kvp.Value == "true";
						break;
					case "referer":
						_client.Referer = kvp.Value;
						break;
					case "send-chunked":
						_client.SendChunked = kvp.Value == "true";
						break;
					case "transfer-encoding":
						_client.TransferEncoding = kvp.Value;
						break;
					case "user-agent":
						_client.UserAgent = kvp.Value;
						break;
					default:
						_client.Headers[kvp.Key] = kvp.Value;
						break;
				}
			}
			// This turns off the 100-continue handshake for the whole service point of the URL,
			// not only for this request.
			_client.ServicePoint.Expect100Continue = false;
		}
		/// <summary>
		/// The timeout is in milliseconds, and zero or less uses 60000. A timeout returns null
		/// instead of throwing. An HTTP error status still yields a response taken from the
		/// exception; other failures throw HTTPCommsException with a null Response. The finally
		/// block marks the request completed in every case.
		/// </summary>
		public override HTTPCommsResponse Send(int timeout) {
			if (_completed) {
				throw new HTTPCommsException(null, new WebException("Request aborted", WebExceptionStatus.RequestCanceled));
			}
			WebResponse response;
			try {
				if (timeout > 0) {
					_client.Timeout = timeout;
				} else {
					_client.Timeout = 60000; // 1 minute default timeout
				}
				if (_data != null) {
					using (var reqStream = _client.GetRequestStream()) {
						reqStream.Write(_data, 0, _data.Length);
						reqStream.Close();
					}
				}
				_owner.Debug.v("HTTPNET4Request GetResponse " + _client.Method + " " + _client.RequestUri, "TraceHTTPComms");
				response = _client.GetResponse();
				_owner.Debug.v("HTTPNET4Request Got Response " + _client.Method + " " + _client.RequestUri, "TraceHTTPComms");
			} catch (WebException e) {
				_owner.Debug.v("HTTPNET4Request Ex " + _client.Method + " " + _client.RequestUri + ": " + e, "TraceHTTPComms");
				if (e.Status == WebExceptionStatus.Timeout) {
					return null;
				}
				if (e.Response is HttpWebResponse) {
					response = e.Response;
				} else {
					throw new HTTPCommsException(null, e);
				}
			} finally {
				_completed = true;
			}
			return new HTTPNET4Response(this, (HttpWebResponse)response);
		}

		/// <summary>
		/// Marks the request completed first, so a Send that has not started throws as aborted.
		/// HttpWebRequest.Abort cancels a send already in progress.
		/// </summary>
		public override void Abort() {
			_owner.Debug.v("HTTPNET4Request.Abort " + _client.Method + " " + _client.RequestUri);
			_completed = true;
			_client.Abort();
		}

	}

	/// <summary>
	/// Copies the status and all headers at construction. Headers repeated in the response arrive
	/// as one comma-joined value, which the Set-Cookie parsing in HTTPClientBase splits again. The
	/// body is read from the stream at most once and cached.
	/// </summary>
	class HTTPNET4Response : HTTPCommsResponse {
		protected HttpWebResponse _httpResp;
		protected Encoding _encoding;
		protected byte[] _bytes;
		protected string _body;

		public HTTPNET4Response(HTTPCommsRequest req, HttpWebResponse httpResp)
			: base(req) {
			_httpResp = httpResp;
			this.StatusCode = (int)httpResp.StatusCode;
			this.StatusMessage = httpResp.StatusDescription;
			foreach (var key in httpResp.Headers.AllKeys) {
				this.Headers[key] = httpResp.Headers[key];
			}
		}

		public override void Dispose() {
			if (_httpResp != null) {
				_httpResp.Dispose();
			}
		}

		/// <summary>
		/// If the text was read first, the bytes come from encoding the cached text with the
		/// encoding getBody chose. Otherwise the stream is copied in 32 KB chunks.
		/// </summary>
		public override byte[] getBytes() {
			if (_bytes == null) {
				if (_body != null) {
					_bytes = _encoding.GetBytes(_body);
				} else {
					byte[] buf = new byte[32768];
					using (var stream = _httpResp.GetResponseStream()) {
						using (var memory = new MemoryStream()) {
							int read;
							while ((read = stream.Read(buf, 0, buf.Length)) > 0) {
								memory.Write(buf, 0, read);
							}
							_bytes = memory.ToArray();
						}
					}
				}
			}
			return _bytes;
		}

		/// <summary>
		/// A charset such as "utf8" becomes "utf-8". An empty, null or unknown charset falls back
		/// to Comms.BYTE_ENCODING, because a null charset throws inside the try. An empty body is
		/// replaced by the status code's enum name, for example "NoContent" for 204.
		/// </summary>
		public override string getBody() {
			if (_body == null) {
				try {
					var charSet = _httpResp.CharacterSet;
					Match match = Regex.Match(charSet, @"^utf([0-9]+)$", RegexOptions.IgnoreCase);
					if (match.Success) {
						charSet = "utf-" + match.Groups[1].Value;
					}
					if (String.IsNullOrEmpty(charSet)) {
						_encoding = Comms.BYTE_ENCODING;
					} else {
						_encoding = Encoding.GetEncoding(charSet);
					}
				} catch (Exception) {
					_encoding = Comms.BYTE_ENCODING;
				}
				if (_bytes != null) {
					_body = _encoding.GetString(_bytes, 0, _bytes.Length);
				} else {
					using (var stream = _httpResp.GetResponseStream()) {
						using (var reader = new StreamReader(stream, _encoding)) {
							StringBuilder sb = new StringBuilder();
							while (!reader.EndOfStream) {
								sb.Append(reader.ReadToEnd());
							}
							_body = sb.ToString();
						}
					}
				}
				if (String.IsNullOrEmpty(_body)) {
					_body = _httpResp.StatusCode.ToString();
				}
			}
			return _body;
		}
	}

	/// <summary>
	/// Each request is an HTTPNET4Request that carries the credentials given to Initialise.
	/// </summary>
	public class HTTPSClient : HTTPClientBase {

		public HTTPSClient() { }

		protected override HTTPCommsRequest CreateRequest(HTTPReq request) {
			return new HTTPNET4Request(this, Username, Password, request);
		}
	}

	/// <summary>
	/// A plain TCP listener that gathers one request's text per connection and passes the socket
	/// and the text to the handler. It does no HTTP parsing beyond finding where the request ends.
	/// </summary>
	public class HTTPServer {

		protected static readonly Debug DBG = new Debug(typeof(HTTPServer).FullName);

		private IServerRequestHandler _requestHandler;
		private System.Net.Sockets.TcpListener _listener;

		public HTTPServer() {
			_listener = null;
		}

		/// <summary>
		/// Listens on all interfaces. One thread accepts and reads connections one at a time and
		/// calls the handler on that same thread, so a slow handler delays the next accept. The
		/// loop never closes the socket after the handler returns.
		/// </summary>
		public void Initialise(int portNum, IServerRequestHandler handler) {
			_listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, portNum);
			_requestHandler = handler;
			_listener.Start();

			System.Threading.Thread thread = new System.Threading.Thread(new ThreadStart(() => {
				byte[] recvBuf = new byte[1024];

				try {
					while (true) {
						string request = "";

						System.Net.Sockets.Socket s = _listener.AcceptSocket();
						DBG.i("Connection accepted from " + s.RemoteEndPoint);

						// Read until the headers have ended and the body that Content-Length gives
						// has followed, or the client stops sending. The decoder keeps a character
						// split between two reads whole.
						Decoder utf8 = Encoding.UTF8.GetDecoder();
						char[] chars = new char[recvBuf.Length];
						int bytes;
						do {
							bytes = s.Receive(recvBuf);
							request = request + new string(chars, 0, utf8.GetChars(recvBuf, 0, bytes, chars, 0));
						} while (bytes > 0 && !RequestComplete(request));

						handler.HandleResponse(s, request);
					}
				} catch (Exception e) when (e is System.Net.Sockets.SocketException || e is ObjectDisposedException || e is InvalidOperationException) { // also how StopListener ends AcceptSocket
					DBG.e("SocketException when listening for connection: " + e);
				}
			}));

			thread.Start();
		}

		/// <summary>
		/// Returns true once the blank line after the headers has arrived and either there is no
		/// parsable Content-Length or the UTF-8 byte count after that line reaches it. For example,
		/// with Content-Length: 5 a body of "hello" is complete and "hel" is not.
		/// </summary>
		private static bool RequestComplete(string request) {
			int end = request.IndexOf("\r\n\r\n");
			if (end < 0) {
				return false;
			}
			Match length = Regex.Match(request.Substring(0, end), @"^Content-Length:\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
			int want;
			return !length.Success || !int.TryParse(length.Groups[1].Value, out want) || Encoding.UTF8.GetByteCount(request.Substring(end + 4)) >= want;
		}

		/// <summary>
		/// Stopping the listener makes the blocking AcceptSocket throw, and the filtered catch then
		/// ends the thread. Initialise must run first, since _listener is null until then.
		/// </summary>
		public void StopListener() {
			_listener.Stop();
		}
	}
}
