/*
 * Adapts the Crestron HTTPS client to the request and response interfaces that the HTTP client
 * base works with. CreateRequest passes each HTTPReq to an HTTPCrestronRequest, along with the
 * stored credentials and one shared client wrapper. That wrapper builds requests through
 * NewRequest, sends them with Dispatch and wraps each reply in a response object. When a dispatch
 * throws, the wrapper puts a fresh HttpsClient with the same settings in place before rethrowing,
 * so later requests do not go through the client that failed.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Net.Https;

namespace Janus.Comms
{
	public class HTTPSClient : HTTPClientBase
	{
		/// <summary>
		/// One wrapper is made per HTTPSClient and shared by every request it creates, so settings
		/// and the underlying HttpsClient carry over between requests.
		/// </summary>
		ICrestronClient _client;

		public HTTPSClient()
		{
			_client = new CrestronClientHTTPS();
		}

		protected override HTTPCommsRequest CreateRequest(HTTPReq request)
		{
			return new HTTPCrestronRequest(this, Username, Password, _client, request);
		}

		#region Private Access Classes
		/// <summary>
		/// Owns a single HttpsClient and forwards its setters straight to it, so they always act on
		/// whichever client is current after Dispatch has replaced a failed one.
		/// </summary>
		protected class CrestronClientHTTPS : ICrestronClient
		{
			HttpsClient _client;

			public CrestronClientHTTPS()
			{
				_client = new HttpsClient();
				// Host name and certificate chain checks are both switched on here, and Dispatch
				// copies both flags to any replacement client.
				_client.HostVerification = true;
				_client.PeerVerification = true;
			}

			public string UserName
			{
				set
				{
					// A null is skipped only while the client also holds null; a null arriving
					// after a name was set still clears it.
					if (value == null && _client.UserName == null)
						return;
					_client.UserName = value;
				}
			}

			public string Password
			{
				set
				{
					if (value == null && _client.Password == null)
						return;
					_client.Password = value;
				}
			}

			public string UserAgent { set { _client.UserAgent = value; } }

			public bool KeepAlive { set { _client.KeepAlive = value; } }

			public string Accept { set { _client.Accept = value; } }

			public int Timeout { set { _client.Timeout = value; } }

			public bool TimeoutEnabled { set { _client.TimeoutEnabled = value; } }

			public ICrestronClientRequest NewRequest()
			{
				return new CrestronClientRequestHTTPS();
			}

			public ICrestronClientResponse Dispatch(ICrestronClientRequest cresRequest, HTTPReq request)
			{
				try
				{
					// The request must be one made by NewRequest, since the cast throws for any
					// other ICrestronClientRequest, and that exception also goes through the
					// rebuild below.
					return new CrestronClientResponseHTTPS(_client.Dispatch(
						((CrestronClientRequestHTTPS)cresRequest).Request));
				}
				catch (Exception e)
				{
					Debug.Debug.LogException(e);

					// The replacement copies every setting, but copies credentials only when they
					// are set, matching the null guards in the setters.
					var client = new HttpsClient();
					if (_client.UserName != null)
						client.UserName = _client.UserName;
					if (_client.Password != null)
						client.Password = _client.Password;
					client.UserAgent = _client.UserAgent;
					client.KeepAlive = _client.KeepAlive;
					client.Accept = _client.Accept;
					client.Timeout = _client.Timeout;
					client.TimeoutEnabled = _client.TimeoutEnabled;
					client.HostVerification = _client.HostVerification;
					client.PeerVerification = _client.PeerVerification;

					_client.Dispose(); // Theory is the client is dead after exception
					_client = client;

					// An HttpsException is wrapped in HTTPCrestronException, which carries the
					// server response when one came back; other exception types are rethrown as
					// they are.
					if (e is HttpsException)
					{
						var he = e as HttpsException;
						var response = he.Response == null ? null : new CrestronClientResponseHTTPS(he.Response);
						e = new HTTPCrestronException(response, he);
					}

					throw e;
				}
			}

			/// <summary>
			/// Aborts the shared client as a whole, so it stops whatever that client is currently
			/// sending.
			/// </summary>
			public void Abort(HTTPReq request)
			{
				_client.Abort();
			}
		}

		protected class CrestronClientRequestHTTPS : ICrestronClientRequest
		{
			public readonly HttpsClientRequest Request;

			public UrlParser Url { get { return Request.Url; } set { Request.Url = value; } }

			/// <summary>
			/// Maps request method strings to the Crestron enum and back. Matching is
			/// case-sensitive, so any other string, including "post", becomes GET.
			/// </summary>
			public string RequestType
			{
				get
				{
					switch (Request.RequestType)
					{
						case global::Crestron.SimplSharp.Net.Https.RequestType.Post:
							return "POST";
						case global::Crestron.SimplSharp.Net.Https.RequestType.Put:
							return "PUT";
						case global::Crestron.SimplSharp.Net.Https.RequestType.Delete:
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
							Request.RequestType = global::Crestron.SimplSharp.Net.Https.RequestType.Post;
							break;
						case "PUT":
							Request.RequestType = global::Crestron.SimplSharp.Net.Https.RequestType.Put;
							break;
						case "DELETE":
							Request.RequestType = global::Crestron.SimplSharp.Net.Https.RequestType.Delete;
							break;
						default:
							Request.RequestType = global::Crestron.SimplSharp.Net.Https.RequestType.Get;
							break;
					}
				}
			}

			public Byte[] ContentBytes { set { ((HttpsOutgoingRequestResponse) Request).ContentBytes = value; } }
			public string ContentString { set { ((HttpsOutgoingRequestResponse)Request).ContentString = value; } }

			public string ContentType { set { ((HttpsRequestResponse) Request).Header.ContentType = value; } }

			public void SetHeaderValue(string key, string value)
			{
				((HttpsRequestResponse)Request).Header.SetHeaderValue(key, value);
			}

			public void Dispose() { }

			public CrestronClientRequestHTTPS()
			{
				Request = new HttpsClientRequest();
			}
		}

		/// <summary>
		/// Wraps one response. The two-argument constructor also takes a client to dispose along
		/// with the response; the one-argument form used by Dispatch disposes nothing.
		/// </summary>
		protected class CrestronClientResponseHTTPS : ICrestronClientResponse
		{
			HttpsClientResponse _response;
			HttpsClient _client;

			public CrestronClientResponseHTTPS(HttpsClientResponse response)
				: this(response, null)
			{
			}

			public CrestronClientResponseHTTPS(HttpsClientResponse response, HttpsClient client)
			{
				_response = response;
				_client = client;
			}

			public int Code { get { return _response.Code; } }

			public string FirstHeader { get { return _response.Header.FirstHeader; } }

			public Byte[] ContentBytes { get { return _response.ContentBytes; } }
			public string ContentString { get { return _response.ContentString; } }

			/// <summary>
			/// Headers are written into the caller's dictionary, so a name that is already present
			/// or repeated in the response keeps the last value seen.
			/// </summary>
			public void GetHeaders(Dictionary<string, string> outHeaders)
			{
				foreach (var header in _response.Header)
					outHeaders[header.Name] = header.Value;
			}

			public void Dispose()
			{
				if (_client != null)
					_client.Dispose();
			}
		}
		#endregion
	}
}
