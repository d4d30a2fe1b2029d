/*
 * Sends debug text as UDP datagrams to a set of attached addresses and offers a small HTTP
 * interface for managing them. ProcessRequest turns query parameters into actions. The
 * consolecommand key raises ConsoleCommand with the command split into words. The attach and
 * remove keys create or tear down one UDPServer per address, and port moves every attached server
 * to a new port. Send pushes one ASCII message to all attached addresses. One shared instance is
 * reached through Get, and every method that touches the address dictionary holds _clientsLock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp.WebScripting;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Janus.Debug
{
	[ComVisible(true)] public class DebugBroadcaster
	{
		static private DebugBroadcaster _debugBroadcaster;

		public event EventHandler<DebugConsoleCommand> ConsoleCommand;

		static public DebugBroadcaster Get()
		{
			// Created on first use; the constructor is private, so Get is the only way to obtain
			// an instance.
			if(_debugBroadcaster == null)
			{
				_debugBroadcaster = new DebugBroadcaster();
			}
			return _debugBroadcaster;
		}
	
		
		/// <summary>
		/// Keyed by the address string exactly as given in the request.
		/// </summary>
		private Dictionary<string, UDPServer> _udpClients = new Dictionary<string, UDPServer>();
		private int _port = 8900;
		private Janus.Utils.Locker _clientsLock = new Janus.Utils.Locker();

		private DebugBroadcaster()
		{
		}
		
		public void ProcessRequest(HttpCwsContext context)
		{

			var method = context.Request.HttpMethod;
			
			switch(method)
			{
				case "GET":
					JObject responce = new JObject();
					// Starts as 404 and becomes 200 once any recognised key with a non-empty value
					// is handled, so a request succeeds if any one of its keys is valid.
					context.Response.StatusCode = 404;
					foreach (string key in context.Request.QueryString)
					{					
						string value = context.Request.QueryString.Get(key);
						
						if(!String.IsNullOrEmpty(value))
						{
						
							// Keys match case-insensitively; unknown keys and empty values are
							// ignored. An attach handled before a port key in the same request is
							// created on the old port, then rebuilt on the new one by
							// _setBroadcastPort.
							if(key.ToLower()=="consolecommand")
							{
								_sendConsoleCommand(value);
								responce.Add(new JProperty("consolecommand", value));
								context.Response.StatusCode = 200;
							}
							else if(key.ToLower()=="attach")
							{
								_setUnicastAddress(value, true);
								responce.Add(new JProperty("attach", value));
								context.Response.StatusCode = 200;
							}
							
							else if(key.ToLower()=="remove")
							{
								_setUnicastAddress(value, false);
								responce.Add(new JProperty("remove", value));
								context.Response.StatusCode = 200;
							}
							else if(key.ToLower()=="port")
							{
								ushort port;
								// A non-numeric or out-of-range value (for example "70000") is
								// skipped without marking success.
								if(!ushort.TryParse(value, out port))
								{
									continue;
								}
								_setBroadcastPort(port);
								responce.Add(new JProperty("port", port));
								context.Response.StatusCode = 200;
							}
						}
					}
					
					if(context.Response.StatusCode == 200)
					{
						context.Response.Write(responce.ToString(), true);
					}
					else
					{
						responce.Add(new JProperty("error", "No valid parameters"));
						responce.Add(new JProperty("avalible_commands,", new JArray("consolecommand", "attach", "remove", "port")));
						context.Response.Write(responce.ToString(), true);
					}
				break;							
				
				default:
					context.Response.StatusCode = 501;
					context.Response.Write(String.Format("{0} method not implemented!", method), true);
				break;
			}
		}
		
		private void _sendConsoleCommand(string consoleCommand)
		{
			if(ConsoleCommand!=null  && !String.IsNullOrEmpty(consoleCommand) )
			{
				// Splits on single spaces, so "set  level" gives three chunks, the middle one
				// empty.
				string[] chunks = consoleCommand.Split(' ');
				ConsoleCommand(this, new DebugConsoleCommand(chunks));
			}
		}
		
		private void _setUnicastAddress(string ipAddress, bool add)
		{
			using (_clientsLock.Acquire())
			{
				try
				{	
					if (add)
					{
						// Attaching an address already present does nothing, and removing an
						// unknown one likewise. Exceptions are printed to the console and not
						// rethrown.
						if(!_udpClients.ContainsKey(ipAddress))
						{				
							UDPServer  myUDPserver = new UDPServer(ipAddress, _port, 10000);
							myUDPserver.EnableUDPServer();
							
							_udpClients.Add(ipAddress, myUDPserver);
						}
						
					}
					else
					{
						if(_udpClients.ContainsKey(ipAddress))
						{
							_udpClients[ipAddress].DisableUDPServer();
							_udpClients[ipAddress].Dispose();
							_udpClients.Remove(ipAddress);
						}
					}
				}
				catch(Exception ex)
				{
					CrestronConsole.PrintLine(String.Format("_setUnicastAddress : Exception - {0}",ex.ToString()));
				}
			}
		}
		
		private void _setBroadcastPort(int port)
		{
			// Stored before the lock is taken, so later attaches use the new port even if
			// rebuilding the existing servers fails.
			_port = port;
			
			using (_clientsLock.Acquire())
			{
				try
				{	
					// Iterates a copy of the keys, because assigning to _udpClients[key] while
					// enumerating the dictionary itself would throw.
					foreach (string key in new List<string>(_udpClients.Keys))
					{
						_udpClients[key].DisableUDPServer();
						_udpClients[key].Dispose();
						_udpClients[key] = new UDPServer(key, _port, 30000);
						_udpClients[key].EnableUDPServer();
					}
				}
				catch(Exception ex)
				{
					CrestronConsole.PrintLine(String.Format("_setBroadcastPort : Exception - {0}",ex.ToString()));
				}
			}
		}

		public void Send(string msg)
		{
			using (_clientsLock.Acquire())
			{
				byte[] txData = Encoding.ASCII.GetBytes(msg);
				
				foreach (var item in _udpClients)
				{
					// Each address is tried on its own, so one failing send does not stop the
					// others.
					try
					{
						item.Value.SendData(txData, txData.Length);
					}
					catch (Exception e)
					{
						CrestronConsole.PrintLine(String.Format("Send : Exception - {0}", e.ToString()));
					}
				}
			}
		}
	}
}
