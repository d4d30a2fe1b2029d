/*
 * Wraps a Crestron HttpServer that listens on a port and passes each incoming request either to a
 * raw event handler or to an IServerRequestHandler.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Net;

namespace Janus.Comms
{
	public class HTTPServer
	{
		protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(HTTPServer).FullName);
		private IServerRequestHandler _requestHandler;
		private HttpServer _server;

		public HTTPServer()
		{
			_server = new HttpServer();
		}

		public void Initialise(int portNum, OnHttpRequestHandler handler)
		{
			_server.Port = portNum;
			_server.OnHttpRequest += handler;
			_server.Open();
		}

		private void OnLocalRequestHandler(object sender, OnHttpRequestArgs e)
		{
			_requestHandler.HandleResponse(e);
		}

		/// <summary>
		/// Requests arrive through OnLocalRequestHandler, which hands each one to the handler
		/// stored here.
		/// </summary>
		public void Initialise(int portNum, IServerRequestHandler handler)
		{
			_server.Port = portNum;
			_requestHandler = handler;
			_server.OnHttpRequest += OnLocalRequestHandler;
			_server.Open();
		}

		public void StopListener()
		{
			_server.Close();
		}
	}
}
