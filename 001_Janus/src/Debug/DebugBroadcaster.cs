/*
 * Singleton that sends debug text over UDP to a set of client addresses and exposes an HTTP GET
 * control endpoint. The map from address to UDPServer and the shared destination port are guarded
 * by _clientsLock. Attach and remove create or dispose one server per address, and a port change
 * rebuilds every server on the new port. ProcessRequest dispatches query parameters;
 * consolecommand is forwarded to ConsoleCommand subscribers, who fill in Output, and the results
 * are returned as JSON. ClientData lets the port and address list be captured and later restored.
 */
extern alias Full;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp.WebScripting;
using Crestron.SimplSharpPro.DeviceSupport;
using Full.Newtonsoft.Json;
using Full.Newtonsoft.Json.Linq;
using Janus.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Janus.Debug
{
    /// <summary>
    /// Holds a console command split into words. A handler writes its reply into Output, which the
    /// broadcaster returns to the HTTP caller.
    /// </summary>
    public class DebugConsoleCommand : EventArgs
    {
        public string[] ConsoleCommand { get; set; }

        public string Output { get; set; }

        public DebugConsoleCommand(string[] consoleCommand)
        {
            ConsoleCommand = consoleCommand;
        }
    }

    /// <summary>
    /// Snapshot of the port and the client addresses, used by ClientData to capture and restore
    /// state.
    /// </summary>
    public class DebugBroadcastClients
    {
        public DebugBroadcastClients()
        {
        }

        public int Port { get; set; }

        public List<string> Clients { get; set; }
    }

    public class DebugBroadcaster
    {
        /// <summary>
        /// Created on the first call to Get and reused afterwards.
        /// </summary>
        private static DebugBroadcaster _debugBroadcaster;

        public event EventHandler<DebugConsoleCommand> ConsoleCommand;

        private Dictionary<string, UDPServer> _udpClients = new Dictionary<string, UDPServer>();
        /// <summary>
        /// Destination port shared by every client's UDP server.
        /// </summary>
        private int _port = 8900;
        private Locker _clientsLock = new Locker();

        internal DebugBroadcastClients ClientData
        {
            get
            {
                DebugBroadcastClients data;
                // Copies the keys into a new list under the lock, so the snapshot does not change
                // with later attach or remove calls.
                using (_clientsLock.Acquire("Debug clients"))
                {
                    data = new DebugBroadcastClients
                    {
                        Port = _port,
                        Clients = _udpClients.Keys.ToList()
                    };
                }

                return data;
            }
            set
            {
                // Disposes and clears every current server first. Because the map is then empty,
                // _setBroadcastPort only records the port, and each listed address gets a fresh
                // server on that port through _setUnicastAddress.
                using (_clientsLock.Acquire("Debug clients"))
                {
                    foreach (var pair in _udpClients)
                    {
                        pair.Value.DisableUDPServer();
                        pair.Value.Dispose();
                    }
                    _udpClients.Clear();
                }

                // These calls acquire the lock themselves, so they run after the using block has
                // released it.
                _setBroadcastPort(value.Port);

                foreach (var client in value.Clients)
                {
                    _setUnicastAddress(client, true);
                }
            }
        }

        public static DebugBroadcaster Get()
        {
            if (_debugBroadcaster == null)
            {
                _debugBroadcaster = new DebugBroadcaster();
            }
            return _debugBroadcaster;
        }

        private DebugBroadcaster()
        {
        }

        public void ProcessRequest(HttpCwsContext context)
        {
            string method = context.Request.HttpMethod;
            switch (method)
            {
                case "GET":
                    {
                        JObject response = new JObject();
                        // The status starts at 404 and becomes 200 once any recognised parameter
                        // with a non-empty value is handled. For example, ?port=abc on its own
                        // leaves 404, and the error body is returned.
                        context.Response.StatusCode = 404;

                        foreach (string param_id in context.Request.QueryString)
                        {
                            string param_val = context.Request.QueryString.Get(param_id);
                            if (!String.IsNullOrEmpty(param_val))
                            {
                                // Parameter names are matched case-insensitively through ToLower;
                                // their values are used exactly as given.
                                if (param_id.ToLower() == "consolecommand")
                                {
                                    var output = _sendConsoleCommand(param_val);
                                    object packet;
                                    try
                                    {
                                        // Output that parses as JSON is embedded as structured
                                        // JSON. Otherwise the raw string is used, including an
                                        // empty output, which deserializes to null.
                                        packet = JsonConvert.DeserializeObject(output);
                                        if (packet == null)
                                        {
                                            packet = output;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        packet = output;
                                    }
                                    response.Add(new JProperty("consolecommand", param_val));
                                    response.Add(new JProperty("output", packet));
                                    context.Response.StatusCode = 200;
                                }
                                else if (param_id.ToLower() == "attach")
                                {
                                    _setUnicastAddress(param_val, true);
                                    response.Add(new JProperty("attach", param_val));
                                    context.Response.StatusCode = 200;
                                }
                                else if (param_id.ToLower() == "remove")
                                {
                                    _setUnicastAddress(param_val, false);
                                    response.Add(new JProperty("remove", param_val));
                                    context.Response.StatusCode = 200;
                                }
                                else if (param_id.ToLower() == "port")
                                {
                                    ushort port;
                                    // A non-numeric port, or one above 65535, is skipped without
                                    // changing the status.
                                    if (!ushort.TryParse(param_val, out port))
                                    {
                                        continue;
                                    }
                                    _setBroadcastPort(port);
                                    response.Add(new JProperty("port", port));
                                    context.Response.StatusCode = 200;
                                }
                            }
                        }

                        if (context.Response.StatusCode == 200)
                        {
                            context.Response.Write(response.ToString(), true);
                        }
                        else
                        {
                            response.Add(new JProperty("error", "No valid parameters"));
                            response.Add(new JProperty("available_commands,", new JArray { "consolecommand", "attach", "remove", "port" }));
                            context.Response.Write(response.ToString(), true);
                        }
                        return;
                    }
            }

            // Any method other than GET falls through to 501.
            context.Response.StatusCode = 501;
            context.Response.Write($"{method} method not implemented!", true);
        }

        private string _sendConsoleCommand(string consoleCommand)
        {
            // With no subscriber, or an empty command, an empty string is returned and reported as
            // the output.
            if (ConsoleCommand == null || String.IsNullOrEmpty(consoleCommand))
            {
                return String.Empty;
            }

            // Splits on single spaces, so consecutive spaces give empty entries; for example "a
            // b" becomes ["a", "", "b"].
            string[] splitCommand = consoleCommand.Split(' ');

            DebugConsoleCommand dcc = new DebugConsoleCommand(splitCommand);
            // Handlers run synchronously, and Output is read only after all of them return, so the
            // last handler to set it wins.
            ConsoleCommand(this, dcc);

            return dcc.Output;
        }

        private void _setUnicastAddress(string ipAddress, bool add)
        {
            using (_clientsLock.Acquire("Debug clients"))
            {
                try
                {
                    if (add)
                    {
                        // Attaching an address that already exists does nothing, and removing one
                        // that is absent does nothing.
                        if (!_udpClients.ContainsKey(ipAddress))
                        {
                            UDPServer udpServer = new UDPServer(ipAddress, _port, 10000);
                            udpServer.EnableUDPServer();
                            _udpClients.Add(ipAddress, udpServer);
                        }
                    }
                    else
                    {
                        if (_udpClients.ContainsKey(ipAddress))
                        {
                            _udpClients[ipAddress].DisableUDPServer();
                            _udpClients[ipAddress].Dispose();
                            _udpClients.Remove(ipAddress);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged to the console and swallowed; the HTTP handler still
                    // reports 200 for the request.
                    CrestronConsole.PrintLine($"_setUnicastAddress : Exception - {ex.ToString()}");
                }
            }
        }


        private void _setBroadcastPort(int port)
        {
            _port = port;
            using (_clientsLock.Acquire("Debug clients"))
            {
                try
                {
                    // Builds a replacement map in which each address gets a new server on the new
                    // port after its old one is disposed. The new map replaces _udpClients only if
                    // the whole loop completes.
                    Dictionary<string, UDPServer> newUdpClients = new Dictionary<string, UDPServer>(_udpClients.Count);
                    foreach (var pair in _udpClients)
                    {
                        pair.Value.DisableUDPServer();
                        pair.Value.Dispose();
                        newUdpClients[pair.Key] = new UDPServer(pair.Key, _port, 30000);
                        newUdpClients[pair.Key].EnableUDPServer();
                    }

                    _udpClients = newUdpClients;
                }
                catch (Exception ex)
                {
                    CrestronConsole.PrintLine($"_setBroadcastPort : Exception - {ex.ToString()}");
                }
            }
        }

        public void Send(string msg)
        {
            // Sending while holding the lock keeps the map from changing during iteration.
            using (_clientsLock.Acquire("Debug clients"))
            {
                // ASCII encoding turns any non-ASCII character into '?'.
                byte[] bytes = Encoding.ASCII.GetBytes(msg);
                foreach (var pair in _udpClients)
                {
                    try
                    {
                        // Each send has its own try block, so one failing client does not stop
                        // delivery to the others.
                        pair.Value.SendData(bytes, bytes.Length);
                    }
                    catch (Exception ex)
                    {
                        CrestronConsole.PrintLine($"Send : Exception - {ex.ToString()}");
                    }
                }
            }
        }
    }
}
