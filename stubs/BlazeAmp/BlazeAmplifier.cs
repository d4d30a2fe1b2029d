// Stand-in for the Blaze PowerZone amplifier (a device not on this machine), used by the example and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BlazeAmp
{
    /// <summary>
    /// Line-based TCP server on 127.0.0.1 that answers like the amplifier. Each command line gets
    /// zero or more "+REGISTER value" lines followed by "*COMMAND" (the command echoed), or a single
    /// "#text" error line. Every reply is built from the register table, never canned.
    /// Values that are not numbers go out in double quotes, e.g. +SYSTEM.STATUS.STATE "ON".
    /// </summary>
    public class BlazeAmplifier
    {
        public const int ZoneCount = 8;
        public const int MixCount = 2;

        private static readonly Encoding WireEncoding = Encoding.Latin1;

        private readonly object _lock = new object();
        private readonly SortedDictionary<string, string> _registers = new SortedDictionary<string, string>(StringComparer.Ordinal);
        private readonly List<Client> _clients = new List<Client>();
        private TcpListener _listener;
        private int _nextClientId;

        public bool Dante { get; private set; }
        public int AnalogInputs { get; private set; }

        /// <summary>The port being listened on, known once Start has returned.</summary>
        public int Port { get; private set; }

        /// <summary>Every command line received from any client, in order. Lock on the list itself to read it.</summary>
        public List<string> Received { get; } = new List<string>();

        /// <summary>Called with "[client] &lt; line" for each line received and "[client] &gt; line" for each line sent.</summary>
        public Action<string> Log { get; set; }

        public BlazeAmplifier(bool dante = true, int analogInputs = 8)
        {
            if (analogInputs != 4 && analogInputs != 8)
            {
                throw new ArgumentException("analogInputs must be 4 or 8", "analogInputs");
            }
            Dante = dante;
            AnalogInputs = analogInputs;

            _registers["ZONE.COUNT"] = ZoneCount.ToString();
            _registers["MIX.COUNT"] = MixCount.ToString();
            _registers["SYSTEM.STATUS.STATE"] = "STANDBY";
            _registers["SETUP.SYSTEM.LOCATING"] = "0";
            for (int z = 0; z < ZoneCount; z++)
            {
                string zone = "ZONE-" + (char)('A' + z);
                _registers[zone + ".GAIN"] = "-40";
                _registers[zone + ".MUTE"] = "0";
                _registers[zone + ".PRIMARY_SRC"] = "0";
                _registers[zone + ".DUCK.MODE"] = "OFF";
                _registers[zone + ".DYN.SIGNAL"] = "-60";
                if (z % 2 == 0) _registers[zone + ".STEREO"] = "0";   // A, C, E, G carry the pair flag
            }
            foreach (int ch in InputChannels)
            {
                string input = "IN-" + ch;
                _registers[input + ".NAME"] = ch < 200 ? "Analog " + (ch - 99) : ch < 300 ? "S/PDIF" : "Dante " + (ch - 299);
                _registers[input + ".DYN.SIGNAL"] = "-60";
                _registers[input + ".DYN.CLIP"] = "0";
                if (ch < 200 && ch % 2 == 0) _registers[input + ".STEREO"] = "0";   // 100, 102... carry the pair flag
                for (int m = 1; m <= MixCount; m++) _registers["MIX-" + m + ".GAIN-" + ch] = "-144";
            }
        }

        /// <summary>Analog 100.., S/PDIF 200, then Dante 300..303 when fitted.</summary>
        public IEnumerable<int> InputChannels
        {
            get
            {
                for (int i = 0; i < AnalogInputs; i++) yield return 100 + i;
                yield return 200;
                if (Dante) for (int i = 0; i < 4; i++) yield return 300 + i;
            }
        }

        public int ClientCount { get { lock (_lock) return _clients.Count; } }

        public void Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            lock (_lock)
            {
                if (_listener != null) throw new InvalidOperationException("Already started");
                _listener = listener;
            }
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var thread = new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "BlazeAmp accept" };
            thread.Start();
        }

        public void Stop()
        {
            TcpListener listener;
            List<Client> clients;
            lock (_lock)
            {
                listener = _listener;
                _listener = null;
                clients = _clients.ToList();
            }
            if (listener != null) listener.Stop();
            foreach (Client c in clients) Drop(c);
        }

        /// <summary>The stored value (without quotes), or null if there is no such register.</summary>
        public string Get(string register)
        {
            string value;
            lock (_lock) return _registers.TryGetValue(register, out value) ? value : null;
        }

        /// <summary>
        /// Stores a value without checking it (a missing register is created) and, if it changed,
        /// pushes it to SUBSCRIBE REG clients. Meter (.DYN.) registers go out only on the DYN stream.
        /// </summary>
        public void Set(string register, string value)
        {
            var changes = new List<string>();
            lock (_lock) Change(register, value, changes);
            Notify(changes);
        }

        /// <summary>Waits until exactly this command line has been received; false on timeout.</summary>
        public bool WaitForReceived(string line, int timeoutMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (Received)
            {
                while (!Received.Contains(line))
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return false;
                    Monitor.Wait(Received, left);
                }
                return true;
            }
        }

        private class Client
        {
            public int Id;
            public TcpClient Tcp;
            public Stream Stream;
            public readonly object WriteLock = new object();
            public bool SubscribedReg;
            public Timer Meters;
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch (Exception) { return; }   // the listener was stopped

                tcp.NoDelay = true;
                var c = new Client { Tcp = tcp, Stream = tcp.GetStream() };
                lock (_lock)
                {
                    c.Id = ++_nextClientId;
                    _clients.Add(c);
                }
                var thread = new Thread(() => ReadLoop(c)) { IsBackground = true, Name = "BlazeAmp client " + c.Id };
                thread.Start();
            }
        }

        private void ReadLoop(Client c)
        {
            try
            {
                // ReadLine ends a line at "\n" and drops a "\r" before it.
                var reader = new StreamReader(c.Stream, WireEncoding);
                string line;
                while ((line = reader.ReadLine()) != null) Handle(c, line.Trim());
            }
            catch (Exception) { }   // connection reset, or closed by Stop
            finally { Drop(c); }
        }

        private void Drop(Client c)
        {
            lock (_lock)
            {
                if (!_clients.Remove(c)) return;
                if (c.Meters != null) c.Meters.Dispose();
            }
            c.Tcp.Close();
        }

        private void Handle(Client c, string line)
        {
            if (line.Length == 0) return;
            if (Log != null) Log("[" + c.Id + "] < " + line);
            lock (Received)
            {
                Received.Add(line);
                Monitor.PulseAll(Received);
            }
            var changes = new List<string>();
            Send(c, Execute(c, line, changes));
            Notify(changes);   // after the reply, so the sender sees its own "*" echo first
        }

        private List<string> Execute(Client c, string line, List<string> changes)
        {
            string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = words[0].ToUpperInvariant();
            string echo = "*" + line;
            switch (verb)
            {
                case "GET":
                {
                    if (words.Length != 2) return Error("GET needs one register");
                    var pattern = new Regex("^" + Regex.Escape(words[1].ToUpperInvariant()).Replace(@"\*", ".*") + "$");
                    List<string> lines;
                    lock (_lock)
                    {
                        lines = _registers.Where(r => pattern.IsMatch(r.Key)).Select(r => Feedback(r.Key, r.Value)).ToList();
                    }
                    if (lines.Count == 0) return Error("Unknown register " + words[1]);
                    lines.Add(echo);
                    return lines;
                }
                case "SET":
                {
                    if (words.Length != 3) return Error("SET needs a register and a value");
                    string register = words[1].ToUpperInvariant();
                    string value = words[2].Trim('"');
                    string error;
                    lock (_lock)
                    {
                        error = Check(register, ref value);
                        if (error == null) Change(register, value, changes);
                    }
                    if (error != null) return Error(error);
                    return new List<string> { Feedback(register, value), echo };
                }
                case "POWER_ON":
                case "POWER_OFF":
                {
                    if (words.Length != 1) return Error(verb + " takes no arguments");
                    string state = verb == "POWER_ON" ? "ON" : "STANDBY";
                    lock (_lock) Change("SYSTEM.STATUS.STATE", state, changes);
                    return new List<string> { Feedback("SYSTEM.STATUS.STATE", state), echo };
                }
                case "SUBSCRIBE":
                {
                    string what = words.Length > 1 ? words[1].ToUpperInvariant() : "";
                    decimal seconds;
                    if (what == "REG" && words.Length == 2)
                    {
                        lock (_lock) c.SubscribedReg = true;
                        return new List<string> { echo };
                    }
                    if (what == "DYN" && words.Length == 3 && IsNumber(words[2], out seconds) && seconds > 0)
                    {
                        TimeSpan period = TimeSpan.FromSeconds((double)seconds);
                        lock (_lock)
                        {
                            if (c.Meters != null) c.Meters.Dispose();
                            c.Meters = new Timer(_ => SendMeters(c), null, period, period);
                        }
                        return new List<string> { echo };
                    }
                    return Error("SUBSCRIBE needs REG or DYN <seconds>");
                }
                default:
                    return Error("Unknown command " + words[0]);
            }
        }

        /// <summary>Returns an error text if this SET is not allowed; may normalise the value. Caller holds _lock.</summary>
        private string Check(string register, ref string value)
        {
            if (!_registers.ContainsKey(register)) return "Unknown register " + register;
            if (register.EndsWith(".COUNT") || register.StartsWith("SYSTEM.STATUS.") || register.Contains(".DYN."))
            {
                return "Read-only register " + register;
            }

            decimal n;
            bool number = IsNumber(value, out n);
            bool ok;
            if (register.StartsWith("ZONE-") && register.EndsWith(".GAIN")) ok = number && n >= -80 && n <= 0;
            else if (register.StartsWith("MIX-")) ok = number && (n == -144 || (n >= -60 && n <= 0));
            else if (register.EndsWith(".MUTE") || register.EndsWith(".STEREO") || register.EndsWith(".LOCATING")) ok = value == "0" || value == "1";
            else if (register.EndsWith(".PRIMARY_SRC"))
            {
                // 0 is "no source"; mix buses are 500, 501...
                int ch;
                ok = int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out ch)
                    && (ch == 0 || InputChannels.Contains(ch) || (ch >= 500 && ch < 500 + MixCount));
                if (ok) value = ch.ToString();
            }
            else if (register.EndsWith(".DUCK.MODE"))
            {
                value = value.ToUpperInvariant();
                ok = value == "OFF" || value == "DUCKER" || value == "OVERRIDE";
            }
            else ok = true;   // names
            return ok ? null : "Invalid value " + value + " for " + register;
        }

        /// <summary>Stores the value; if it changed and is not a meter, adds the feedback line to changes. Caller holds _lock.</summary>
        private void Change(string register, string value, List<string> changes)
        {
            string old;
            if (_registers.TryGetValue(register, out old) && old == value) return;
            _registers[register] = value;
            if (!register.Contains(".DYN.")) changes.Add(Feedback(register, value));
        }

        private void Notify(List<string> changes)
        {
            if (changes.Count == 0) return;
            List<Client> subscribers;
            lock (_lock) subscribers = _clients.Where(c => c.SubscribedReg).ToList();
            foreach (Client c in subscribers) Send(c, changes);
        }

        private void SendMeters(Client c)
        {
            List<string> lines;
            lock (_lock)
            {
                lines = _registers.Where(r => r.Key.Contains(".DYN.")).Select(r => Feedback(r.Key, r.Value)).ToList();
            }
            Send(c, lines);
        }

        /// <summary>Writes the lines in one go, so replies and pushes to one client never interleave.</summary>
        private void Send(Client c, List<string> lines)
        {
            if (lines.Count == 0) return;
            byte[] data = WireEncoding.GetBytes(string.Concat(lines.Select(l => l + "\n")));
            try
            {
                lock (c.WriteLock)
                {
                    c.Stream.Write(data, 0, data.Length);
                    if (Log != null) foreach (string l in lines) Log("[" + c.Id + "] > " + l);
                }
            }
            catch (Exception)
            {
                Drop(c);
            }
        }

        private static string Feedback(string register, string value)
        {
            decimal n;
            return "+" + register + " " + (IsNumber(value, out n) ? value : "\"" + value + "\"");
        }

        private static List<string> Error(string text)
        {
            return new List<string> { "#" + text };
        }

        private static bool IsNumber(string s, out decimal n)
        {
            return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out n);
        }
    }
}
