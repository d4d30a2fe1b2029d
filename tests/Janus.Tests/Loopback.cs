/*
 * Shared loopback fixtures: Loop holds port, encoding and queue-wait helpers, LineDevice is a TCP
 * server that records and answers lines, and WebServer is an HttpListener that records requests
 * and replies through a replaceable function. Both servers accept in a background task, serve each
 * connection on its own task and push records into a BlockingCollection that tests read with Next,
 * which fails the test after WaitMs. Exceptions inside their loops end those loops quietly, which
 * is how disposal stops them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Janus.Tests
{
	/// <summary>Small shared helpers for tests that talk over 127.0.0.1.</summary>
	static class Loop
	{
		/// <summary>
		/// Default wait for Next, socket read time-outs and disposal waits.
		/// </summary>
		public const int WaitMs = 5000;

		/// <summary>
		/// Binds port 0 so the system picks a port, reads it, then releases it for the caller.
		/// </summary>
		public static int FreeTcpPort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public static int FreeUdpPort()
		{
			// Same for UDP; the using releases the port on return.
			using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
				return ((IPEndPoint)u.Client.LocalEndPoint).Port;
		}

		/// <summary>
		/// ASCII both ways; a character outside ASCII becomes '?'.
		/// </summary>
		public static byte[] Bytes(string s) { return Encoding.ASCII.GetBytes(s); }
		public static string Text(byte[] b) { return Encoding.ASCII.GetString(b); }

		/// <summary>Takes the next item or fails after the wait.</summary>
		public static T Next<T>(this BlockingCollection<T> items, int ms = WaitMs)
		{
			T item;
			// TryTake blocks for up to ms; the message names the wait.
			Assert.True(items.TryTake(out item, ms), "nothing arrived within " + ms + " ms");
			return item;
		}

		/// <summary>True if nothing arrives within the wait.</summary>
		public static bool Quiet<T>(this BlockingCollection<T> items, int ms)
		{
			T item;
			// An item that does arrive is taken and discarded.
			return !items.TryTake(out item, ms);
		}

		public static UdpClient UdpPeer()
		{
			var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			// Receives give up after WaitMs instead of blocking.
			u.Client.ReceiveTimeout = WaitMs;
			return u;
		}
	}

	/// <summary>
	/// A line-based TCP device on 127.0.0.1: each received line is recorded as "connection:line"
	/// and answered by Answer (null: no answer; Close: drop the connection). A closed connection is
	/// recorded as "n:closed".
	/// </summary>
	sealed class LineDevice : IDisposable
	{
		/// <summary>
		/// Returning this from Answer ends and closes the connection.
		/// </summary>
		public const string Close = "<close>";
		readonly TcpListener _listener;
		readonly CancellationTokenSource _cts = new CancellationTokenSource();
		readonly List<TcpClient> _clients = new List<TcpClient>();
		readonly Task _accepting;
		/// <summary>
		/// Incremented with Interlocked, so each connection gets its own number, starting at 1.
		/// </summary>
		int _connections;

		public readonly BlockingCollection<string> Seen = new BlockingCollection<string>();
		public Func<string, string> Answer = line => null;
		public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

		public LineDevice(int port = 0)
		{
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			// Accepting runs in the background from construction on.
			_accepting = Task.Run(AcceptLoop);
		}

		async Task AcceptLoop()
		{
			try
			{
				while (true)
				{
					var c = await _listener.AcceptTcpClientAsync(_cts.Token);
					// Kept so that Send and CloseAll reach it.
					lock (_clients) _clients.Add(c);
					_ = Task.Run(() => Serve(c, Interlocked.Increment(ref _connections)));
				}
			}
			catch (Exception) { }
		}

		async Task Serve(TcpClient c, int n)
		{
			try
			{
				var stream = c.GetStream();
				// ReadLineAsync splits on \n, \r or \r\n, and records lines without their ending.
				var reader = new StreamReader(stream, Encoding.ASCII);
				string line;
				while ((line = await reader.ReadLineAsync(_cts.Token)) != null)
				{
					Seen.Add(n + ":" + line);
					var reply = Answer(line);
					// Closing ends the loop; the connection is then closed and recorded as closed.
					if (reply == Close) break;
					if (reply != null)
					{
						// The reply is written as given; no line ending is added.
						var b = Encoding.ASCII.GetBytes(reply);
						await stream.WriteAsync(b, 0, b.Length, _cts.Token);
					}
				}
			}
			catch (Exception) { }
			c.Close();
			lock (_clients) _clients.Remove(c);
			// Nothing is recorded once disposal has begun.
			if (!_cts.IsCancellationRequested) Seen.Add(n + ":closed");
		}

		/// <summary>Writes to every open connection.</summary>
		public void Send(string text)
		{
			// The same bytes go to every open connection, under the lock.
			lock (_clients) foreach (var c in _clients) c.GetStream().Write(Encoding.ASCII.GetBytes(text));
		}

		public void CloseAll()
		{
			// Each close ends that connection's read, after which Serve removes and records it.
			lock (_clients) foreach (var c in _clients.ToArray()) c.Close();
		}

		public void Dispose()
		{
			// Cancel first, so the closes that follow are not recorded, then stop accepting.
			_cts.Cancel();
			_listener.Stop();
			CloseAll();
			_accepting.Wait(Loop.WaitMs);
		}
	}
}

namespace Janus.Tests
{
	/// <summary>
	/// An HttpListener on 127.0.0.1 that records each request as
	/// "METHOD path|Authorization|Cookie|X-Test|body" and answers through Respond.
	/// </summary>
	sealed class WebServer : IDisposable
	{
		readonly HttpListener _http = new HttpListener();
		public readonly string Url;
		public readonly BlockingCollection<string> Requests = new BlockingCollection<string>();
		public Func<HttpListenerContext, string, Task<(int, string)>> Respond = (c, b) => Task.FromResult((200, "ok"));

		public WebServer()
		{
			// A free TCP port makes the prefix unique to this server.
			Url = "http://127.0.0.1:" + Loop.FreeTcpPort() + "/";
			_http.Prefixes.Add(Url);
			_http.Start();
			// This loop ends when Close makes GetContextAsync throw.
			Task.Run(async () =>
			{
				try
				{
					while (true)
					{
						var ctx = await _http.GetContextAsync();
						// Each request runs on its own task, so a slow Respond holds up no others.
						_ = Task.Run(() => Serve(ctx));
					}
				}
				catch (Exception) { }
			});
		}

		async Task Serve(HttpListenerContext ctx)
		{
			try
			{
				var q = ctx.Request;
				// The body is read with the request's content encoding, so a declared charset
				// decides how it decodes.
				string body = new StreamReader(q.InputStream, q.ContentEncoding).ReadToEnd();
				// A missing header leaves its field empty.
				Requests.Add(q.HttpMethod + " " + q.Url.AbsolutePath + "|" + q.Headers["Authorization"] + "|" + q.Headers["Cookie"]
					+ "|" + q.Headers["X-Test"] + "|" + body);
				var (status, text) = await Respond(ctx, body);
				ctx.Response.StatusCode = status;
				var bytes = Encoding.UTF8.GetBytes(text);
				// Answers are always UTF-8 text.
				ctx.Response.ContentType = "text/plain; charset=utf-8";
				ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
				ctx.Response.Close();
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Closing the listener stops the accept loop.
		/// </summary>
		public void Dispose() { _http.Close(); }
	}
}
