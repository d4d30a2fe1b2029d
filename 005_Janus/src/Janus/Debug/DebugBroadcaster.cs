/*
 * Sends debug text over UDP to a set of client addresses and offers an HTTP GET endpoint that
 * manages those clients and runs console commands. The shared instance returned by Get keeps one
 * UDPServer per address, all on the same port, in a dictionary guarded by _clientsLock.
 * ProcessRequest reads the query string and either calls _setUnicastAddress or _setBroadcastPort,
 * or raises ConsoleCommand, whose handler fills in Output for the JSON reply. Send writes each
 * message to every registered client, and ClientData lets the port and client list be captured and
 * restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp.WebScripting;
using Janus.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Janus.Debug
{
    /// <summary>
    /// Event data for one console command: a handler reads ConsoleCommand and writes its reply into
    /// Output, which the caller reads after the event returns.
    /// </summary>
    public class DebugConsoleCommand : EventArgs
    {
        /// <summary>
        /// Split string of console command and args
        /// </summary>
        public string[] ConsoleCommand { get; set; }

        /// <summary>
        /// Console output
        /// </summary>
        public string Output { get; set; }

        public DebugConsoleCommand(string[] consoleCommand)
        {
            ConsoleCommand = consoleCommand;
        }
    }

    /// <summary>
    /// Plain snapshot of the port and client addresses, produced and consumed by ClientData.
    /// </summary>
    public class DebugBroadcastClients
    {
        public DebugBroadcastClients() { }

        public int Port { get; set; }
        public List<string> Clients { get; set; }
    }

    /// <summary>
    /// Sends debug information to a UDP server
    /// </summary>
    public class DebugBroadcaster : IDisposable
    {
        private static DebugBroadcaster _debugBroadcaster;

        public event EventHandler<DebugConsoleCommand> ConsoleCommand;

        internal DebugBroadcastClients ClientData
        {
            get
            {
                // The port and a fresh list of addresses are copied under the lock, so the
                // snapshot does not change with later edits.
                var data = new DebugBroadcastClients();
                using (_clientsLock.Acquire())
                {
                    data.Port = _port;
                    data.Clients = _udpClients.Keys.ToList();
                }
                return data;
            }
            set
            {
                using (_clientsLock.Acquire())
                {
                    // Every existing server is shut down and dropped first, so the restored list
                    // fully replaces the current one.
                    foreach (var item in _udpClients)
                    {
                        item.Value.DisableUDPServer();
                        item.Value.Dispose();
                    }

                    _udpClients.Clear();
                }

                // The port is set before clients are re-added so their new servers are created on
                // it; with the dictionary now empty, this only stores the port.
                _setBroadcastPort(value.Port);
                foreach(var client in value.Clients)
                {
                    _setUnicastAddress(client, true);
                }
            }
        }

        public static DebugBroadcaster Get()
        {
            // Creates the instance on the first call and returns that same instance afterwards.
            if (_debugBroadcaster == null)
            {
                _debugBroadcaster = new DebugBroadcaster();
            }
            return _debugBroadcaster;
        }

        private Dictionary<string, UDPServer> _udpClients = new Dictionary<string, UDPServer>();
        /// <summary>
        /// Port shared by every client server; a newly added client uses its current value.
        /// </summary>
        private int _port = 8900;
        private Locker _clientsLock = new Locker("DebugClients");

        private DebugBroadcaster()
        {
        }

        public void Dispose()
        {
            // Disposes the lock and clears the reference, so a second call does nothing.
            if (_clientsLock != null)
            {
                _clientsLock.Dispose();
                _clientsLock = null;
            }
        }

        public void ProcessRequest(HttpCwsContext context)
        {
            string method = context.Request.HttpMethod;

            if (method == "GET")
            {
                var jsonData = new JObject();

                // StatusCode starts at 404 and acts as a flag: any recognised parameter sets it to
                // 200, which chooses between the result and the help reply below.
                context.Response.StatusCode = 404;

                // Every query key is handled in order, so one request can both add a client and
                // change the port; keys match case-insensitively and empty values are skipped.
                foreach (string key in context.Request.QueryString)
                {
                    string value = context.Request.QueryString.Get(key);

                    if (string.IsNullOrEmpty(value))
                        continue;

                    if (key.ToLower() == "consolecommand")
                    {
                        // For example, consolecommand=status all reaches the handler as the array
                        // ["status", "all"].
                        string output = _sendConsoleCommand(value);
                        object outputObject;
                        // Output that parses as JSON is embedded as structured data; output that
                        // fails to parse, or parses to null, is embedded as the plain string.
                        try
                        {
                            outputObject = JsonConvert.DeserializeObject(output);
                            if (outputObject == null)
                                outputObject = output;
                        }
                        catch(Exception)
                        {
                            outputObject = output;
                        }

                        jsonData.Add(new JProperty("consolecommand", value));
                        jsonData.Add(new JProperty("output", outputObject));
                        context.Response.StatusCode = 200;
                    }
                    else if (key.ToLower() == "attach")
                    {
                        _setUnicastAddress(value, true);
                        jsonData.Add(new JProperty("attach", value));
                        context.Response.StatusCode = 200;
                    }
                    else if (key.ToLower() == "remove")
                    {
                        _setUnicastAddress(value, false);
                        jsonData.Add(new JProperty("remove", value));
                        context.Response.StatusCode = 200;
                    }
                    else if(key.ToLower() == "port")
                    {
                        ushort port;
                        // Values that are not a whole number from 0 to 65535 are skipped without
                        // marking the request as handled.
                        if (!ushort.TryParse(value, out port))
                            continue;
                        _setBroadcastPort(port);
                        jsonData.Add(new JProperty("port", port));
                        context.Response.StatusCode = 200;
                    }
                }

                if(context.Response.StatusCode == 200)
                {
                    context.Response.Write(jsonData.ToString(), true);
                    return;
                }

                jsonData.Add(new JProperty("error", "No valid parameters"));
                jsonData.Add(new JProperty("available_commands,", new JArray { "consolecommand", "attach", "remove", "port" }));

                context.Response.Write(jsonData.ToString(), true);
            }
            else
            {
                // Any method other than GET gets 501 with a plain-text message.
                context.Response.StatusCode = 501;
                context.Response.Write(string.Format("{0} method not implemented!", method), true);
            }
        }

        private string _sendConsoleCommand(string consoleCommand)
        {
            // With no subscriber or an empty command, returns an empty string without raising the
            // event.
            if (ConsoleCommand == null || string.IsNullOrEmpty(consoleCommand))
                return String.Empty;

            var debugConsoleCommand = new DebugConsoleCommand(consoleCommand.Split(' '));
            ConsoleCommand(this, debugConsoleCommand);

            // Several subscribers share one argument object, so the last handler to set Output
            // wins; if none sets it, the result is null.
            return debugConsoleCommand.Output;
        }

        private void _setUnicastAddress(string ipAddress, bool add)
        {
            using (_clientsLock.Acquire())
            {
                try
                {
                    if (add)
                    {
                        // Adding an address already present is ignored, as is removing an unknown
                        // one; exceptions are printed to the console instead of being thrown.
                        if (!_udpClients.ContainsKey(ipAddress))
                        {
                            var server = new UDPServer(ipAddress, _port, 10000);
                            server.EnableUDPServer();
                            _udpClients.Add(ipAddress, server);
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
                catch (Exception e)
                {
                    CrestronConsole.PrintLine(string.Format("_setUnicastAddress : Exception - {0}", e.ToString()));
                }
            }
        }

        private void _setBroadcastPort(int port)
        {
            // _port is updated before the rebuild, so it holds the new value even if rebuilding
            // fails.
            _port = port;
            using (_clientsLock.Acquire())
            {
                try
                {
                    // Each server is shut down and recreated on the new port under the same
                    // address, and the new dictionary replaces the old one only after every entry
                    // is rebuilt.
                    var newDictionary = new Dictionary<string, UDPServer>(_udpClients.Count);
                    foreach (var udpClient in _udpClients)
                    {
                        udpClient.Value.DisableUDPServer();
                        udpClient.Value.Dispose();
                        newDictionary[udpClient.Key] = new UDPServer(udpClient.Key, _port, 30000);
                        newDictionary[udpClient.Key].EnableUDPServer();
                    }
                    _udpClients = newDictionary;
                }
                catch (Exception e)
                {
                    CrestronConsole.PrintLine(string.Format("_setBroadcastPort : Exception - {0}", e.ToString()));
                }
            }
        }

        public void Send(string msg)
        {
            // The lock is held for the whole loop, so clients cannot be added, removed or rebuilt
            // during a send.
            using (_clientsLock.Acquire())
            {
                // ASCII encoding turns any non-ASCII character into '?'.
                byte[] bytes = Encoding.ASCII.GetBytes(msg);
                foreach (var udpClient in _udpClients)
                {
                    // Errors are caught per client, so one failing address does not stop delivery
                    // to the rest.
                    try
                    {
                        udpClient.Value.SendData(bytes, bytes.Length);
                    }
                    catch (Exception e)
                    {
                        CrestronConsole.PrintLine(string.Format("Send : Exception - {0}", e.ToString()));
                    }
                }
            }
        }
    }
}
