/*
 * Wraps one HTTP request for dispatch through a Crestron HTTP client. The constructor copies the
 * URL, method, body, credentials and headers from an HTTPReq onto a new client request, and Send
 * dispatches it and wraps the reply in an HTTPCrestronResponse. HTTPCrestronException carries a
 * response together with the failure behind it, so Send can still return that response. The
 * _completed flag is set by both Send and Abort, so any later Send throws "Request aborted".
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;

namespace Janus.Comms
{
    internal class HTTPCrestronException : System.Exception
    {
        public ICrestronClientResponse Response
        {
            get;
            private set;
        }

        /// <summary>
        /// The message is taken from innerException, so innerException must not be null.
        /// </summary>
        public HTTPCrestronException(ICrestronClientResponse response, Exception innerException)
            : base(innerException.Message, innerException)
        {
            Response = response;
        }
    }

	public abstract class HTTPCommsRequest
	{
		public readonly HTTPReq Request;

		public abstract HTTPCommsResponse Send(int timeout);
		
		public abstract void Abort();

		public HTTPCommsRequest(HTTPReq request)
		{
			Request = request;
		}
    }
    
    // This implements HTTPCommsRequest using the Crestron HttpClient
    internal class HTTPCrestronRequest : HTTPCommsRequest
	{
		private HTTPClientBase _owner;
        private ICrestronClient _client;
        private ICrestronClientRequest _request;

        private bool _completed;

		public HTTPCrestronRequest(HTTPClientBase owner, string username, string password, ICrestronClient client, HTTPReq request)
			: base(request)
		{
			_owner = owner;

			_client = client;
			client.TimeoutEnabled = true; // this is disabled by default, so enable immediately

			_request = client.NewRequest();

			_request.Url = new UrlParser(request.Url);
			_owner.Debug.d("HTTPCrestronRequest - Parsed URL = " + _request.Url);

            _request.RequestType = request.Method;

            // Bytes wins over Body when both are set; with neither set, no content is attached.
            if (request.Bytes != null)
            {
                _request.ContentBytes = request.Bytes;
            }
            else if (request.Body != null)
            {
                _request.ContentString = request.Body;
            }

			// Client credentials are used only when both are given and the request has no
			// Authorization header of its own, so an explicit header takes precedence.
			if (username != null && password != null && !request.Headers.ContainsKey("Authorization"))
			{
				_client.UserName = username;
				_client.Password = password;
			}
			else
			{
				// Clear first, since may have changed
				_client.UserName = null;
				_client.Password = null;
			}
			
			_owner.Debug.d("Request headers:");
			
			foreach (KeyValuePair<string, string> header in request.Headers)
			{
                // The Authorization value is masked in the log.
                _owner.Debug.d("Adding header: " + header.Key + ": " + (header.Key == "Authorization" ? "****" : header.Value));

				// Special handling for some standard headers:
				
				if (header.Key == "User-Agent")
				{
					_client.UserAgent = header.Value;
				}
				else if (header.Key == "Content-Type")
				{
					_request.ContentType = header.Value;
				}
				else if (header.Key == "KeepAlive")
				{
					// Only the exact lowercase value "true" turns keep-alive on.
					_client.KeepAlive = header.Value == "true";
				}
				else if (header.Key == "Accept")
				{
					_client.Accept = header.Value;
				}
				
				// Every header is also set on the request itself, including the four that were
				// just copied to client or request properties.
				_request.SetHeaderValue(header.Key, header.Value);
            }
		}
		
        public override HTTPCommsResponse Send(int timeout)
		{
			if (_completed)
			{
				throw new HTTPCommsException(null, new System.Exception("Request aborted"));
			}

            ICrestronClientResponse response;

            try
            {
			    // NOTE: the Crestron API has a minimum as well as a maximum, timeout is in seconds
			    int usetimeout = timeout > 0 ? timeout > 500 ? (timeout + 500) / 1000 : 1 : 60;
			    // Milliseconds become whole seconds, rounded to nearest. For example, 0 or a
			    // negative value gives 60, 300 gives 1, 1499 gives 1, 1500 gives 2 and 3000 gives
			    // 3.
			    _client.Timeout = usetimeout;

                _owner.Debug.d("HTTPCommsCrestron dispatching " + _request.Url + " with timeout " + timeout + " (" + usetimeout + ")");
                response = _client.Dispatch(_request, Request);
            }
            catch (HTTPCrestronException ex)
            {
                // Only HTTPCrestronException is caught. If it carries a response, the error is
                // logged and that response is still returned; otherwise the inner cause is
                // rethrown as HTTPCommsException.
                response = ex.Response;
                if (response == null)
                {
                    throw new HTTPCommsException(null, ex.InnerException);
                }

                Janus.Debug.Debug.LogException(ex);
            }
            finally
            {
                // This runs even when the dispatch throws, so a request can be sent only once.
                _completed = true;
            }

            return new HTTPCrestronResponse(_owner, this, response);
		}
		
		public override void Abort()
		{
			_owner.Debug.d("HTTPCrestronRequest.Abort " + Request.Method + " " + Request.Url);

            // The flag is set before the client abort, so a Send that follows fails at once.
            _completed = true;
			_client.Abort(Request);
		}
	}
}
