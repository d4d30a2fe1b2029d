/*
 * Tests a WebSocket client class against an HttpListener server on localhost. Each test wires the
 * client's events into two blocking collections, drives the server side by hand, and then checks
 * what the client reports. The server task is started before Connect so that the listener is
 * already up when the upgrade request arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using JWebSocket = Janus.Comms.WebSocket;

namespace Janus.Tests
{
	public class WebSocketTests
	{
		/// <summary>
		/// Status changes queue in order, so each assertion takes the next one: true on connect,
		/// false on disconnect.
		/// </summary>
		readonly BlockingCollection<bool> _status = new BlockingCollection<bool>();
		readonly BlockingCollection<string> _rx = new BlockingCollection<string>();

		JWebSocket Client(int port)
		{
			var ws = new JWebSocket();
			ws.onConnectionStatusChanged += s => _status.Add(s);
			ws.onReceivedFromNetwork += d => _rx.Add(Loop.Text(d));
			// The path must match the listener prefix built in Server, or the handshake request is
			// not routed to it.
			ws.Initialise("127.0.0.1", port, "/ws/");
			return ws;
		}

		/// <summary>An HttpListener on 127.0.0.1 that accepts one WebSocket.</summary>
		static Task<System.Net.WebSockets.WebSocket> Server(HttpListener http, int port)
		{
			http.Prefixes.Add("http://127.0.0.1:" + port + "/ws/");
			http.Start();
			// Only the first incoming request is awaited and upgraded, so each listener serves
			// exactly one client.
			return Task.Run(async () => (System.Net.WebSockets.WebSocket)(await (await http.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket);
		}

		/// <summary>
		/// Each server-side call is cancelled after Loop.WaitMs, so a hung socket fails the test
		/// instead of blocking it.
		/// </summary>
		static CancellationToken Bounded() { return new CancellationTokenSource(Loop.WaitMs).Token; }

		static Task Send(System.Net.WebSockets.WebSocket ws, string text, bool end)
		{
			return ws.SendAsync(new ArraySegment<byte>(Loop.Bytes(text)), WebSocketMessageType.Text, end, Bounded());
		}

		[Fact]
		public void ConnectsSendsReceivesAndDisconnects()
		{
			int port = Loop.FreeTcpPort();
			using (var http = new HttpListener())
			{
				var accepted = Server(http, port);
				var ws = Client(port);
				ws.Connect();
				Assert.True(_status.Next());
				Assert.True(accepted.Wait(Loop.WaitMs));
				var server = accepted.Result;

				ws.SendData(Loop.Bytes("hello"));
				var buf = new byte[64];
				var got = server.ReceiveAsync(new ArraySegment<byte>(buf), Bounded()).Result;
				Assert.Equal(WebSocketMessageType.Binary, got.MessageType);
				Assert.Equal("hello", Loop.Text(buf[..got.Count]));

				// A message in two frames arrives as one.
				Send(server, "wor", false).Wait(Loop.WaitMs);
				// The first send passes end as false, so the message stays open until this frame
				// completes it.
				Send(server, "ld", true).Wait(Loop.WaitMs);
				Assert.Equal("world", _rx.Next());

				// A handler that throws leaves the next message whole.
				bool thrown = false;
				// Handlers run in subscription order, so the queueing handler from Client has
				// already stored "boom" before this one throws once.
				ws.onReceivedFromNetwork += d => { if (!thrown) { thrown = true; throw new InvalidOperationException(); } };
				Send(server, "boom", true).Wait(Loop.WaitMs);
				Assert.Equal("boom", _rx.Next());
				Send(server, "next", true).Wait(Loop.WaitMs);
				Assert.Equal("next", _rx.Next());

				// The receive is started before Disconnect so that the client's close frame is
				// captured.
				var closing = server.ReceiveAsync(new ArraySegment<byte>(buf), Bounded());
				ws.Disconnect();
				Assert.Equal(WebSocketMessageType.Close, closing.Result.MessageType);
				// The server's own close completes the closing handshake, after which the client
				// reports false.
				server.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", Bounded()).Wait(Loop.WaitMs);
				Assert.False(_status.Next());
				Assert.False(ws.IsConnected);
				ws.Dispose();
			}
		}

		[Fact]
		public void RefusedOrPeerClosedReportsDisconnected()
		{
			// Nothing listens on this port, so the first reported status is false.
			var refused = Client(Loop.FreeTcpPort());
			refused.Connect();
			Assert.False(_status.Next());
			refused.Dispose();

			int port = Loop.FreeTcpPort();
			using (var http = new HttpListener())
			{
				var accepted = Server(http, port);
				var ws = Client(port);
				ws.Connect();
				Assert.True(_status.Next());
				Assert.True(accepted.Wait(Loop.WaitMs));
				accepted.Result.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", Bounded()).Wait(Loop.WaitMs);
				Assert.False(_status.Next());
				Assert.False(ws.IsConnected);
				ws.Dispose();
			}
		}
	}
}
