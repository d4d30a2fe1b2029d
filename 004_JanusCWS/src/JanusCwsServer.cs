/*
 * Runs one HttpCwsServer per program slot at /janus/slotN and dispatches its requests to handlers
 * registered by route. The lazily created singleton from Get builds the route table and registers
 * the CWS server. Incoming requests pass through the nested helper into _handleCwsRequest, which
 * picks the longest registered prefix. Registration, removal, listing and lookup all share one
 * critical section around the route dictionary. A request for the bare root returns the registered
 * paths as JSON, and anything unmatched gets a 404.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp.WebScripting;
using Newtonsoft.Json.Linq;

namespace Janus.CWS
{
    public class JanusCwsServer
    {
        /// <summary>
        /// Stores the instance under root plus its route and returns that full path, or null when
        /// the route is empty or already taken, so a second handler with the same route is not
        /// stored. For example, route "/lights" in slot 1 gives "/janus/slot1/lights".
        /// </summary>
        public string RegisterCws(IJanusCws instance)
        {
			try
			{
				_registeredRoutesLocker.Enter();
	            if (string.IsNullOrEmpty(instance.CwsRoute) || _registeredRoutes == null)
	                return null;
	
	            if (!_registeredRoutes.ContainsKey(_rootPath + instance.CwsRoute))
	            {
	                _registeredRoutes.Add(_rootPath + instance.CwsRoute, instance);
	                return string.Format("{0}{1}", _rootPath, instance.CwsRoute);
	            }
	
	            return null;
			}
			finally
			{
	            _registeredRoutesLocker.Leave();
			}
        }

        /// <summary>
        /// Removes by the instance's route alone, so it drops whichever handler holds that path,
        /// not necessarily this instance.
        /// </summary>
        public bool RemoveCws(IJanusCws instance)
        {
			try
			{
				_registeredRoutesLocker.Enter();
	            if (string.IsNullOrEmpty(instance.CwsRoute) || _registeredRoutes == null)
	                return false;
	
	            if (_registeredRoutes.ContainsKey(_rootPath + instance.CwsRoute))
	            {
	                _registeredRoutes.Remove(_rootPath + instance.CwsRoute);
	                return true;
	            }
	
	            return false;
			}
			finally
			{
	            _registeredRoutesLocker.Leave();
			}
        }

        public void PrintPaths()
        {
			try
			{
	            _registeredRoutesLocker.Enter();
	            foreach (var key in _registeredRoutes.Keys)
	            {
	                CrestronConsole.PrintLine("Path : {0}", key);
	            }
			}
			finally
			{
	            _registeredRoutesLocker.Leave();
			}
        }
        #region Private Methods

        /// <summary>
        /// Snapshots the keys inside the lock; with no table, it returns an empty object without a
        /// paths entry.
        /// </summary>
        private JObject getJsonPaths()
        {
            var jObj = new JObject();
			try
			{
	            _registeredRoutesLocker.Enter();
	            if (_registeredRoutes != null)
	            {
	                var keyArray = _registeredRoutes.Keys.ToArray();
	                jObj["paths"] = JArray.FromObject(keyArray);
	            }
			}
			finally
			{
	            _registeredRoutesLocker.Leave();
			}
			
            return jObj;
        }

        private void _handleCwsRequest(HttpCwsContext context)
        {
            KeyValuePair<string, IJanusCws> gotPath;
			try
			{
				_registeredRoutesLocker.Enter();
                // Matching is by prefix and the longest matching route wins, so "/janus/slot1/ab"
                // goes to its own route even when "/janus/slot1/a" is registered too.
                gotPath = _registeredRoutes.Where(path => context.Request.Path.StartsWith(path.Key)).OrderByDescending(path => path.Key.Length).FirstOrDefault();
			}
			finally
			{
	            _registeredRoutesLocker.Leave();
			}
            // A default pair has a null Key, so this test separates no match from a match.
            if (!string.IsNullOrEmpty(gotPath.Key) && gotPath.Value != null)
                gotPath.Value.HandleCwsContext(context);

            else
            {
                // Only the exact root path lists routes; any other unmatched path gets a 404.
                if (context.Request.Path == _rootPath)
                {
                    context.Response.StatusCode = 200;
                    context.Response.Write(getJsonPaths().ToString(), true);
                }
                else
                {
                    context.Response.StatusCode = 404;
                    context.Response.Write("{\"message\":\"No handler found\"}", true);
                }
            }
        }



        #endregion

        #region Singletons
        private static JanusCwsServer _jCWS;
        public static JanusCwsServer Get
        {
            get
            {
                // initialize runs right after construction, so the route table exists before any
                // registration.
                if (_jCWS == null)
                {
                    _jCWS = new JanusCwsServer();
                    _jCWS.initialize();
                }
                return _jCWS;
            }
        }
        #endregion

        #region Constructors

        void initialize()
        {
            _registeredRoutes = new Dictionary<string, IJanusCws>();

            try
            {
                // If creating or registering the server throws, the error is only printed, and the
                // route table still exists, so registration still succeeds.
                _api = new HttpCwsServer(_rootPath);
                _api.HttpRequestHandler = new JanusHttpCwsRequestHelper(_handleCwsRequest);
                _api.Register();
                CrestronConsole.PrintLine("jCWS - Create {0}", _rootPath);
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("jCWS - Create HttpCwsServer Exception");
                CrestronConsole.PrintLine("{0}",e.ToString());
            }

        }
        #endregion

        #region Local Variables

        private static HttpCwsServer _api;
        private CCriticalSection _registeredRoutesLocker = new CCriticalSection();
        #endregion

        #region Private Properties

        private string _rootPath
        {
            // Recomputed on each read from _runningSlot; for example, slot 3 gives "/janus/slot3".
            get { return string.Format("/janus/slot{0}",_runningSlot); }
        }


        private ushort _runningSlot
        {
            get
            {
                // On an appliance the program's application number picks the slot; on other
                // platforms it is fixed at 1.
                if (CrestronEnvironment.DevicePlatform == eDevicePlatform.Appliance)
                    return (ushort)InitialParametersClass.ApplicationNumber;
                else
                    return 1;
            }
        }
        #endregion

        #region Private Members

        private Dictionary<string, IJanusCws> _registeredRoutes;
        #endregion

        /// <summary>
        /// Adapts a delegate to IHttpCwsHandler so the server can route requests into the
        /// singleton's private handler.
        /// </summary>
        public class JanusHttpCwsRequestHelper : IHttpCwsHandler
        {

            private Action<HttpCwsContext> _handleRequest;

            public JanusHttpCwsRequestHelper(Action<HttpCwsContext> handleRequest)
            {
                _handleRequest = handleRequest;
            }

            public void ProcessRequest(HttpCwsContext context)
            {
                if (_handleRequest != null)
                    _handleRequest(context);
            }
        }
    }
}
