// Stand-in for the video-wall processor (a device not on this machine), used by the example and the tests.
// It serves the REST API under /api/v1/ and the event websocket at /ws/v1/ that VWProcessorSharp talks to.
// A TcpListener is used instead of HttpListener because the driver's GETs carry
// "Transfer-Encoding: identity, chunked" with no body, which HttpListener rejects with 501.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace VWProcessorSim
{
    public class WindowState
    {
        public int Number { get; set; }
        public int Canvas { get; set; }
        public string Input { get; set; }
        public string Type { get; set; } = "Window";   // "Label" makes the driver report it not switchable
        public string Alias { get; set; }
        public string Status { get; set; } = "OK";
        public int SourceCropLeft { get; set; }
        public int SourceCropRight { get; set; }
        public int SourceCropTop { get; set; }
        public int SourceCropBottom { get; set; }
    }

    public class CanvasState
    {
        public int Number { get; set; }
        public string Alias { get; set; }
        public string Status { get; set; } = "OK";
        public int AudioVolume { get; set; } = 50;
        public bool AudioMute { get; set; }
        public string StbdCurrent { get; set; } = "NULL";   // "Stbd<N>" after storyboard N is taken
    }

    public class StoryboardState
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public int Canvas { get; set; }
    }

    public class RequestRecord
    {
        public string Method { get; set; }        // "WS" for a message received on the websocket
        public string Path { get; set; }          // as received, query string included
        public string Body { get; set; }
        public string Authorization { get; set; } // null when absent
        public int Status { get; set; }           // status sent back (0 for websocket messages)
        public override string ToString() { return Method + " " + Path + (string.IsNullOrEmpty(Body) ? "" : " " + Body) + (Status > 0 ? " -> " + Status : ""); }
    }

    public class VideoWallProcessor
    {
        class Subscriber { public WebSocket Ws; public HashSet<string> Categories = new HashSet<string>(); public object SendLock = new object(); }

        readonly List<RequestRecord> _requests = new List<RequestRecord>();
        readonly List<Subscriber> _subscribers = new List<Subscriber>();
        readonly List<TcpClient> _clients = new List<TcpClient>();
        TcpListener _listener;
        volatile bool _running;

        /// <summary>Lock this while reading or changing Windows, Canvases or Storyboards from another thread.</summary>
        public object SyncRoot { get; } = new object();
        public List<WindowState> Windows { get; } = new List<WindowState>();
        public List<CanvasState> Canvases { get; } = new List<CanvasState>();
        public List<StoryboardState> Storyboards { get; } = new List<StoryboardState>();
        /// <summary>Number of the storyboard taken last, 0 when none has been taken.</summary>
        public int LastTakenStoryboard { get; private set; }
        /// <summary>When both are set, REST requests without matching HTTP Basic auth get 401.</summary>
        public string User { get; set; }
        public string Password { get; set; }
        /// <summary>Port actually bound (useful when Start was given port 0).</summary>
        public int Port { get; private set; }
        /// <summary>One human-readable line per request, websocket message and pushed event.</summary>
        public event Action<string> Trace;

        public VideoWallProcessor(int windows = 4, int canvases = 1, int storyboards = 4)
        {
            for (int c = 1; c <= canvases; c++)
                Canvases.Add(new CanvasState { Number = c, Alias = "Canvas " + c });
            for (int w = 1; w <= windows; w++)
                Windows.Add(new WindowState { Number = w, Canvas = (w - 1) % Math.Max(canvases, 1) + 1, Input = "Input" + w, Alias = "Window " + w });
            for (int s = 1; s <= storyboards; s++)
                Storyboards.Add(new StoryboardState { Number = s, Name = "Scene " + s, Canvas = (s - 1) % Math.Max(canvases, 1) + 1 });
        }

        #region lifecycle
        public void Start(string prefixHost = "127.0.0.1", int port = 80)
        {
            IPAddress ip = IPAddress.TryParse(prefixHost, out ip) ? ip : Dns.GetHostAddresses(prefixHost).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            _listener = new TcpListener(ip, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _running = true;
            new Thread(AcceptLoop) { IsBackground = true, Name = "VWProcessorSim accept" }.Start();
        }

        public void Stop()
        {
            _running = false;
            try { _listener?.Stop(); } catch (SocketException) { }
            lock (_subscribers) { foreach (var s in _subscribers) s.Ws.Abort(); _subscribers.Clear(); }
            lock (_clients) { foreach (var c in _clients) c.Close(); _clients.Clear(); }
        }

        void AcceptLoop()
        {
            while (_running)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); } catch (Exception) { return; }
                lock (_clients) _clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true, Name = "VWProcessorSim connection" }.Start();
            }
        }
        #endregion

        #region request log
        public List<RequestRecord> GetRequests() { lock (_requests) return _requests.ToList(); }
        public void ClearRequests() { lock (_requests) _requests.Clear(); }

        /// <summary>Waits until a logged request matches (earlier ones count too); null on timeout.</summary>
        public RequestRecord WaitForRequest(Func<RequestRecord, bool> match, int timeoutMs = 5000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_requests)
            {
                while (true)
                {
                    var hit = _requests.FirstOrDefault(match);
                    var left = end - DateTime.UtcNow;
                    if (hit != null || left <= TimeSpan.Zero) return hit;
                    Monitor.Wait(_requests, left);
                }
            }
        }

        void Record(RequestRecord r)
        {
            lock (_requests) { _requests.Add(r); Monitor.PulseAll(_requests); }
            Trace?.Invoke(r.ToString());
        }

        /// <summary>Websocket clients currently subscribed to a category ("CANVAS" or "WINDOW").</summary>
        public int SubscriberCount(string category)
        {
            lock (_subscribers) return _subscribers.Count(s => s.Categories.Contains(category.ToUpperInvariant()));
        }
        #endregion

        #region changes on the processor (REST and tests), each pushing an event
        public bool SetWindowInput(int window, string input)
        {
            WindowState w;
            lock (SyncRoot) { w = Windows.FirstOrDefault(x => x.Number == window); if (w == null) return false; w.Input = input; }
            Push("WINDOW", "INPUT", new JObject { ["window"] = "Window" + window, ["canvas"] = "Canvas" + w.Canvas, ["input"] = input });
            return true;
        }

        public bool SetCanvasVolume(int canvas, int volume)
        {
            if (volume < 0 || volume > 100) throw new ArgumentOutOfRangeException(nameof(volume));
            return ChangeCanvas(canvas, c => c.AudioVolume = volume, "AudioVolume", volume.ToString());
        }

        public bool SetCanvasMute(int canvas, bool mute)
        {
            return ChangeCanvas(canvas, c => c.AudioMute = mute, "AudioMute", mute ? "On" : "Off");
        }

        /// <summary>Takes storyboard N: its canvas's StbdCurrent becomes "Stbd&lt;N&gt;".</summary>
        public bool TakeStoryboard(int storyboard)
        {
            StoryboardState s;
            lock (SyncRoot) { s = Storyboards.FirstOrDefault(x => x.Number == storyboard); if (s == null) return false; LastTakenStoryboard = storyboard; }
            ChangeCanvas(s.Canvas, c => c.StbdCurrent = "Stbd" + storyboard, "StbdCurrent", "Stbd" + storyboard, "STBD");
            return true;
        }

        bool ChangeCanvas(int canvas, Action<CanvasState> change, string property, string value, string evt = "PROPERTY")
        {
            string stbd;
            lock (SyncRoot)
            {
                var c = Canvases.FirstOrDefault(x => x.Number == canvas);
                if (c == null) return false;
                change(c);
                stbd = c.StbdCurrent;
            }
            // The driver resets its preset feedback to 0 for a canvas event without "stbd", so every canvas event carries it.
            Push("CANVAS", evt, new JObject { ["canvas"] = "Canvas" + canvas, ["propertyName"] = property, ["value"] = value, ["stbd"] = stbd });
            return true;
        }

        void Push(string category, string evt, JObject data)
        {
            string text = new JObject { ["category"] = category, ["event"] = evt, ["data"] = data }.ToString(Newtonsoft.Json.Formatting.None);
            List<Subscriber> targets;
            lock (_subscribers) targets = _subscribers.Where(s => s.Categories.Contains(category)).ToList();
            Trace?.Invoke("push (" + targets.Count + " subscriber(s)) " + text);
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(text));
            foreach (var s in targets)
            {
                try { lock (s.SendLock) s.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, new CancellationTokenSource(5000).Token).Wait(); }
                catch (Exception) { s.Ws.Abort(); }
            }
        }
        #endregion

        #region JSON views of the state
        JObject WindowJson(WindowState w) => new JObject
        {
            ["id"] = "Window" + w.Number,
            ["value"] = new JObject
            {
                ["FullName"] = "Canvas" + w.Canvas + ".Window" + w.Number, ["Status"] = w.Status, ["Alias"] = w.Alias,
                ["Input"] = w.Input, ["Canvas"] = "Canvas" + w.Canvas, ["Type"] = w.Type,
                ["SourceCropLeft"] = w.SourceCropLeft, ["SourceCropRight"] = w.SourceCropRight,
                ["SourceCropTop"] = w.SourceCropTop, ["SourceCropBottom"] = w.SourceCropBottom,
            }
        };

        JObject CanvasJson(CanvasState c) => new JObject
        {
            ["id"] = "Canvas" + c.Number,
            ["value"] = new JObject
            {
                ["FullName"] = "Canvas" + c.Number, ["Status"] = c.Status, ["Alias"] = c.Alias,
                ["WindowList"] = string.Join(",", Windows.Where(w => w.Canvas == c.Number).Select(w => "Window" + w.Number)),
                ["LayoutList"] = "", ["StbdCurrent"] = c.StbdCurrent,
                ["AudioMode"] = "Independent", ["AudioSource"] = "", ["AudioFollowWindow"] = "",
                ["AudioVolume"] = c.AudioVolume, ["AudioMute"] = c.AudioMute,
            }
        };

        JObject StoryboardJson(StoryboardState s) => new JObject
        {
            ["id"] = "Storyboard" + s.Number,
            ["value"] = new JObject { ["Name"] = s.Name ?? "", ["Canvas"] = "Canvas" + s.Canvas }
        };

        /// <summary>"?fields=value.Name,value.Canvas" keeps only "id" and the listed members of "value".</summary>
        static JToken Filter(JToken token, string fields)
        {
            if (string.IsNullOrEmpty(fields)) return token;
            var keep = new HashSet<string>(fields.Split(',').Select(f => f.Trim()).Where(f => f.StartsWith("value.")).Select(f => f.Substring(6)));
            foreach (JObject item in token is JArray arr ? arr.Children<JObject>().ToArray() : new[] { (JObject)token })
                if (item["value"] is JObject v)
                    foreach (var p in v.Properties().ToList()) if (!keep.Contains(p.Name)) p.Remove();
            return token;
        }
        #endregion

        #region REST
        (int, JToken) Handle(string method, string path, Dictionary<string, string> query, string body)
        {
            var seg = path.Trim('/').Split('/');
            if (seg.Length < 4 || seg[0] != "api" || seg[1] != "v1") return NotFound();
            string area = seg[2].ToLowerInvariant(), kind = seg[3].ToLowerInvariant(), id = seg.Length > 4 ? seg[4] : null;
            string action = seg.Length > 5 ? seg[5].ToLowerInvariant() : null;
            if (seg.Length > 6) return NotFound();
            query.TryGetValue("fields", out string fields);

            lock (SyncRoot)
            {
                if (area == "system" && kind == "constraints" && id == null)
                    return method != "GET" ? NotAllowed() : (200, new JObject { ["id"] = "Constraints", ["value"] = new JObject {
                        ["MaxWindows"] = Windows.Count, ["MaxCanvases"] = Canvases.Count, ["MaxStoryboards"] = Storyboards.Count } });
                if (area != "routing") return NotFound();
                if (id == null && method == "GET")
                {
                    if (kind == "windows") return (200, Filter(new JArray(Windows.Select(WindowJson)), fields));
                    if (kind == "canvases") return (200, Filter(new JArray(Canvases.Select(CanvasJson)), fields));
                    if (kind == "storyboards") return (200, Filter(new JArray(Storyboards.Select(StoryboardJson)), fields));
                }
            }
            if (id == null) return kind == "windows" || kind == "canvases" || kind == "storyboards" ? NotAllowed() : NotFound();

            if (kind == "windows" && action == null)
            {
                int n = Number(id, "window");
                Func<JToken> current = () => { lock (SyncRoot) { var w = Windows.FirstOrDefault(x => x.Number == n); return w == null ? null : WindowJson(w); } };
                if (current() == null) return NotFound();
                if (method == "GET") return (200, Filter(current(), fields));
                if (method != "PUT") return NotAllowed();
                var input = ParseBody(body)?["Input"];
                if (input == null || input.Type != JTokenType.String) return BadRequest("expected {\"Input\":\"<source>\"}");
                SetWindowInput(n, (string)input);
                return (200, current());
            }
            if (kind == "canvases" && action == null)
            {
                int n = Number(id, "canvas");
                Func<JToken> current = () => { lock (SyncRoot) { var c = Canvases.FirstOrDefault(x => x.Number == n); return c == null ? null : CanvasJson(c); } };
                if (current() == null) return NotFound();
                if (method == "GET") return (200, Filter(current(), fields));
                if (method != "PUT") return NotAllowed();
                var json = ParseBody(body);
                JToken vol = json?["AudioVolume"], mute = json?["AudioMute"];
                if (vol == null && mute == null) return BadRequest("expected AudioVolume or AudioMute");
                if (vol != null && (vol.Type != JTokenType.Integer || (int)vol < 0 || (int)vol > 100)) return BadRequest("AudioVolume must be an integer 0..100");
                if (mute != null && mute.Type != JTokenType.Boolean) return BadRequest("AudioMute must be true or false");
                if (vol != null) SetCanvasVolume(n, (int)vol);
                if (mute != null) SetCanvasMute(n, (bool)mute);
                return (200, current());
            }
            if (kind == "storyboards")
            {
                int n = Number(id, "storyboard");
                if (n < 0) n = Number(id, "stbd");
                StoryboardState s;
                lock (SyncRoot) s = Storyboards.FirstOrDefault(x => x.Number == n);
                if (s == null) return NotFound();
                if (action == null) return method == "GET" ? (200, Filter(StoryboardJson(s), fields)) : NotAllowed();
                if (action != "take") return NotFound();
                if (method != "POST") return NotAllowed();
                TakeStoryboard(n);
                return (200, StoryboardJson(s));
            }
            return NotFound();
        }

        /// <summary>"window3", "Window3" -> 3; -1 when the prefix or number does not match.</summary>
        static int Number(string id, string prefix)
        {
            return id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(id.Substring(prefix.Length), out int n) ? n : -1;
        }

        static JObject ParseBody(string body) { try { return JObject.Parse(body); } catch (Exception) { return null; } }
        static (int, JToken) NotFound() => (404, new JObject { ["error"] = "not found" });
        static (int, JToken) NotAllowed() => (405, new JObject { ["error"] = "method not allowed" });
        static (int, JToken) BadRequest(string why) => (400, new JObject { ["error"] = why });
        #endregion

        #region HTTP/1.1 and websocket over a raw TCP connection
        void Serve(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                while (_running)
                {
                    string head = ReadHead(stream);
                    if (head == null) return;
                    var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var first = lines[0].Split(' ');
                    if (first.Length < 3) return;
                    string method = first[0].ToUpperInvariant(), target = first[1];
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var l in lines.Skip(1))
                    {
                        int i = l.IndexOf(':');
                        if (i > 0) headers[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
                    }
                    headers.TryGetValue("Authorization", out string auth);
                    string path = target.Split('?')[0];
                    var query = new Dictionary<string, string>();
                    foreach (var p in target.Contains('?') ? target.Substring(target.IndexOf('?') + 1).Split('&') : new string[0])
                        if (p.Length > 0) query[Uri.UnescapeDataString(p.Split('=')[0])] = p.Contains('=') ? Uri.UnescapeDataString(p.Substring(p.IndexOf('=') + 1)) : "";

                    if (headers.TryGetValue("Upgrade", out string up) && up.Equals("websocket", StringComparison.OrdinalIgnoreCase))
                    {
                        // No auth check here: the driver's websocket client never sends credentials.
                        bool ok = path.TrimEnd('/') == "/ws/v1" && headers.ContainsKey("Sec-WebSocket-Key");
                        Record(new RequestRecord { Method = method, Path = target, Body = "", Authorization = auth, Status = ok ? 101 : 404 });
                        if (!ok) { WriteResponse(stream, 404, new JObject { ["error"] = "not found" }, false); return; }
                        RunWebSocket(stream, headers["Sec-WebSocket-Key"]);
                        return;
                    }

                    string body = ReadBody(stream, method, headers);
                    int status; JToken reply;
                    string expected = User == null || Password == null ? null : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
                    if (expected != null && auth != expected) { status = 401; reply = new JObject { ["error"] = "unauthorized" }; }
                    else (status, reply) = Handle(method, path, query, body);
                    bool close = headers.TryGetValue("Connection", out string conn) && conn.Equals("close", StringComparison.OrdinalIgnoreCase);
                    Record(new RequestRecord { Method = method, Path = target, Body = body, Authorization = auth, Status = status });
                    WriteResponse(stream, status, reply, close);
                    if (close) return;
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is WebSocketException || e is OperationCanceledException) { }
            catch (Exception e) { Trace?.Invoke("connection error: " + e.Message); } // never let a connection thread take the host process down
            finally { lock (_clients) _clients.Remove(client); client.Close(); }
        }

        static string ReadHead(Stream s)
        {
            var buf = new List<byte>();
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0) return null;
                buf.Add((byte)b);
                int n = buf.Count;
                if (n >= 4 && buf[n - 4] == '\r' && buf[n - 3] == '\n' && buf[n - 2] == '\r' && buf[n - 1] == '\n')
                    return Encoding.ASCII.GetString(buf.ToArray(), 0, n - 4);
                if (n > 65536) throw new IOException("request head too long");
            }
        }

        static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n') if (b != '\r') sb.Append((char)b);
            if (b < 0) throw new IOException("connection closed");
            return sb.ToString();
        }

        static string ReadBody(Stream s, string method, Dictionary<string, string> headers)
        {
            var body = new MemoryStream();
            if (headers.TryGetValue("Content-Length", out string len) && long.TryParse(len, out long n))
            {
                var buf = new byte[n];
                for (int got = 0, r; got < n; got += r) if ((r = s.Read(buf, got, (int)n - got)) <= 0) throw new IOException("connection closed");
                body.Write(buf, 0, buf.Length);
            }
            // A GET/DELETE that claims "chunked" (the driver's canvases and constraints GETs do) sends no chunks at all,
            // so a chunked body is only read for PUT and POST.
            else if ((method == "PUT" || method == "POST") && headers.TryGetValue("Transfer-Encoding", out string te) && te.Contains("chunked"))
            {
                int size;
                while ((size = Convert.ToInt32(ReadLine(s).Split(';')[0].Trim(), 16)) > 0)
                {
                    var buf = new byte[size];
                    for (int got = 0, r; got < size; got += r) if ((r = s.Read(buf, got, size - got)) <= 0) throw new IOException("connection closed");
                    body.Write(buf, 0, size);
                    ReadLine(s);
                }
                while (ReadLine(s).Length > 0) { } // trailers
            }
            return Encoding.UTF8.GetString(body.ToArray());
        }

        static void WriteResponse(Stream s, int status, JToken reply, bool close)
        {
            string reason = status == 200 ? "OK" : status == 400 ? "Bad Request" : status == 401 ? "Unauthorized" : status == 404 ? "Not Found" : "Method Not Allowed";
            byte[] body = Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None));
            string head = "HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + body.Length +
                (status == 401 ? "\r\nWWW-Authenticate: Basic realm=\"VWProcessorSim\"" : "") + "\r\nConnection: " + (close ? "close" : "keep-alive") + "\r\n\r\n";
            var h = Encoding.ASCII.GetBytes(head);
            s.Write(h, 0, h.Length);
            s.Write(body, 0, body.Length);
            s.Flush();
        }

        void RunWebSocket(Stream stream, string key)
        {
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var h = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(h, 0, h.Length);
            var sub = new Subscriber { Ws = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30)) };
            lock (_subscribers) _subscribers.Add(sub);
            try
            {
                var buf = new byte[8192];
                var msg = new MemoryStream();
                while (_running && sub.Ws.State == WebSocketState.Open)
                {
                    var r = sub.Ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).GetAwaiter().GetResult();
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        lock (sub.SendLock) sub.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000);
                        return;
                    }
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(msg.ToArray());
                    msg.SetLength(0);
                    ApplySubscription(sub, text);
                    Record(new RequestRecord { Method = "WS", Path = "/ws/v1/", Body = text });
                }
            }
            finally { lock (_subscribers) _subscribers.Remove(sub); }
        }

        /// <summary>Accepts [{"subscribe":{"category":"CANVAS"}},...] or one such object; "unsubscribe" works the same way. No reply is sent.</summary>
        void ApplySubscription(Subscriber sub, string text)
        {
            JToken json;
            try { json = JToken.Parse(text); } catch (Exception) { return; }
            foreach (var item in (json is JArray a ? a.Children().ToArray() : new[] { json }).OfType<JObject>())
            {
                string on = (string)item["subscribe"]?["category"], off = (string)item["unsubscribe"]?["category"];
                lock (_subscribers)
                {
                    if (on != null) sub.Categories.Add(on.ToUpperInvariant());
                    if (off != null) sub.Categories.Remove(off.ToUpperInvariant());
                }
            }
        }
        #endregion
    }
}
