/*
 * Exercises TCPSocketClient, UDP and UDPBroadcast against loopback peers. Each client's events
 * feed BlockingCollections, so a test steps through status changes, received data and sent-byte
 * counts in the order the client raises them, with Next waiting for each item. The TCP tests use
 * LineDevice as the far end, whose Seen log records each line and each close, tagged with the
 * connection number. The UDP tests use a plain UdpClient as the peer.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Janus.Comms;
using Status = Janus.Comms.Socket.J_SocketStatus;
using Xunit;

namespace Janus.Tests
{
	public class TcpSocketClientTests
	{
		/// <summary>
		/// Handlers are attached before the caller runs Connect, so the first status change cannot
		/// be missed.
		/// </summary>
		static TCPSocketClient Client(int port, BlockingCollection<bool> status, BlockingCollection<string> rx)
		{
			var c = new TCPSocketClient();
			c.Initialise("127.0.0.1", port, 1024);
			c.onConnectionStatusChanged += s => status.Add(s);
			c.onReceivedFromNetwork += d => rx.Add(Loop.Text(d));
			return c;
		}

		[Fact]
		public void ConnectsSendsReceivesAndDisconnects()
		{
			using (var dev = new LineDevice { Answer = l => "echo " + l + "\n" })
			{
				var status = new BlockingCollection<bool>();
				var rx = new BlockingCollection<string>();
				var c = Client(dev.Port, status, rx);
				c.Connect();
				Assert.True(status.Next());
				Assert.True(c.IsConnected);
				c.SendData(Loop.Bytes("hello\n"));
				// "1:" is the device's number for the first connection it accepted.
				Assert.Equal("1:hello", dev.Seen.Next());
				Assert.Equal("echo hello\n", rx.Next());
				c.Disconnect();
				Assert.False(status.Next());
				Assert.Equal("1:closed", dev.Seen.Next());
				c.Dispose();
			}
		}

		[Fact]
		public void RefusedNeverConnectsAndPeerCloseReportsDisconnected()
		{
			var refusedStatus = new BlockingCollection<bool>();
			var refused = Client(Loop.FreeTcpPort(), refusedStatus, new BlockingCollection<string>());
			refused.Connect();
			// A refused connection raises no event, so the test can only wait a fixed time and
			// then check that no true arrived.
			System.Threading.Thread.Sleep(500);
			Assert.DoesNotContain(true, refusedStatus);
			Assert.False(refused.IsConnected);
			refused.Dispose();

			using (var dev = new LineDevice())
			{
				var status = new BlockingCollection<bool>();
				var c = Client(dev.Port, status, new BlockingCollection<string>());
				c.Connect();
				Assert.True(status.Next());
				c.SendData(Loop.Bytes("x\n"));
				dev.Seen.Next();
				// The close comes from the device side, so the false status must be raised without
				// any call on the client.
				dev.CloseAll();
				Assert.False(status.Next());
				c.Dispose();
			}
		}

		[Fact]
		public void AnAsyncSendCutShortByDisconnectCountsNoBytes()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0); // never reads, so a big send stays pending
			listener.Start();
			var status = new BlockingCollection<bool>();
			var sent = new BlockingCollection<int>();
			var c = Client(((IPEndPoint)listener.LocalEndpoint).Port, status, new BlockingCollection<string>());
			c.DataTX += (s, n) => sent.Add(n);
			c.Connect();
			Assert.True(status.Next());
			// 32 << 20 is 32 MiB, far more than the socket buffers take while the listener never
			// reads, so the send is still pending when Disconnect runs.
			c.SendDataASync(new byte[32 << 20]);
			c.Disconnect();
			// The send that was cut short reports 0 bytes through DataTX, not a partial count.
			Assert.Equal(0, sent.Next());
			c.Dispose();
			listener.Stop();
		}
	}

	public class UdpTests
	{
		[Fact]
		public void UdpSendsAndReceivesDatagrams()
		{
			using (var peer = Loop.UdpPeer())
			{
				var status = new BlockingCollection<Status>();
				var rx = new BlockingCollection<string>();
				var udp = new UDP();
				udp.SocketStatusChange += (s, st) => status.Add(st);
				udp.DataRX += (s, d) => rx.Add(Loop.Text(d));
				// ConnectTo raises CONNECTED for UDP as well, though UDP has no handshake.
				udp.ConnectTo("127.0.0.1", ((IPEndPoint)peer.Client.LocalEndPoint).Port);
				Assert.Equal(Status.CONNECTED, status.Next());

				udp.SendData(Loop.Bytes("ping"));
				// Receive fills in the sender's endpoint, and the reply is then addressed to it.
				var from = new IPEndPoint(IPAddress.Any, 0);
				Assert.Equal("ping", Loop.Text(peer.Receive(ref from)));
				peer.Send(Loop.Bytes("pong"), 4, from);
				Assert.Equal("pong", rx.Next());

				// After Disconnect the remote end is gone: a send goes nowhere and counts 0 bytes.
				var sent = new BlockingCollection<int>();
				udp.DataTX += (s, n) => sent.Add(n);
				udp.Disconnect();
				Assert.Equal(Status.DISCONNECTED, status.Next());
				udp.SendData(Loop.Bytes("late"));
				Assert.Equal(0, sent.Next());
				peer.Client.ReceiveTimeout = 300;
				// With a 300 ms receive timeout, Receive on a socket with nothing waiting throws
				// SocketException, so the late datagram never arrived.
				Assert.Throws<SocketException>(() => peer.Receive(ref from));
				udp.Dispose();
			}
		}

		[Fact]
		public void UdpBroadcastHearsItsPortAndItsOwnSends()
		{
			int port = Loop.FreeUdpPort();
			var status = new BlockingCollection<Status>();
			var rx = new BlockingCollection<string>();
			var b = new UDPBroadcast();
			b.SocketStatusChange += (s, st) => status.Add(st);
			b.DataRX += (s, d) => rx.Add(Loop.Text(d));
			b.ConnectTo("127.0.0.1", port);
			Assert.Equal(Status.CONNECTED, status.Next());
			Assert.True(b.IsConnected);
			// Connecting again gives up the port it holds first.
			b.ConnectTo("127.0.0.1", port);
			Assert.Equal(Status.CONNECTED, status.Next());
			using (var peer = Loop.UdpPeer())
				peer.Send(Loop.Bytes("announce"), 8, new IPEndPoint(IPAddress.Loopback, port));
			Assert.Equal("announce", rx.Next());
			// It listens on the port it sends to, so a send to this machine comes back to it.
			b.SendData(Loop.Bytes("query"));
			Assert.Equal("query", rx.Next());
			b.Disconnect();
			Assert.Equal(Status.DISCONNECTED, status.Next());
			Assert.False(b.IsConnected);
			b.Dispose();
			// Disposing an instance that never connected must not throw.
			new UDPBroadcast().Dispose(); // never connected
		}
	}
}
