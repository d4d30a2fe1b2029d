using Newtonsoft.Json.Linq;

using Crestron.SimplSharp;
using Crestron.SimplSharp.WebScripting;

using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;

namespace Janus.CWS
{
	/// <summary>
	/// Help centralize the HttpCws Server for all Janus extension. Each extension will be able to create a route following this format :
	/// /janus2/slot{X}/{extension_route}
	/// </summary>
	[ComVisible(true)]
	public class JanusCwsServer
	{

		/// <summary>
		/// A single shared instance per process; the getter below creates it lazily without any
		/// lock.
		/// </summary>
		private static JanusCwsServer _jCWS;
		private static HttpCwsServer _api;
		private Dictionary<string, IJanusCws> _registeredRoutes;
		private CCriticalSection _registeredRoutesLocker = new CCriticalSection();

		private string _rootPath
		{
			get
			{
				return string.Format("/janus2/slot{0}", _runningSlot);
			}
		}

		private ushort _runningSlot
		{
			get
			{
				// On an appliance the slot is the program number; on any other platform it is
				// always 1.
				return CrestronEnvironment.DevicePlatform == eDevicePlatform.Appliance ? (ushort)InitialParametersClass.ApplicationNumber : (ushort)1;
			}
		}

		/// <summary>
		/// return an instance of this class
		/// </summary>
		public static JanusCwsServer Get
		{
			get
			{
				if (_jCWS == null)
				{
					_jCWS = new JanusCwsServer();
					_jCWS.initialize();
				}
				return _jCWS;
			}
		}

		public JanusCwsServer()
		{
		}

		/// <summary>
		/// If the server cannot be created, the error is logged and the route table still exists,
		/// so registration goes on working but no request will arrive.
		/// </summary>
		private void initialize()
		{
			_registeredRoutes = new Dictionary<string, IJanusCws>();
			try
			{
				_api = new HttpCwsServer(_rootPath);
				_api.HttpRequestHandler = new JanusHttpCwsRequestHelper(_handleCwsRequest);
				_api.Register();

				CrestronConsole.PrintLine(string.Format("jCWS - Create {0}", _rootPath));
			}
			catch (Exception e)
			{
				CrestronConsole.PrintLine(string.Format("jCWS - Create HttpCwsServer Exception"));
				CrestronConsole.PrintLine(string.Format("{0}", e.ToString()));
			}
		}

		/// <summary>
		/// Attempt to register an object implementing IJanusCws in the route manager.
		/// It will return a concatenated string of the rootPath with the IJanusCws.CwsRoute
		/// if successful, else return null.
		/// </summary>
		/// <param name="instance"></param>
		/// <returns></returns>
		public string RegisterCws(IJanusCws instance)
		{
			try
			{
				_registeredRoutesLocker.Enter();

				// A null instance throws here. An empty route is refused, since it would match
				// every request under the root.
				if (string.IsNullOrEmpty(instance.CwsRoute) || null == _registeredRoutes)
				{
					return null;
				}

				// Routes are keyed by their full path. A duplicate returns null and leaves the
				// first registration in place.
				if (!_registeredRoutes.ContainsKey(_rootPath + instance.CwsRoute))
				{
					_registeredRoutes.Add(_rootPath + instance.CwsRoute, instance);
					return string.Format("{0}{1}", _rootPath, instance.CwsRoute);
				}
				else
				{
					return null;
				}
			}
			finally
			{
				_registeredRoutesLocker.Leave();
			}
		}

		/// <summary>
		/// Attempt to remove an object implementing IJanusCws in the route manager.
		/// It will remove if the path are identical
		/// </summary>
		/// <param name="instance"></param>
		/// <returns></returns>
		public bool RemoveCws(IJanusCws instance)
		{
			try
			{
				_registeredRoutesLocker.Enter();

				if (string.IsNullOrEmpty(instance.CwsRoute) || null == _registeredRoutes)
				{
					return false;
				}

				if (_registeredRoutes.ContainsKey(_rootPath + instance.CwsRoute))
				{
					_registeredRoutes.Remove(_rootPath + instance.CwsRoute);
					return true;
				}
				else
				{
					return false;
				}
			}
			finally
			{
				_registeredRoutesLocker.Leave();
			}
		}

		/// <summary>
		/// Log all registered paths
		/// </summary>
		public void PrintPaths()
		{
			try
			{
				_registeredRoutesLocker.Enter();

				foreach (string path in _registeredRoutes.Keys)
				{
					CrestronConsole.PrintLine(string.Format("Path : {0}", path));
				}
			}
			finally
			{
				_registeredRoutesLocker.Leave();
			}
		}

		/// <summary>
		/// Format a Json object containing an array of all registered paths.
		/// </summary>
		/// <returns>JsonObject
		/// 
		///		{
		///			"paths": [
		///					"/path1",
		///					"/path2",
		///					"/path3"
		///			]
		///		}
		///</returns>
		private JObject getJsonPaths()
		{
			JObject paths = new JObject();

			try
			{
				_registeredRoutesLocker.Enter();

				if (null != _registeredRoutes)
				{
					string[] routes = _registeredRoutes.Keys.ToArray<string>();
					paths["paths"] = JArray.FromObject(routes);
				}

			}
			finally
			{
				_registeredRoutesLocker.Leave();
			}

			return paths;
		}

		/// <summary>
		/// This method handle all request sent to the root path of the cws server created 
		/// when this class is first initialized. It will try to route the request depending 
		/// on the Path in the HttpCwsContext.
		/// </summary>
		/// <example>
		/// http ://192.168.132.10/janus2/slot{X}/{extension_route}/endpoint
		/// </example>
		/// <param name="context"><see cref="HttpCwsContext"/> for the current http request</param>
		private void _handleCwsRequest(HttpCwsContext context)
		{
			KeyValuePair<string, IJanusCws> currentPath;

			try
			{
				_registeredRoutesLocker.Enter();

				// Try to get the handler who's registered for this path; the longest matching route wins
				currentPath = _registeredRoutes.Where(path => context.Request.Path.StartsWith(path.Key)).OrderByDescending(path => path.Key.Length).FirstOrDefault();
			}
			finally
			{
				_registeredRoutesLocker.Leave();
			}

			// If we find the cws handler, forward the HttpCwsContext
			if (!string.IsNullOrEmpty(currentPath.Key) && null != currentPath.Value)
			{
				// The handler runs after the lock is released, so a slow handler does not block
				// registration.
				currentPath.Value.HandleCwsContext(context);
			}
			// Else if the path correspond to the root Janus Cws path, aka http://192.168.xxx.xx/janus2/slot{X}
			else if (context.Request.Path == _rootPath)
			{
				context.Response.StatusCode = 200;
				context.Response.Write(getJsonPaths().ToString(), true);
			}
			//No handler found for this path :(
			else
			{
				context.Response.StatusCode = 404;
				context.Response.Write("{\"message\":\"No handler found\"}", true);
			}
		}

		public class JanusHttpCwsRequestHelper : IHttpCwsHandler
		{
			private Action<HttpCwsContext> _handleRequest;
			
			public JanusHttpCwsRequestHelper(Action<HttpCwsContext> handleRequest)
			{
				_handleRequest = handleRequest;
			}

			/// <summary>
			/// Called by the web server for each request under the root path.
			/// </summary>
			public void ProcessRequest(HttpCwsContext context)
			{
				if (null != _handleRequest)
				{
					_handleRequest(context);
				}
			}
		}
	}
}
