/*
 * Exercises the UPnP and SDDP discoverers against a GroupResponder that joins the multicast group
 * and answers each search it hears with strings from a per-test function. The UPnP tests pair it
 * with a WebServer that serves a device description, so a found device carries fields read from
 * that XML after a GET on the reply's Location URL. The SDDP test checks which replies are kept,
 * then sends an offline notice straight to the host's address. Each test starts discovery, waits
 * on a BlockingCollection filled from the discoverer's events, then stops and disposes the
 * discoverer.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Janus.Discovery;
using Xunit;

namespace Janus.Tests
{
	/// <summary>
	/// The discoverers' UDP socket sends from this host's first IPv4 address (127.0.0.1 here). This
	/// responder joins the group on that address's interface, so it hears the search wherever it is
	/// sent from, and answers each search to its sender from Replies.
	/// </summary>
	sealed class GroupResponder : IDisposable
	{
		/// <summary>
		/// Multicast group address the responder binds to and joins; replies go back unicast to the
		/// searcher's endpoint.
		/// </summary>
		public static readonly IPAddress Group = IPAddress.Parse("239.255.255.250");
		/// <summary>
		/// One UDP socket both receives the searches and sends the replies through SendTo.
		/// </summary>
		readonly System.Net.Sockets.Socket _s = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		/// <summary>
		/// Cancelling this ends the pending ReceiveFromAsync; the loop then exits through its empty
		/// catch.
		/// </summary>
		readonly CancellationTokenSource _cts = new CancellationTokenSource();
		/// <summary>
		/// The receive loop; Dispose waits on it for at most Loop.WaitMs before closing the socket.
		/// </summary>
		readonly Task _loop;

		/// <summary>
		/// First IPv4 address in the host's DNS entry; it is both the interface the membership is
		/// made on and the only sender the loop answers.
		/// </summary>
		public static readonly IPAddress Local = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork);

		public GroupResponder(int port, Func<string, string[]> replies)
		{
			// ReuseAddress has to be set before Bind so that more than one socket can bind the
			// same port.
			_s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			_s.Bind(new IPEndPoint(Group, port));
			// The membership is added after Bind, on the Local interface only.
			_s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Group, Local));
			_loop = Task.Run(async () =>
			{
				// One buffer reused for every datagram; only the received prefix is decoded.
				var buf = new byte[2048];
				try
				{
					while (true)
					{
						// The fresh IPEndPoint(Any, 0) gives the address family of the sender the
						// call fills in.
						var got = await _s.ReceiveFromAsync(buf, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), _cts.Token);
						var from = (IPEndPoint)got.RemoteEndPoint;
						// Datagrams from any other address get no answer.
						if (!from.Address.Equals(Local)) continue;
						// The received prefix is decoded as ASCII and each string the function
						// returns is sent in order; an empty array means no answer.
						foreach (var reply in replies(Loop.Text(buf[..got.ReceivedBytes]))) SendTo(reply, from);
					}
				}
				catch (Exception) { }
			});
		}

		/// <summary>
		/// Encodes the text as ASCII and sends it as one datagram.
		/// </summary>
		public void SendTo(string text, IPEndPoint to) { _s.SendTo(Loop.Bytes(text), to); }

		public void Dispose()
		{
			// Cancel first so the loop can end, wait for it, and only then close the socket it
			// reads from.
			_cts.Cancel();
			_loop.Wait(Loop.WaitMs);
			_s.Close();
		}
	}

	public class DiscoveryTests
	{
		/// <summary>
		/// Served at the Location URL; the UpnpDevice fields asserted below are read from its
		/// friendlyName, manufacturer, modelName, serialNumber and UDN elements.
		/// </summary>
		const string Description = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>"
			+ "<deviceType>urn:acme:device:amp:1</deviceType><friendlyName>Amp</friendlyName><manufacturer>Acme</manufacturer>"
			+ "<manufacturerURL>http://acme.invalid/</manufacturerURL><modelDescription>Amplifier</modelDescription>"
			+ "<modelName>M1</modelName><modelNumber>1</modelNumber><serialNumber>42</serialNumber><UDN>uuid:amp-1</UDN>"
			+ "</device></root>";

		[Fact]
		public void UpnpFindsADeviceThatAnswersItsSearch()
		{
			// The web server returns the description for any path; the responder answers only an
			// M-SEARCH whose ST names the wanted type, with one reply lacking a location and one
			// pointing at desc.xml.
			using (var web = new WebServer { Respond = (c, b) => Task.FromResult((200, Description)) })
			using (new GroupResponder(1900, q => !q.StartsWith("M-SEARCH * HTTP/1.1\r\n") || !q.Contains("ST: urn:acme:device:amp:1\r\n")
				? new string[0]
				: new[] { "HTTP/1.1 200 OK\r\nST: urn:acme:device:amp:1\r\n\r\n", // no LOCATION: ignored
					"HTTP/1.1 200 OK\r\nST: urn:acme:device:amp:1\r\nLocation: " + web.Url + "desc.xml\r\n\r\n" }))
			{
				// Events may fire on another thread; the collection hands the device to the test
				// thread and Next fails after Loop.WaitMs.
				var found = new BlockingCollection<UpnpDevice>();
				var d = new UpnpDiscoverer();
				d.DeviceDiscovered += (s, dev) => found.Add(dev);
				d.StartDiscovery("urn:acme:device:amp:1");
				// The first and only device comes from the second reply, after its description has
				// been fetched.
				var amp = found.Next();
				Assert.Equal(("127.0.0.1", "Amp", "Acme", "M1", "42", "uuid:amp-1"),
					(amp.Ip, amp.FriendlyName, amp.Manufacturer, amp.ModelName, amp.SerialNumber, amp.Udn));
				// The description was fetched with a GET on the path from the Location header.
				Assert.StartsWith("GET /desc.xml", web.Requests.Next());
				d.StopDiscovery();
				Assert.False(d.DiscoveryOn);
				d.Dispose();
			}
		}

		[Fact]
		public void UpnpSearchesAllByDefault()
		{
			// The responder answers only a search with ST ssdp:all, so discovery with no type
			// given must send that.
			using (var web = new WebServer { Respond = (c, b) => Task.FromResult((200, Description)) })
			using (new GroupResponder(1900, q => !q.Contains("ST: ssdp:all\r\n") ? new string[0]
				: new[] { "HTTP/1.1 200 OK\r\nST: urn:acme:device:amp:1\r\nLocation: " + web.Url + "desc.xml\r\n\r\n" }))
			{
				var found = new BlockingCollection<UpnpDevice>();
				var d = new UpnpDiscoverer();
				d.DeviceDiscovered += (s, dev) => found.Add(dev);
				d.StartDiscovery();
				Assert.Equal("Amp", found.Next().FriendlyName);
				d.StopDiscovery();
				d.StartDiscovery();     // a restart raises the device once, not once per start
				// The restart brings exactly one more event; Quiet then checks that no second one
				// arrives within a second.
				found.Next();
				Assert.True(found.Quiet(1000));
				d.StopDiscovery();
				d.Dispose();
			}
		}

		/// <summary>
		/// Builds an SDDP message: the start line, then From, Host, Max-Age, Type, Manufacturer and
		/// Model headers, each ending in CRLF, then the driver text; passing "" leaves the Driver
		/// header out.
		/// </summary>
		static string Sddp(string start, string type, string driver = "Driver: \"amp.c4z\"\r\n")
		{
			return start + "\r\nFrom: \"127.0.0.1:1902\"\r\nHost: \"amp-1\"\r\nMax-Age: 1800\r\nType: \"" + type
				+ "\"\r\nManufacturer: \"Acme\"\r\nModel: \"M1\"\r\n" + driver;
		}

		[Fact]
		public void SddpFindsWantedDevicesAndHearsThemGoOffline()
		{
			// A SEARCH for acme:amp gets three replies in order: another type, the wanted type
			// without a Driver, and the wanted type with one.
			using (new GroupResponder(1902, q => !q.StartsWith("SEARCH acme:amp SDDP/1.0\r\n") ? new string[0]
				: new[] { Sddp("SDDP/1.0 200 OK", "other:thing:1"), Sddp("SDDP/1.0 200 OK", "acme:amp:2", ""), Sddp("SDDP/1.0 200 OK", "acme:amp:2") }))
			using (var notifier = new UdpClient(new IPEndPoint(GroupResponder.Local, 0)))
			{
				var found = new BlockingCollection<SDDPDevice>();
				var offline = new BlockingCollection<SDDPDevice>();
				var d = new SDDPDiscoverer();
				d.DeviceDiscovered += (s, dev) => found.Add(dev);
				d.DeviceOffline += (s, dev) => offline.Add(dev);
				// The requested "acme:amp" is matched by the reply type "acme:amp:2".
				d.StartDiscovery("acme:amp");
				// The unwanted type and the reply without a Driver came first and were dropped.
				var amp = found.Next();
				// MaxAge comes from Max-Age 1800 as a uint; HostName and Driver come without their
				// quotes.
				Assert.Equal(("127.0.0.1", "amp-1", 1800u, "acme:amp:2", "amp.c4z"), (amp.Ip, amp.HostName, amp.MaxAge, amp.ProductType, amp.Driver));

				// Its listener is bound to this host's address, not the group, so an announcement
				// reaches it sent to that address's SDDP port.
				var notify = Loop.Bytes(Sddp("NOTIFY OFFLINE SDDP/1.0", "acme:amp:2"));
				// The notifier is bound to Local, so the notice comes from the host's own address.
				notifier.Send(notify, notify.Length, new IPEndPoint(GroupResponder.Local, 1902));
				Assert.Equal("amp-1", offline.Next().HostName);

				// Restarted with a longer list, then a shorter one: the search starts again at its first type.
				d.StartDiscovery("other:thing", "acme:none");
				d.StartDiscovery("acme:amp");
				// Only a SEARCH for acme:amp is answered, so this event shows the restarted search
				// asked for that type.
				Assert.Equal("acme:amp:2", found.Next().ProductType);
				d.StopDiscovery();
				Assert.False(d.DiscoveryOn);
				d.Dispose();
			}
		}
	}
}
