// Stand-in for the Crestron SDK (Crestron.SimplSharp.WebScripting): the processor's web server (CWS)
// on HttpListener at 127.0.0.1, port from JANUS_CWS_PORT (default 8080). Not the vendor's code.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;

namespace Crestron.SimplSharp.WebScripting
{
	public interface IHttpCwsHandler
	{
		void ProcessRequest(HttpCwsContext context);
	}

	public class HttpCwsRequest
	{
		public string HttpMethod { get; internal set; }
		public string Path { get; internal set; }
		public NameValueCollection QueryString { get; internal set; }
	}

	public class HttpCwsResponse
	{
		internal readonly StringBuilder Body = new StringBuilder();
		public int StatusCode { get; set; } = 200;
		/// <summary>
		/// Only buffers the text and ignores endOfResponse, and the body goes out in one piece
		/// after ProcessRequest returns. The SDK ends the response on a write with endOfResponse
		/// set.
		/// </summary>
		public void Write(string body, bool endOfResponse) { Body.Append(body); }
	}

	public class HttpCwsContext
	{
		public HttpCwsRequest Request { get; private set; }
		public HttpCwsResponse Response { get; private set; }
		public HttpCwsContext(string method, string path, NameValueCollection query)
		{
			Request = new HttpCwsRequest { HttpMethod = method, Path = path, QueryString = query };
			Response = new HttpCwsResponse();
		}
	}

	/// <summary>Serves every request whose path starts with its path to its handler.</summary>
	public class HttpCwsServer
	{
		private static HttpListener _listener;
		private static readonly Dictionary<string, HttpCwsServer> _servers = new Dictionary<string, HttpCwsServer>();
		private readonly string _path;

		public IHttpCwsHandler HttpRequestHandler { get; set; }

		public static int Port { get { int p; return int.TryParse(Environment.GetEnvironmentVariable("JANUS_CWS_PORT"), out p) ? p : 8080; } }

		public HttpCwsServer(string path) { _path = path.TrimEnd('/'); }

		public bool Register()
		{
			lock (_servers)
			{
				_servers[_path] = this;
				if (_listener != null) return true;
				_listener = new HttpListener();
				_listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
				_listener.Start();
				_listener.BeginGetContext(OnContext, _listener);
			}
			return true;
		}

		private static void OnContext(IAsyncResult ar)
		{
			var listener = (HttpListener)ar.AsyncState;
			HttpListenerContext http;
			try { http = listener.EndGetContext(ar); listener.BeginGetContext(OnContext, listener); }
			catch (Exception) { return; }
			var path = http.Request.Url.AbsolutePath;
			HttpCwsServer server;
			lock (_servers)
				server = _servers.Values.FirstOrDefault(s => path == s._path || path.StartsWith(s._path + "/"));
			var context = new HttpCwsContext(http.Request.HttpMethod, path, http.Request.QueryString);
			try
			{
				if (server == null || server.HttpRequestHandler == null) context.Response.StatusCode = 404;
				else server.HttpRequestHandler.ProcessRequest(context);
			}
			catch (Exception e) { context.Response.StatusCode = 500; context.Response.Write(e.Message, true); }
			var bytes = Encoding.UTF8.GetBytes(context.Response.Body.ToString());
			http.Response.StatusCode = context.Response.StatusCode;
			http.Response.OutputStream.Write(bytes, 0, bytes.Length);
			http.Response.Close();
		}
	}
}
