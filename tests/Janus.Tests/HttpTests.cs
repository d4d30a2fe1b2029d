using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Janus.Comms;
using Janus.MessageHandler;
using Xunit;

namespace Janus.Tests
{
	/// <summary>Records each outcome as "kind status body".</summary>
	class RecordingHttpHandler : MessageHandlerHTTP
	{
		public readonly BlockingCollection<string> Results = new BlockingCollection<string>();
		void Add(string kind, HTTPResp r) { Results.Add(kind + " " + r.StatusCode + " " + r.getBody()); }
		protected override void OnHttpOk(MessageItem m, HTTPResp r) { Add("ok", r); }
		protected override void OnHttpClientError(MessageItem m, HTTPResp r) { Add("client", r); }
		protected override void OnHttpServerError(MessageItem m, HTTPResp r) { Add("server", r); }
		protected override void OnGeneralError(MessageItem m, HTTPReq q, int code, string content) { Results.Add("error " + code); }

		public static RecordingHttpHandler Open(HTTPClientBase client)
		{
			var h = new RecordingHttpHandler();
			h.Initialize(client);
			h.OpenComms();
			return h;
		}

		public void Send(string method, string url, string body = null, Dictionary<string, string> headers = null, int timeout = 3000)
		{
			AddMessage(new MessageItem(new HTTPReq(method, url, headers) { Body = body }, timeout));
		}
	}

	public class HttpTests
	{
		[Fact]
		public void GetPutPostWithHeadersBodyBasicAuthAndSessionCookie()
		{
			var client = new HTTPClient();
			client.Initialise("user", "pw");
			using (var web = new WebServer())
			using (var h = RecordingHttpHandler.Open(client))
			{
				web.Respond = (ctx, body) =>
				{
					if (ctx.Request.HttpMethod == "GET") ctx.Response.Headers.Add("Set-Cookie", "session_id=s1; Path=/");
					return Task.FromResult(ctx.Request.HttpMethod == "POST" ? (201, "created") : (200, "got " + body));
				};
				string auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:pw"));

				h.Send("GET", web.Url + "items", headers: new Dictionary<string, string> { { "X-Test", "1" } });
				h.Send("PUT", web.Url + "items/1", "{\"name\":\"café\"}",
					new Dictionary<string, string> { { "Content-Type", "application/json; charset=utf-8" } });
				h.Send("POST", web.Url + "items", "new");

				Assert.Equal("GET /items|" + auth + "||1|", web.Requests.Next());
				Assert.Equal("ok 200 got ", h.Results.Next());
				// The session cookie from the first answer goes back; the body keeps its charset.
				Assert.Equal("PUT /items/1|" + auth + "|session_id=s1||{\"name\":\"café\"}", web.Requests.Next());
				Assert.Equal("ok 200 got {\"name\":\"café\"}", h.Results.Next());
				Assert.Equal("POST /items|" + auth + "|session_id=s1||new", web.Requests.Next());
				Assert.Equal("ok 201 created", h.Results.Next());
			}
		}

		[Fact]
		public void ErrorStatusesRefusalAndTimeoutReachTheirHandlers()
		{
			using (var stop = new System.Threading.CancellationTokenSource())
			using (var web = new WebServer())
			using (var h = RecordingHttpHandler.Open(new HTTPClient()))
			{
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
				h.Send("GET", "http://127.0.0.1:" + Loop.FreeTcpPort() + "/");
				// The transport waits 1000 ms past the message time-out, then reports code 0.
				h.Send("GET", web.Url + "slow", timeout: 300);
				h.Send("GET", web.Url + "missing");
				Assert.Equal("client 404 no such thing", h.Results.Next());
				Assert.Equal("server 500 broken", h.Results.Next());
				Assert.Equal("error -1", h.Results.Next());
				Assert.Equal("error 0", h.Results.Next());
				Assert.Equal("client 404 no such thing", h.Results.Next());
				stop.Cancel();
			}
		}
	}

	public class HttpServerTests
	{
		class Reply : IServerRequestHandler
		{
			public void HandleResponse(System.Net.Sockets.Socket socket, string request)
			{
				string first = request.Split("\r\n")[0];
				socket.Send(Loop.Bytes("HTTP/1.1 200 OK\r\nContent-Length: " + first.Length + "\r\nConnection: close\r\n\r\n" + first));
				socket.Close();
			}
		}

		[Fact]
		public void ServesARequestToItsHandlerUntilStopped()
		{
			int port = Loop.FreeTcpPort();
			var server = new HTTPServer();
			server.Initialise(port, new Reply());
			using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMilliseconds(Loop.WaitMs) })
			{
				Assert.Equal("GET /hello HTTP/1.1", http.GetStringAsync("http://127.0.0.1:" + port + "/hello").Result);
				server.StopListener();
				var refused = Assert.ThrowsAny<AggregateException>(() => http.GetStringAsync("http://127.0.0.1:" + port + "/").Result);
				Assert.IsType<SocketException>(refused.InnerException.InnerException);
			}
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
			return Task.Run(async () =>
			{
				while (!stop.IsCancellationRequested)
				{
					try
					{
						using (var c = await listener.AcceptTcpClientAsync(stop))
						using (var tls = new SslStream(c.GetStream()))
						{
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

		[Fact]
		public void HttpsAcceptsOnlyATrustedCertificate()
		{
			using (var key = RSA.Create(2048))
			{
				var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				var san = new SubjectAlternativeNameBuilder();
				san.AddIpAddress(IPAddress.Loopback);
				req.CertificateExtensions.Add(san.Build());
				using (var made = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
				using (var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null))
				using (var publicCert = X509CertificateLoader.LoadCertificate(made.RawData))
				using (var stop = new CancellationTokenSource())
				using (var h = RecordingHttpHandler.Open(new HTTPSClient()))
				using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
				{
					var listener = new TcpListener(IPAddress.Loopback, 0);
					listener.Start();
					var serving = Serve(listener, cert, stop.Token);
					string url = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/status";
					root.Open(OpenFlags.ReadWrite);
					try
					{
						h.Send("GET", url);
						Assert.Equal("error -1", h.Results.Next());
						root.Add(publicCert);
						h.Send("GET", url);
						Assert.Equal("ok 200 secure", h.Results.Next());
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
}
