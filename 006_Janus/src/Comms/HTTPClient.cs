/*
 * Sends HTTP requests through the Crestron SIMPL# HttpClient. HTTPClient gives every request it
 * creates the same CrestronClientHTTP instance. For each Dispatch, that instance builds a fresh
 * HttpClient, copies its stored credentials and connection settings onto it, and records it in a
 * locked list with an expiry time. A repeating one-second timer disposes recorded clients whose
 * expiry has passed, and it stops itself when a tick finds the list empty. Nested wrappers expose
 * the library's request and response objects through the ICrestronClientRequest and
 * ICrestronClientResponse interfaces, and HttpException is rethrown as HTTPCrestronException
 * carrying the response when there is one.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp.Net;

using Crestron.SimplSharp.Net.Http; // For Basic SIMPL#
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using HTTPReq = Crestron.SimplSharp.Net.Http.HttpClientRequest;
using HTTPRes = Crestron.SimplSharp.Net.Http.HttpClientResponse;

namespace Janus.Comms
{

	[System.Runtime.InteropServices.ComVisible(true)]
	public class HTTPClient : HTTPClientBase
	{

        // Crestron client object
        ICrestronClient _client;

        /// <summary>
        /// HTTPClient Constructor
        /// </summary>
		public HTTPClient()
		{
            // Initialise HTTP support on Crestron
            _client = new CrestronClientHTTP();

		}

        // Driver: Implement the virtual function to create a request
        protected override HTTPCommsRequest CreateRequest(HTTPReq request)
        {
            // Every request from this HTTPClient shares the single _client, so settings and the
            // cleanup list are common to all of them; Username and Password are read at the moment
            // the request is created.
            return new HTTPCrestronRequest(new PrintDebug(this.Debug), Username, Password, _client, request);
        }

        // Crestron implementation

        // Define a Crestron implementation of the ICrestronClient interface
        protected class CrestronClientHTTP : ICrestronClient
        {
            // Lock access to the clients list
            protected Janus.Utils.Locker _clientsLock = new Janus.Utils.Locker();
            // Store a list of clients kept alive until their timeout expires.
            protected List<HTTPClientTimeout> httpClients = new List<HTTPClientTimeout>();
			
			/// <summary>
			/// The timer is only given its callback in the constructor; Dispatch is what starts it.
			/// </summary>
			private Janus.Timer.AsyncTimer _httpCommsCleanup   = new Janus.Timer.AsyncTimer("HttpCommsClearout");
			
			public CrestronClientHTTP ()
			{
			
				// The list is walked from the end so that RemoveAt(idx) never shifts an entry that
				// has not been visited yet. If a tick removes the last entry, the timer keeps
				// running until the following tick finds the list empty and stops it.
				_httpCommsCleanup.Callback = delegate (Janus.Timer.AsyncTimer from)
				{
					using( _clientsLock.Acquire() )
					{
						if( httpClients.Count != 0 )
						{
							for( int idx = httpClients.Count - 1 ; idx >= 0 ; idx-- )
							{
								HTTPClientTimeout httpClient = httpClients[ idx ];
								
								DBG.v("_httpCommsCleanup.Callback - existing httpClient: " + httpClient.Timeout.Ticks);
								
								// An entry has expired once its Timeout is at or before now. For
								// example, a client dispatched at 10:00:00 with a 5-second timeout
								// is disposed by the first tick at or after 10:00:05.
								if( DateTime.Compare( httpClient.Timeout, DateTime.Now ) <= 0)
								{
									DBG.v( string.Format( "_httpCommsCleanup.Callback - Disposing Connection from {0}", httpClient.Timeout.ToString() ) );
									httpClient.Client.Dispose();

									DBG.v("httpClients remove: " + httpClient.Timeout.Ticks);
									httpClients.RemoveAt( idx );
								}
							}
						}
						else
						{
							DBG.v( string.Format( "_httpCommsCleanup.Callback - Stopping Timer No more connections" ) );
							_httpCommsCleanup.Stop();
						}
					}
				};
			}
			

            /// <summary>
            /// These are write-only from outside and are read only in Dispatch, which copies them
            /// onto each new HttpClient.
            /// </summary>
            public string UserName { private get; set; }
            public string Password { private get; set; }
            public string UserAgent { private get; set; }
            public bool KeepAlive { private get; set; }
            public string Accept { private get; set; }
            public int Timeout { private get; set; }
            public bool TimeoutEnabled { private get; set; }


            // Create a new request
            public ICrestronClientRequest NewRequest()
            {
                return new CrestronClientRequestHTTP();
            }

            // Dispatch a request
            // Generate and return a response, or throw an exception
            public ICrestronClientResponse Dispatch(ICrestronClientRequest request)
            {
                // Create the client
                HttpClient httpClient = new HttpClient();
                // A null UserName or Password leaves the HttpClient's own value untouched rather
                // than assigning null.
                if (UserName != null) httpClient.UserName = UserName;
                if (Password != null) httpClient.Password = Password;
                httpClient.UserAgent = UserAgent;
                httpClient.KeepAlive = KeepAlive;
                httpClient.Accept = Accept;
                httpClient.Timeout = Timeout;
                httpClient.TimeoutEnabled = TimeoutEnabled;

                // The timer restarts here after it has stopped itself on an empty list; its first
                // tick comes after 1000 ms and then repeats every 1000 ms.
                if (!_httpCommsCleanup.Running)
                {
					DBG.v( string.Format( "_httpCommsCleanup - Starting" ) );
                    _httpCommsCleanup.CreateTimerWithRepeat(1000, 1000);
                }
				
				DateTime now = DateTime.Now;
				// The client's Timeout is added as seconds, so a Timeout of 0 gives an expiry of
				// now and the client is disposed at the next tick.
				DateTime expiry = now.AddSeconds(httpClient.Timeout);

                using (_clientsLock.Acquire())
                {
					foreach( HTTPClientTimeout t in httpClients )
					{	
						DBG.v("(Dispatch) existing httpClient: " + t.Timeout.Ticks);
					}
					DBG.v("httpClients adding: " + expiry.Ticks);
                    // The client is recorded before the dispatch attempt, so the timer disposes it
                    // whether or not Dispatch throws.
                    httpClients.Add( new HTTPClientTimeout( expiry, httpClient ));
					DBG.v("httpClients count: " + httpClients.Count);
                }

                // Try to dispatch
                // Wrap the response in a CrestronHTTPResponse
                try
                {
                    // The cast requires a request object made by NewRequest; any other
                    // ICrestronClientRequest implementation causes an InvalidCastException here.
                    return new CrestronClientResponseHTTP(httpClient.Dispatch(((CrestronClientRequestHTTP)request).Request));
                }
                catch (HttpException e)
                {
                    CrestronClientResponseHTTP response = null;
                    // The wrapped response stays null when the HttpException carries no response,
                    // and callers of HTTPCrestronException must allow for that.
                    if (e.Response != null) response = new CrestronClientResponseHTTP(e.Response);
                    throw new HTTPCrestronException(response, e);
                }


            }

            public void _debug(string str)
            {

            }

		}
		
		
        // Define a Crestron implementation of the ICrestronClientRequest interface
        protected class CrestronClientRequestHTTP : ICrestronClientRequest
        {

            public readonly HttpClientRequest Request = new HttpClientRequest();
            public UrlParser Url { get { return Request.Url; } set { Request.Url = value; } }
            public string RequestType
            {
                set
                {
                    // The comparison is exact and case-sensitive, so "post", null, or any other
                    // value selects Get.
                    if (value == "POST")
                        Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Post;
                    else if (value == "PUT")
                        Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Put;
                    else if (value == "DELETE")
                        Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Delete;
                    else
                        Request.RequestType = Crestron.SimplSharp.Net.Http.RequestType.Get;
                }
            }
            public byte[] ContentBytes { set { Request.ContentBytes = value; } }
            public string ContentString { set { Request.ContentString = value; } }
            public string ContentType { set { Request.Header.ContentType = value; } }
            public void SetHeaderValue(string key, string value) { Request.Header.SetHeaderValue(key, value); }
            public HttpClient client;

        }

        // Define a Crestron implementation of the ICrestronClientResponse interface
        protected class CrestronClientResponseHTTP : ICrestronClientResponse
        {

            private HttpClientResponse _response;
            public CrestronClientResponseHTTP(HttpClientResponse response)
            {
                _response = response;
            }
            public int Code { get { return _response.Code; } }
            public string FirstHeader { get { return _response.Header.FirstHeader; } }
            public byte[] ContentBytes { get { return _response.ContentBytes; } }
            public string ContentString { get { return _response.ContentString; } }
            /// <summary>
            /// Headers are written into the caller's dictionary by name, so a repeated header name
            /// keeps its last value and any keys already in the dictionary stay there.
            /// </summary>
            public void GetHeaders(Dictionary<string, string> outHeaders) { foreach (HttpHeader header in _response.Header) outHeaders[header.Name] = header.Value; }

        }
	}
}
