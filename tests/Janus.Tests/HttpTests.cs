/*
 * Drives the HTTP and HTTPS clients through a MessageHandlerHTTP subclass that writes each outcome
 * callback as a string into a queue, against WebServer or a small TLS listener, and drives
 * HTTPServer and SSLSocketClient over raw sockets. The tests read results with Next in the order
 * the requests were sent. They cover basic and digest authentication, sending cookies back,
 * routing statuses to ok, client and server handlers, refused and timed-out requests, trust taken
 * from the current user's root store, and server reads across packet boundaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Janus.Comms;
using Janus.MessageHandler;
using Xunit;

namespace Janus.Tests
{
	/// <summary>Records each outcome as "kind status body".</summary>
	class RecordingHttpHandler : MessageHandlerHTTP
	{
		/// <summary>
		/// Filled from the outcome callbacks; tests take from it with Next.
		/// </summary>
		public readonly BlockingCollection<string> Results = new BlockingCollection<string>();
		void Add(string kind, HTTPResp r) { Results.Add(kind + " " + r.StatusCode + " " + r.getBody()); }
		protected override void OnHttpOk(MessageItem m, HTTPResp r) { Add("ok", r); }
		protected override void OnHttpClientError(MessageItem m, HTTPResp r) { Add("client", r); }
		protected override void OnHttpServerError(MessageItem m, HTTPResp r) { Add("server", r); }
		/// <summary>
		/// General errors carry only a code: the tests below see -1 for a refused connection or
		/// failed TLS and 0 for a time-out.
		/// </summary>
		protected override void OnGeneralError(MessageItem m, HTTPReq q, int code, string content) { Results.Add("error " + code); }

		/// <summary>
		/// Initialize comes before OpenComms; messages are queued after both.
		/// </summary>
		public static RecordingHttpHandler Open(HTTPClientBase client)
		{
			var h = new RecordingHttpHandler();
			h.Initialize(client);
			h.OpenComms();
			return h;
		}

		public void Send(string method, string url, string body = null, Dictionary<string, string> headers = null, int timeout = 3000)
		{
			// The time-out in ms goes with the message; the body stays null unless given.
			AddMessage(new MessageItem(new HTTPReq(method, url, headers) { Body = body }, timeout));
		}
	}

	public class HttpTests
	{
		[Fact]
		public void GetPutPostWithHeadersBodyBasicAuthAndSessionCookie()
		{
			var client = new HTTPClient();
			// The same credentials serve both basic and digest authentication.
			client.Initialise("user", "pw");
			using (var web = new WebServer())
			using (var h = RecordingHttpHandler.Open(client))
			{
				web.Respond = (ctx, body) =>
				{
					// Only GET sets the cookie, so the later requests show it being sent back.
					if (ctx.Request.HttpMethod == "GET") ctx.Response.Headers.Add("Set-Cookie", "session_id=s1; Path=/");
					return Task.FromResult(ctx.Request.HttpMethod == "POST" ? (201, "created") : (200, "got " + body));
				};
				// The expected Authorization header, base64 of "user:pw", sent without any
				// challenge.
				string auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:pw"));

				h.Send("GET", web.Url + "items", headers: new Dictionary<string, string> { { "X-Test", "1" } });
				// é is not ASCII; the declared utf-8 charset lets WebServer decode it correctly.
				h.Send("PUT", web.Url + "items/1", "{\"name\":\"café\"}",
					new Dictionary<string, string> { { "Content-Type", "application/json; charset=utf-8" } });
				h.Send("POST", web.Url + "items", "new");

				// Record fields: auth header, no cookie yet, X-Test 1 and an empty body.
				Assert.Equal("GET /items|" + auth + "||1|", web.Requests.Next());
				// The GET had no body, so the answer is "got " with nothing after it.
				Assert.Equal("ok 200 got ", h.Results.Next());
				// The session cookie from the first answer goes back; the body keeps its charset.
				Assert.Equal("PUT /items/1|" + auth + "|session_id=s1||{\"name\":\"café\"}", web.Requests.Next());
				Assert.Equal("ok 200 got {\"name\":\"café\"}", h.Results.Next());
				// 201 still goes to the ok handler, and the cookie is sent again.
				Assert.Equal("POST /items|" + auth + "|session_id=s1||new", web.Requests.Next());
				Assert.Equal("ok 201 created", h.Results.Next());
			}
		}

		[Fact]
		public void ErrorStatusesRefusalAndTimeoutReachTheirHandlers()
		{
			// Cancelled at the end so the slow handler's pending delay stops.
			using (var stop = new System.Threading.CancellationTokenSource())
			using (var web = new WebServer())
			using (var h = RecordingHttpHandler.Open(new HTTPClient()))
			{
				// /missing gives 404, /slow answers after 4 s, any other path 500.
				web.Respond = async (ctx, body) =>
				{
					switch (ctx.Request.Url.AbsolutePath)
					{
						case "/missing": return (404, "no such thing");
						case "/slow": await Task.Delay(4000, stop.Token); return (200, "late");
						default: return (500, "broken");
					}
				};
				h.Send("GET", web.Url + "missing");
				h.Send("GET", web.Url + "boom");
				// A free port with no listener, so the connection is refused.
				h.Send("GET", "http://127.0.0.1:" + Loop.FreeTcpPort() + "/");
				// The transport waits 1000 ms past the message time-out, then reports code 0.
				h.Send("GET", web.Url + "slow", timeout: 300);
				// A request after the time-out is still served normally.
				h.Send("GET", web.Url + "missing");
				// Results come in send order: 404 to the client handler, 500 to the server one,
				// the refusal as -1, the time-out as 0.
				Assert.Equal("client 404 no such thing", h.Results.Next());
				Assert.Equal("server 500 broken", h.Results.Next());
				Assert.Equal("error -1", h.Results.Next());
				Assert.Equal("error 0", h.Results.Next());
				Assert.Equal("client 404 no such thing", h.Results.Next());
				stop.Cancel();
			}
		}

		[Fact]
		public void DigestChallengeIsAnsweredForAPostAndEveryCookieIsRead()
		{
			var client = new HTTPClient();
			client.Initialise("user", "pw");
			using (var web = new WebServer())
			using (var h = RecordingHttpHandler.Open(client))
			{
				web.Respond = (ctx, body) =>
				{
					string auth = ctx.Request.Headers["Authorization"] ?? "";
					// Once the session cookie comes back, the answer needs no authentication.
					if ((ctx.Request.Headers["Cookie"] ?? "").Contains("session_id=s2")) return Task.FromResult((200, "still in"));
					if (!auth.StartsWith("Digest "))
					{
						// The challenge offers qop auth and auth-int; the expected digest below
						// uses auth.
						ctx.Response.Headers.Add("WWW-Authenticate", "Digest realm=\"r\", nonce=\"bm9uY2U=\", qop=\"auth,auth-int\"");
						return Task.FromResult((401, "who?"));
					}
					// Parses each name=value or name="value" pair of the header into a dictionary.
					var f = Regex.Matches(auth, "(\\w+)=\"?([^\",]*)").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
					// MD5 of the UTF-8 text as lowercase hex.
					string Md5(string t) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(t)));
					// The expected response is MD5 of HA1:nonce:nc:cnonce:auth:HA2, with HA1 =
					// MD5(user:r:pw) and HA2 = MD5(method:path), here POST and /login.
					string want = Md5(Md5("user:r:pw") + ":bm9uY2U=:" + f["nc"] + ":" + f["cnonce"] + ":auth:" + Md5(ctx.Request.HttpMethod + ":" + ctx.Request.Url.AbsolutePath));
					if (f["response"] != want) return Task.FromResult((401, "wrong digest"));
					// Two Set-Cookie headers, the session cookie second.
					ctx.Response.Headers.Add("Set-Cookie", "lang=en; Path=/");
					ctx.Response.Headers.Add("Set-Cookie", "session_id=s2; Path=/");
					return Task.FromResult((200, "in"));
				};
				// The POST gets a 401 first and is resent with a Digest header; only the final 200
				// reaches the handler.
				h.Send("POST", web.Url + "login", "me");
				Assert.Equal("ok 200 in", h.Results.Next());
				// The session cookie of the second Set-Cookie goes back.
				h.Send("GET", web.Url + "next");
				Assert.Equal("ok 200 still in", h.Results.Next());
			}
		}
	}

	public class HttpServerTests
	{
		class Reply : IServerRequestHandler
		{
			/// <summary>
			/// Echoes the request line followed by the body, then closes.
			/// </summary>
			public void HandleResponse(System.Net.Sockets.Socket socket, string request)
			{
				// The first line and the body
				var first = Encoding.UTF8.GetBytes(request.Split("\r\n")[0] + request.Substring(request.IndexOf("\r\n\r\n") + 4));
				// Content-Length counts the UTF-8 bytes of the echo; closing the socket ends the
				// answer for readers that read to the end.
				socket.Send(Loop.Bytes("HTTP/1.1 200 OK\r\nContent-Length: " + first.Length + "\r\nConnection: close\r\n\r\n").Concat(first).ToArray());
				socket.Close();
			}
		}

		[Fact]
		public void ServesARequestToItsHandlerUntilStopped()
		{
			int port = Loop.FreeTcpPort();
			var server = new HTTPServer();
			// Initialise starts listening on the port and hands each request to the handler.
			server.Initialise(port, new Reply());
			using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMilliseconds(Loop.WaitMs) })
			{
				Assert.Equal("GET /hello HTTP/1.1", http.GetStringAsync("http://127.0.0.1:" + port + "/hello").Result);
				server.StopListener();
				// After StopListener the connection is refused: .Result wraps the request
				// exception, which wraps the SocketException.
				var refused = Assert.ThrowsAny<AggregateException>(() => http.GetStringAsync("http://127.0.0.1:" + port + "/").Result);
				Assert.IsType<SocketException>(refused.InnerException.InnerException);
			}
		}

		[Fact]
		public void ReadsARequestOfExactly1024BytesAndOneSplitAcrossPackets()
		{
			int port = Loop.FreeTcpPort();
			var server = new HTTPServer();
			server.Initialise(port, new Reply());
			// Sends each part with a 200 ms pause so they arrive separately, reads until the
			// server closes, and returns what follows the headers.
			string Ask(params byte[][] parts)
			{
				using (var c = new TcpClient("127.0.0.1", port))
				{
					var st = c.GetStream();
					st.ReadTimeout = Loop.WaitMs;
					foreach (var p in parts) { st.Write(p); System.Threading.Thread.Sleep(200); }
					string answer = new System.IO.StreamReader(st, Encoding.UTF8).ReadToEnd();
					return answer.Substring(answer.IndexOf("\r\n\r\n") + 4);
				}
			}
			string head = "GET /full HTTP/1.1\r\nX-Pad: ";
			// The padding makes the request exactly 1024 bytes: head, x characters and the final
			// CRLF CRLF.
			Assert.Equal("GET /full HTTP/1.1", Ask(Loop.Bytes(head + new string('x', 1024 - head.Length - 4) + "\r\n\r\n")));
			// The body's last character is split between two packets.
			var post = Encoding.UTF8.GetBytes("POST /split HTTP/1.1\r\nContent-Length: 5\r\n\r\ncafé");
			Assert.Equal("POST /split HTTP/1.1café", Ask(post[..^1], post[^1..]));
			server.StopListener();
		}
	}
}

namespace Janus.Tests
{
	using System.Net.Security;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Threading;

	public class HttpsTests
	{
		/// <summary>A TLS listener on 127.0.0.1 with a certificate made for it; answers "secure".</summary>
		static Task Serve(TcpListener listener, X509Certificate2 cert, CancellationToken stop)
		{
			// Loops until stopped: each connection gets a TLS handshake, the request is read to
			// its blank line and a fixed answer is written; a failed handshake ends only that
			// connection.
			return Task.Run(async () =>
			{
				while (!stop.IsCancellationRequested)
				{
					try
					{
						using (var c = await listener.AcceptTcpClientAsync(stop))
						using (var tls = new SslStream(c.GetStream()))
						{
							// WaitAsync lets the stop token abort a handshake that never
							// completes.
							await tls.AuthenticateAsServerAsync(cert).WaitAsync(stop);
							var buf = new byte[4096];
							int n;
							var got = "";
							while (!got.Contains("\r\n\r\n") && (n = await tls.ReadAsync(buf, stop)) > 0) got += Encoding.ASCII.GetString(buf, 0, n);
							await tls.WriteAsync(Loop.Bytes("HTTP/1.1 200 OK\r\nContent-Length: 6\r\nConnection: close\r\n\r\nsecure"), stop);
						}
					}
					catch (Exception) { }
				}
			});
		}

		/// <summary>A certificate made for 127.0.0.1, with its key and without it (to trust).</summary>
		static (X509Certificate2, X509Certificate2) Certificate()
		{
			// A 2048-bit RSA key signs the self-signed certificate.
			using (var key = RSA.Create(2048))
			{
				var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				var san = new SubjectAlternativeNameBuilder();
				san.AddIpAddress(IPAddress.Loopback);
				req.CertificateExtensions.Add(san.Build());
				// Valid from a day before to a day after now; reloaded from PFX to keep its key,
				// and from RawData for a public copy to trust.
				using (var made = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
					return (X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null), X509CertificateLoader.LoadCertificate(made.RawData));
			}
		}

		[Fact]
		public void HttpsAcceptsOnlyATrustedCertificate()
		{
			var (cert, publicCert) = Certificate();
			using (cert)
			using (publicCert)
			{
				using (var stop = new CancellationTokenSource())
				using (var h = RecordingHttpHandler.Open(new HTTPSClient()))
				using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
				{
					// Port 0 lets the system pick a free port, read back for the URL.
					var listener = new TcpListener(IPAddress.Loopback, 0);
					listener.Start();
					var serving = Serve(listener, cert, stop.Token);
					string url = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/status";
					// The current user's root store is where trust is granted and removed.
					root.Open(OpenFlags.ReadWrite);
					try
					{
						h.Send("GET", url);
						// Untrusted, the request fails at TLS and comes back as -1.
						Assert.Equal("error -1", h.Results.Next());
						// Trusting the public copy makes the same URL succeed.
						root.Add(publicCert);
						h.Send("GET", url);
						Assert.Equal("ok 200 secure", h.Results.Next());
					}
					finally
					{
						// Removed in every case, so trust never outlasts the test.
						root.Remove(publicCert);
						stop.Cancel();
						listener.Stop();
						serving.Wait(Loop.WaitMs);
					}
				}
			}
		}

		[Fact]
		public void SslSocketClientTalksTlsOnlyToATrustedCertificate()
		{
			var (cert, publicCert) = Certificate();
			var status = new BlockingCollection<bool>();
			var rx = new BlockingCollection<string>();
			var sent = new BlockingCollection<int>();
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			// A new client per call, with its events wired before ConnectTo.
			SSLSocketClient Connect()
			{
				var c = new SSLSocketClient();
				c.onConnectionStatusChanged += s => status.Add(s);
				c.onReceivedFromNetwork += d => rx.Add(Loop.Text(d));
				c.DataTX += (s, n) => sent.Add(n);
				c.ConnectTo("127.0.0.1", port);
				return c;
			}
			using (cert)
			using (publicCert)
			using (var stop = new CancellationTokenSource())
			using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
			{
				var serving = Serve(listener, cert, stop.Token);
				root.Open(OpenFlags.ReadWrite);
				try
				{
					Connect();
					// Untrusted, the connection reports false.
					Assert.False(status.Next());
					root.Add(publicCert);
					var c = Connect();
					Assert.True(status.Next());
					c.SendData(Loop.Bytes("GET / HTTP/1.1\r\n\r\n"));
					// "GET / HTTP/1.1" is 14 bytes, plus CRLF CRLF gives 18.
					Assert.Equal(18, sent.Next());
					string got = "";
					while (!got.EndsWith("secure")) got += rx.Next();
					Assert.StartsWith("HTTP/1.1 200 OK", got);
					Assert.False(status.Next()); // the server closed after its answer
					// An async send cut short by Disconnect counts no bytes.
					c = Connect();
					Assert.True(status.Next());
					// 32 << 20 is 32 MiB, so the send is still running when Disconnect is called.
					c.SendDataASync(new byte[32 << 20]);
					c.Disconnect();
					Assert.Equal(0, sent.Next());
				}
				finally
				{
					root.Remove(publicCert);
					stop.Cancel();
					listener.Stop();
					serving.Wait(Loop.WaitMs);
				}
			}
		}
	}
}
