/*
 * End-to-end tests that run BlazeWrapper against a BlazeAmplifier on a free local port and check
 * both sides: the command lines the amplifier received and its register values, and the events the
 * wrapper raised. BlazeRig builds the pair and runs optional register presets before the amplifier
 * starts. It returns only after the amplifier has received the last line of the start sequence, so
 * each test begins on a loaded state. BlazeEvents turns every wrapper event into a text line, and
 * a test can block until enough matching lines arrive, because replies and pushes come in on other
 * threads. Several tests change the shared CWS hub or the global debug settings and undo that in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BlazeAmp;
using Crestron.SimplSharp.WebScripting;
using Janus.Crestron.Blaze.PowerZone;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Janus.Tests
{
	/// <summary>Every event a wrapper raises, as "Name Field=value ... " lines.</summary>
	sealed class BlazeEvents
	{
		/// <summary>
		/// One line per raised event, added from whatever thread raises it. The list is also the
		/// monitor that Wait sleeps on and Sink pulses.
		/// </summary>
		private readonly List<string> _lines = new List<string>();

		/// <summary>
		/// Hooks a fresh Sink onto each public event of BlazeWrapper by reflection, so new events
		/// are recorded without changes here. Each handler type must accept (object, an EventArgs
		/// type), or CreateDelegate throws. Build this before Initialize, as Join does, or the
		/// connect events are missed.
		/// </summary>
		public BlazeEvents(BlazeWrapper wrapper)
		{
			foreach (var e in typeof(BlazeWrapper).GetEvents())
			{
				var sink = new Sink { Name = e.Name, Owner = this };
				e.AddEventHandler(wrapper, Delegate.CreateDelegate(e.EventHandlerType, sink, typeof(Sink).GetMethod("On")));
			}
		}

		class Sink
		{
			public string Name;
			public BlazeEvents Owner;
			public void On(object sender, EventArgs args)
			{
				// Each public field of the args becomes "Name=value " with a trailing space, e.g.
				// "MuteChanged Output=1 Value=1 ". That is why Count matches a prefix plus a
				// space, and "MuteChanged Output=1" does not match a line for Output=10.
				var line = Name + " " + string.Concat(args.GetType().GetFields().Select(f => f.Name + "=" + f.GetValue(args) + " "));
				lock (Owner._lines) { Owner._lines.Add(line); Monitor.PulseAll(Owner._lines); }
			}
		}

		/// <summary>Lines starting with these fields, e.g. "MuteChanged Output=1 Value=1".</summary>
		public int Count(string fields) { lock (_lines) return _lines.Count(l => l.StartsWith(fields + " ")); }

		/// <summary>
		/// Counts lines logged before the call too, so repeated waits on one rig add up unless
		/// Clear ran. Monitor.Wait releases the lock so Sink can add lines. A timed-out wait
		/// returns the result of one last count.
		/// </summary>
		public bool Wait(string fields, int times = 1, int ms = 5000)
		{
			var deadline = DateTime.UtcNow.AddMilliseconds(ms);
			lock (_lines)
				while (Count(fields) < times)
					if (deadline <= DateTime.UtcNow || !Monitor.Wait(_lines, deadline - DateTime.UtcNow)) return Count(fields) >= times;
			return true;
		}

		public void Clear() { lock (_lines) _lines.Clear(); }
	}

	/// <summary>A stand-in amplifier on a free port and a wrapper that has connected to it and loaded its state.</summary>
	sealed class BlazeRig : IDisposable
	{
		public readonly BlazeAmplifier Amp;
		public readonly BlazeWrapper W;
		public readonly BlazeEvents E;
		private readonly List<BlazeWrapper> _wrappers = new List<BlazeWrapper>();

		/// <summary>
		/// before runs on the amplifier ahead of Start, so its presets are in place when the
		/// wrapper first reads the state. Port 0 lets the system pick a free port, which Amp.Port
		/// then reports.
		/// </summary>
		public BlazeRig(bool dante = true, int analogInputs = 8, Action<BlazeAmplifier> before = null)
		{
			Amp = new BlazeAmplifier(dante, analogInputs);
			before?.Invoke(Amp);
			Amp.Start(0);
			W = Join(out E);
			// SUBSCRIBE DYN 0.2 is the last line of the start sequence, so the constructor returns
			// only after the wrapper has asked for the whole state.
			Assert.True(Amp.WaitForReceived("SUBSCRIBE DYN 0.2", 5000));
		}

		/// <summary>
		/// The events are hooked before Initialize so the first connection events are recorded.
		/// Every wrapper joined here is disposed with the rig unless Leave took it out first.
		/// </summary>
		public BlazeWrapper Join(out BlazeEvents events, string ip = "127.0.0.1")
		{
			var w = new BlazeWrapper();
			_wrappers.Add(w);
			events = new BlazeEvents(w);
			w.Initialize(ip, (ushort)Amp.Port);
			return w;
		}

		/// <summary>How many times the amplifier received exactly this line.</summary>
		public void Leave(BlazeWrapper w) { _wrappers.Remove(w); w.Dispose(); }

		/// <summary>
		/// Counts exact matches among all lines the amplifier received, holding the lock on
		/// Received while the list is read.
		/// </summary>
		public int Got(string line) { lock (Amp.Received) return Amp.Received.Count(l => l == line); }

		/// <summary>
		/// Polls every 20 ms, for values the tests read rather than events the wrapper raises.
		/// Returns false once the deadline passes without the condition holding.
		/// </summary>
		public static bool Until(Func<bool> condition, int ms = 5000)
		{
			var deadline = DateTime.UtcNow.AddMilliseconds(ms);
			while (!condition()) { if (DateTime.UtcNow > deadline) return false; Thread.Sleep(20); }
			return true;
		}

		public void Dispose()
		{
			foreach (var w in _wrappers) w.Dispose();
			Amp.Stop();
		}
	}

	public class BlazeTests
	{
		[Fact]
		public void ConnectSendsTheStartSequenceAndLoadsTheState()
		{
			// ZONE-H is output 8, channel 300 is input 10, and MIX-2.GAIN-200 is mix 2's gain for
			// input 9, as the expected events below show.
			using var rig = new BlazeRig(before: amp =>
			{
				amp.Set("SYSTEM.STATUS.STATE", "ON");
				amp.Set("ZONE-H.GAIN", "-20");
				amp.Set("ZONE-H.MUTE", "1");
				amp.Set("ZONE-H.PRIMARY_SRC", "300");
				amp.Set("ZONE-H.DUCK.MODE", "OVERRIDE");
				amp.Set("MIX-2.GAIN-200", "-15");
			});
			// Take(12) checks the order of the start sequence only; any lines sent after it are
			// not compared.
			lock (rig.Amp.Received)
				Assert.Equal(new[] { "GET ZONE.COUNT", "GET SYSTEM.STATUS.STATE", "GET ZONE-*GAIN", "GET ZONE-*MUTE",
					"GET ZONE-*PRIMARY_SRC", "GET ZONE-*DUCK.MODE", "GET MIX.COUNT", "GET IN-300.NAME", "GET IN-107.NAME",
					"GET MIX-*GAIN-*", "SUBSCRIBE REG", "SUBSCRIBE DYN 0.2" }, rig.Amp.Received.Take(12));
			// In these expectations a zone's native level is its gain plus 80: -20 dB gives 60,
			// which is 75 percent of 80. A mix gain's native level is its gain plus 60: -15 dB
			// gives 45.
			foreach (var e in new[] { "ConnectionStatusChanged State=1 Status=CONNECTED", "PowerStatusChanged Value=ON",
				"VolumeNativeChanged Output=8 Value=60 Text=-20", "VolumePercentageChanged Output=8 Value=75",
				"VolumeAnalogChanged Output=1 Value=32767", "MuteChanged Output=8 Value=1", "AudioSwitchChanged Output=8 Value=10",
				"DuckingModeChanged Output=8 Value=2", "MixCountChanged Value=2", "MixInputVolumeNativeChanged Mix=2 Input=9 Value=45 Text=-15" })
				Assert.True(rig.E.Wait(e), e);
		}

		[Fact]
		public void RoutesASourceToAZone()
		{
			using var rig = new BlazeRig();
			// Input 3 goes out as channel 102. Analog input n is channel 99 + n throughout these
			// tests, as with 101 for input 2 and 107 for input 8.
			rig.W.SetOutputToInput(2, 3);
			Assert.True(rig.E.Wait("AudioSwitchChanged Output=2 Value=3"));
			Assert.Equal("102", rig.Amp.Get("ZONE-B.PRIMARY_SRC"));
		}

		[Fact]
		public void SetsAndRampsZoneVolume()
		{
			using var rig = new BlazeRig();
			// Three scales for one gain: native 60 is -20 dB, 25 percent is native 20 or -60 dB,
			// and analog 65535 is full scale, 0 dB.
			rig.W.SetVolumeNativeLevel(1, 60);
			rig.W.SetVolumePercentageLevel(2, 25);
			rig.W.SetVolumeAnalogLevel(3, 65535);
			Assert.True(rig.E.Wait("VolumeNativeChanged Output=1 Value=60 Text=-20"));
			Assert.True(rig.Amp.WaitForReceived("SET ZONE-B.GAIN -60", 5000));
			Assert.True(rig.Amp.WaitForReceived("SET ZONE-C.GAIN 0", 5000));

			// The ramp's first step must arrive as -38 dB. After VolumeStop, the gain read 300 ms
			// later must hold for another 700 ms, and VolumeDown must then bring it below that
			// value.
			rig.W.VolumeUp(4);
			Assert.True(rig.Amp.WaitForReceived("SET ZONE-D.GAIN -38", 5000));
			rig.W.VolumeStop(4);
			Thread.Sleep(300);                                     // a step already queued still lands
			var sent = rig.Amp.Get("ZONE-D.GAIN");
			Thread.Sleep(700);
			Assert.Equal(sent, rig.Amp.Get("ZONE-D.GAIN"));
			rig.W.VolumeDown(4);
			Assert.True(BlazeRig.Until(() => int.Parse(rig.Amp.Get("ZONE-D.GAIN")) < int.Parse(sent)));
			rig.W.VolumeStop(4);
		}

		[Fact]
		public void MutesFromTheCachedState()
		{
			using var rig = new BlazeRig();
			// Drops the lines raised during start-up, so the waits below see only what these calls
			// cause.
			rig.E.Clear();
			rig.W.MuteOn(1);
			rig.W.MuteOn(1);        // already muted: not sent again
			rig.W.MuteToggle(1);    // muted, so it unmutes
			Assert.True(rig.E.Wait("MuteChanged Output=1 Value=0"));
			rig.W.MuteOff(1);       // already unmuted: not sent
			rig.W.MuteOn(2);        // replies come in order: once this one is in, nothing else is pending
			Assert.True(rig.E.Wait("MuteChanged Output=2 Value=1"));
			// The toggle's tagged SET replaces the first one while that is still queued.
			Assert.InRange(rig.Got("SET ZONE-A.MUTE 1"), 0, 1);
			Assert.Equal(1, rig.Got("SET ZONE-A.MUTE 0"));
			Assert.Equal("0", rig.Amp.Get("ZONE-A.MUTE"));
		}

		[Fact]
		public void SetsOutputDucking()
		{
			using var rig = new BlazeRig();
			// Ducking mode 1 is DUCKER; the first test pairs OVERRIDE with 2.
			rig.W.SetOutputDucking(2, 1);
			Assert.True(rig.E.Wait("DuckingModeChanged Output=2 Value=1"));
			Assert.Equal("DUCKER", rig.Amp.Get("ZONE-B.DUCK.MODE"));
		}

		[Fact]
		public void SetsMixInputGains()
		{
			using var rig = new BlazeRig();
			// Mix calls are checked against MIX.COUNT, so wait until the wrapper has read it (2
			// here) before setting any mix gain.
			Assert.True(rig.E.Wait("MixCountChanged Value=2"));
			rig.W.SetMixInputVolumeNativeLevel(1, 102, 45);        // by channel
			rig.W.SetMixInputVolumePercentageLevel(2, 9, 50);      // by input: 9 is S/PDIF
			rig.W.SetMixInputVolumeAnalogLevel(1, 10, 0);          // 0 is sent as the mute gain
			// 45 is -15 dB, and 50 percent of 60 is native 30, or -30 dB. Channel 102 is reported
			// as input 3.
			Assert.True(rig.E.Wait("MixInputVolumeNativeChanged Mix=1 Input=3 Value=45 Text=-15"));
			Assert.True(rig.Amp.WaitForReceived("SET MIX-2.GAIN-200 -30", 5000));
			Assert.True(rig.Amp.WaitForReceived("SET MIX-1.GAIN-300 -144", 5000));
			Assert.Equal(45, rig.W.GetMixInputVolumeNative(1, 102));
		}

		[Fact]
		public void InputVisibilityFollowsTheAmplifierAndItsStereoPairs()
		{
			using (var rig = new BlazeRig())
			{
				Assert.True(rig.W.GetInputVisible(107) && rig.W.GetInputVisible(300));
				// Channel 104 is input 5, so a stereo flag there pairs inputs 5 and 6 and hides
				// the second one.
				rig.Amp.Set("IN-104.STEREO", "1");
				rig.Join(out var events);                          // a joining wrapper asks for the stereo state
				// The stereo reply reaches the first wrapper's events as well, because both
				// wrappers use the one connection to this address.
				Assert.True(rig.E.Wait("AnalogIn56IsStereoChanged Value=1"));
				Assert.False(rig.W.GetInputVisible(105));          // the second channel of pair 5/6
				Assert.True(rig.W.GetInputVisible(104) && rig.W.GetInputVisible(106));
			}
			// Without Dante and with four analog inputs, channel 103 (input 4) and S/PDIF on 200
			// stay visible, while 104 (input 5) and 300 (input 10) are hidden.
			using (var rig = new BlazeRig(dante: false, analogInputs: 4))
			{
				Assert.False(rig.W.GetInputVisible(104));
				Assert.False(rig.W.GetInputVisible(300));
				Assert.True(rig.W.GetInputVisible(103) && rig.W.GetInputVisible(200));
			}
		}

		[Fact]
		public void SwitchesPowerIdentifiesAndAlignsPower()
		{
			using var rig = new BlazeRig();
			rig.W.IdentifyUnit(1);                                 // powers on first
			Assert.True(rig.E.Wait("PowerStatusChanged Value=ON"));
			Assert.True(BlazeRig.Until(() => rig.Amp.Get("SETUP.SYSTEM.LOCATING") == "1"));
			rig.W.IdentifyUnit(0);
			// Cleared before each power change, so every wait matches the new PowerStatusChanged
			// and not an earlier one.
			rig.E.Clear();
			rig.W.SetPower(0);
			Assert.True(rig.E.Wait("PowerStatusChanged Value=STANDBY"));
			Assert.Equal("0", rig.Amp.Get("SETUP.SYSTEM.LOCATING"));

			rig.E.Clear();
			rig.W.SetOutputToInput(1, 2);
			rig.W.AlignPower();                                    // a zone has a source: on
			Assert.True(rig.E.Wait("PowerStatusChanged Value=ON"));
			rig.E.Clear();
			rig.W.SetOutputToInput(1, 0);
			rig.W.AlignPower();                                    // no zone has a source: off
			Assert.True(rig.E.Wait("PowerStatusChanged Value=STANDBY"));
			// POWER_ON was sent once by IdentifyUnit and once by the first AlignPower.
			Assert.Equal(2, rig.Got("POWER_ON"));
		}

		[Fact]
		public void UnsolicitedChangesReachTheEvents()
		{
			using var rig = new BlazeRig();
			// A change pushed while a command waits for its reply comes before that reply.
			rig.Amp.Log = line => { if (line.EndsWith("< SET ZONE-A.MUTE 1")) rig.Amp.Set("ZONE-C.GAIN", "-10"); };
			rig.W.MuteOn(1);
			Assert.True(rig.E.Wait("VolumeNativeChanged Output=3 Value=70"));
			rig.Amp.Log = null;

			var pushes = new (string, string, string)[]
			{
				("ZONE-C.GAIN", "-20", "VolumeNativeChanged Output=3 Value=60"),
				("ZONE-D.MUTE", "1", "MuteChanged Output=4 Value=1"),
				("ZONE-E.PRIMARY_SRC", "200", "AudioSwitchChanged Output=5 Value=9"),
				("ZONE-F.DUCK.MODE", "DUCKER", "DuckingModeChanged Output=6 Value=1"),
				("MIX-1.GAIN-101", "-30", "MixInputVolumeNativeChanged Mix=1 Input=2 Value=30"),
				("SYSTEM.STATUS.STATE", "ON", "PowerStatusChanged Value=ON"),
				("SYSTEM.STATUS.SIGNAL_IN", "PRESENT", "SignalInStatusChanged Value=PRESENT"),
				("SYSTEM.STATUS.SIGNAL_OUT", "ACTIVE", "SignalOutStatusChanged Value=ACTIVE"),
				("IN-102.DYN.SIGNAL", "0", "InputSignalChanged Input=3 Value=0"),
				("IN-101.DYN.CLIP", "1", "InputClipChanged Input=2 Value=1"),
				("ZONE-G.DYN.SIGNAL", "0", "ZoneSignalChanged Output=7 Value=0"),
			};
			// All registers change first and the events are awaited afterwards. Since Wait also
			// counts earlier lines, the order in which the events arrive does not matter.
			foreach (var (register, value, _) in pushes) rig.Amp.Set(register, value);
			foreach (var (_, _, e) in pushes) Assert.True(rig.E.Wait(e), e);
		}

		[Fact]
		public void TwoWrappersOnOneAddressShareOneConnection()
		{
			using var rig = new BlazeRig();
			var second = rig.Join(out var events);
			// GET IN-*.STEREO is sent for the joining wrapper. Waiting for it shows that the
			// second wrapper has attached before the client count is checked.
			Assert.True(rig.Amp.WaitForReceived("GET IN-*.STEREO", 5000));
			Assert.Equal(1, rig.Amp.ClientCount);
			rig.Amp.Set("ZONE-B.GAIN", "-30");
			Assert.True(rig.E.Wait("VolumeNativeChanged Output=2 Value=50") && events.Wait("VolumeNativeChanged Output=2 Value=50"));

			rig.Leave(second);                                     // the other wrapper keeps the connection
			rig.W.MuteOn(3);
			Assert.True(rig.E.Wait("MuteChanged Output=3 Value=1"));
			Assert.Equal(1, rig.Amp.ClientCount);
			rig.Leave(rig.W);                                      // the last one closes it
			Assert.True(BlazeRig.Until(() => rig.Amp.ClientCount == 0));
		}

		[Fact]
		public void TwoWrappersLeavingAtOnceCloseTheSharedConnection()
		{
			var amp = new BlazeAmplifier();
			amp.Start(0);
			try
			{
				// Both wrappers target one address, so they share the single connection whose
				// closing is under test.
				var pair = new[] { new BlazeWrapper(), new BlazeWrapper() };
				foreach (var w in pair) w.Initialize("127.0.0.1", (ushort)amp.Port);
				Assert.True(amp.WaitForReceived("SUBSCRIBE DYN 0.2", 5000));
				var leaving = pair.Select(w => new Thread(w.Dispose)).ToArray();
				using (BlazeWrapper._instances.Acquire())          // both leave while the shared table is held
				{
					foreach (var t in leaving) t.Start();
					// Both Dispose threads start while the table is held, so their removals meet
					// as soon as it is released.
					Thread.Sleep(300);
				}
				foreach (var t in leaving) t.Join();
				Assert.True(BlazeRig.Until(() => amp.ClientCount == 0));
			}
			finally { amp.Stop(); }
		}

		[Fact]
		public void DisconnectsAndReconnects()
		{
			using var rig = new BlazeRig();
			rig.W.Disconnect();
			Assert.True(rig.E.Wait("ConnectionStatusChanged State=0 Status=DISCONNECTED"));
			Assert.True(BlazeRig.Until(() => rig.Amp.ClientCount == 0));
			rig.W.Connect();
			// Waits count every line since the rig was built. So 2 means the connect after the
			// initial one, and after Reconnect there are two State=0 lines and three State=1
			// lines.
			Assert.True(rig.E.Wait("ConnectionStatusChanged State=1", 2));
			// Each state load sends SUBSCRIBE REG once, so its count gives the number of loads:
			// one initial, one after Connect and one after Reconnect.
			Assert.True(BlazeRig.Until(() => rig.Got("SUBSCRIBE REG") == 2));   // the state is loaded again
			rig.W.Reconnect();
			Assert.True(rig.E.Wait("ConnectionStatusChanged State=0", 2));
			Assert.True(rig.E.Wait("ConnectionStatusChanged State=1", 3));
			Assert.True(BlazeRig.Until(() => rig.Got("SUBSCRIBE REG") == 3));
		}

		[Fact]
		public void ConsoleCommandRunsEachDebugVerb()
		{
			using var rig = new BlazeRig();
			// The finally sets level 0 and max length 10000 again, because these settings outlive
			// the test.
			try
			{
				new BlazeWrapper().ConsoleCommand("debug level 2; debug maxlength 500");   // before Initialize
				var status = Debug.Debug.ConsoleCommand(new[] { "debug", "status" });
				Assert.Contains("Debug level: 2", status);
				Assert.Contains("Max output length: 500", status);
				rig.W.ConsoleCommand("debug level 1");
				Assert.Contains("Debug level: 1", Debug.Debug.ConsoleCommand(new[] { "debug", "status" }));
			}
			finally { Debug.Debug.ConsoleCommand(new[] { "debug", "level", "0" }); Debug.Debug.ConsoleCommand(new[] { "debug", "maxlength", "10000" }); }
		}

		[Fact]
		public void CwsHubListsTheRouteAndItsDebugEndpointAnswersAndStreams()
		{
			using var rig = new BlazeRig();
			using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
			var root = "http://127.0.0.1:" + HttpCwsServer.Port + "/janus2/slot1";
			string Get(string url, HttpStatusCode code = HttpStatusCode.OK)
			{
				var r = http.GetAsync(url).Result;
				Assert.Equal(code, r.StatusCode);
				return r.Content.ReadAsStringAsync().Result;
			}
			Assert.Contains("/janus2/slot1/blaze", JObject.Parse(Get(root))["paths"].Values<string>());
			Assert.Contains("Debug level", (string)JObject.Parse(Get(root + "/blaze/debug?consolecommand=debug%20status"))["output"]);
			Get(root + "/blaze/other", HttpStatusCode.NotFound);

			using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, FreeUdpPortBelow32768()));
			udp.Client.ReceiveTimeout = 3000;
			var port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
			try
			{
				// attach sends later console output to this UDP port, so the status command after
				// it must arrive as a datagram.
				Get(root + "/blaze/debug?port=" + port + "&attach=127.0.0.1");
				Get(root + "/blaze/debug?consolecommand=debug%20status");
				IPEndPoint from = null;
				while (!Encoding.ASCII.GetString(udp.Receive(ref from)).Contains("Debug level")) { }   // throws on time-out
			}
			finally { Get(root + "/blaze/debug?remove=127.0.0.1&port=8900"); }
		}

		sealed class Route : Janus.CWS.IJanusCws
		{
			public string CwsRoute { get; set; }
			public void HandleCwsContext(object context) { ((HttpCwsContext)context).Response.Write(CwsRoute, true); }
		}

		[Fact]
		public void CwsHubSendsARequestToTheLongestRouteItStartsWith()
		{
			// Each route writes its own path as the reply, so the body names the route that
			// handled the request.
			var routes = new[] { new Route { CwsRoute = "/hubtest" }, new Route { CwsRoute = "/hubtest/longer" } };
			foreach (var r in routes) Assert.NotNull(Janus.CWS.JanusCwsServer.Get.RegisterCws(r));
			try
			{
				using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
				var root = "http://127.0.0.1:" + HttpCwsServer.Port + "/janus2/slot1";
				Assert.Equal("/hubtest/longer", http.GetStringAsync(root + "/hubtest/longer/x").Result);
				Assert.Equal("/hubtest", http.GetStringAsync(root + "/hubtest/x").Result);
			}
			finally { foreach (var r in routes) Janus.CWS.JanusCwsServer.Get.RemoveCws(r); }
		}

		/// <summary>The endpoint parses its port as a 16-bit signed number.</summary>
		static int FreeUdpPortBelow32768()
		{
			// Starts at 20000 plus the process id mod 1000 (id 12345 gives 20345) and steps by 7.
			// It binds each candidate briefly and returns the first that binds. The probe socket
			// is closed before the caller binds the port.
			for (int p = 20000 + Environment.ProcessId % 1000; ; p += 7)
				try { using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, p)); return p; }
				catch (SocketException) { }
		}

		[Fact]
		public void RejectsWhatTheCodeChecksAndGoesOnAfterARefusal()
		{
			using var rig = new BlazeRig();
			Assert.True(rig.E.Wait("MixCountChanged Value=2"));
			rig.E.Clear();
			// Only non-GET lines count, so the check below sees just what the following calls
			// sent.
			int before; lock (rig.Amp.Received) before = rig.Amp.Received.Count(l => !l.StartsWith("GET"));
			rig.W.SetOutputToInput(9, 1);                          // output out of range
			rig.W.SetOutputToInput(1, 22);                         // input out of range
			rig.W.SetVolumeNativeLevel(9, 10);
			rig.W.MuteOn(0);
			rig.W.SetMixInputVolumePercentageLevel(3, 1, 50);      // beyond MIX.COUNT
			rig.W.SetOutputDucking(1, -1);                         // sent, and refused by the amplifier
			rig.W.MuteOn(2);
			// A marker: replies come in order, so once this event is in, the calls above have all
			// been handled.
			Assert.True(rig.E.Wait("MuteChanged Output=2 Value=1"));
			lock (rig.Amp.Received)
				Assert.Equal(new[] { "SET ZONE-A.DUCK.MODE UNKNOWN", "SET ZONE-B.MUTE 1" }, rig.Amp.Received.Where(l => !l.StartsWith("GET")).Skip(before));
			// The amplifier refused UNKNOWN, so no ducking event came and zone A kept OFF.
			Assert.Equal(0, rig.E.Count("DuckingModeChanged"));
			Assert.Equal("OFF", rig.Amp.Get("ZONE-A.DUCK.MODE"));

			var bad = rig.Join(out var events, "127.0.0");             // malformed address: no connection
			Thread.Sleep(500);
			Assert.False(bad.Connected);
			// Still one client: the malformed address never opened a second connection.
			Assert.Equal(1, rig.Amp.ClientCount);
			Assert.Equal(0, events.Count("ConnectionStatusChanged"));
		}

		[Fact]
		public void ARetryAfterATimeOutStillMatchesTheEcho()
		{
			var amp = new BlazeAmplifier();
			// The delay happens once, because Interlocked.Exchange returns 0 only to the first
			// caller.
			int held = 0;
			// The first command waits 5.5 s for its reply, past the 5 s time-out, so it is sent again.
			amp.Log = line => { if (line.EndsWith("< GET ZONE.COUNT") && Interlocked.Exchange(ref held, 1) == 0) Thread.Sleep(5500); };
			amp.Start(0);
			var w = new BlazeWrapper();
			var events = new BlazeEvents(w);
			try
			{
				w.Initialize("127.0.0.1", (ushort)amp.Port);
				// Reaching GET SYSTEM.STATUS.STATE, the next line of the start sequence, shows
				// that the retried GET ZONE.COUNT was matched. 9 s leaves room for the 5.5 s hold.
				Assert.True(amp.WaitForReceived("GET SYSTEM.STATUS.STATE", 9000));
				// No State=0 event, so the time-out did not drop the connection.
				Assert.Equal(0, events.Count("ConnectionStatusChanged State=0"));
			}
			finally { w.Dispose(); amp.Stop(); }
		}
	}
}
