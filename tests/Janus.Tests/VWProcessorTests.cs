using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Threading;
using Crestron.SimplSharp.WebScripting;
using Newtonsoft.Json.Linq;
using VWProcessorSharp;
using VWProcessorSim;
using Xunit;

namespace Janus.Tests
{
	/// <summary>
	/// The video-wall stand-in on 127.0.0.1:80 (2 canvases; windows 1,3 and storyboards 1,3 on canvas 1) and one
	/// driver started on it as the SIMPL+ program starts it; every callback is kept as the example prints it.
	/// </summary>
	public sealed class VideoWallFixture : IDisposable
	{
		public const string Ip = "127.0.0.1";
		/// <summary>
		/// The assertions on the window joins 2[1..4] and the canvas joins 1[1..2] rely on these
		/// counts.
		/// </summary>
		public readonly VideoWallProcessor Sim = new VideoWallProcessor(windows: 4, canvases: 2, storyboards: 4);
		public readonly VWProcessorCS Vw = new VWProcessorCS();
		/// <summary>
		/// Lines are kept in arrival order, and every access takes the lock. Add pulses the lock so
		/// WaitFor wakes on each new line.
		/// </summary>
		readonly List<string> _lines = new List<string>();

		public VideoWallFixture()
		{
			Sim.Start(Ip, 80);
			Vw.AnalogOutCallbackFn = (join, value) => Add("AnalogOut " + join + " = " + value);
			Vw.AnalogOutArrayCallbackFn = (join, index, value) => Add("AnalogOutArray " + join + "[" + index + "] = " + value);
			Vw.DigitalOutCallbackFn = (join, value) => Add("DigitalOut " + join + " = " + value);
			Vw.DigitalOutArrayCallbackFn = (join, index, value) => Add("DigitalOutArray " + join + "[" + index + "] = " + value);
			Vw.StrOutCallbackFn = (join, value) => Add("StrOut " + join + " = " + value);
			Vw.StrOutArrayCallbackFn = (join, index, value) => Add("StrOutArray " + join + "[" + index + "] = " + value);
			// The connection opens only after a delay, so the wait has a 30 s timeout and starts
			// from index 0. If it fails, the message lists every line seen.
			Vw.InitializeConnections(0, Ip, "admin", "secret", 4, 1);
			// The driver connects 10 s after InitializeConnections; canvas 2's preset is the last line of the sync.
			if (!WaitFor(0, 30000, "StrOut 1 = CONNECTED", "AnalogOutArray 2[2] = 0"))
				throw new TimeoutException("the driver did not connect: " + string.Join(" | ", Lines()));
		}

		void Add(string line) { lock (_lines) { _lines.Add(line); Monitor.PulseAll(_lines); } }

		/// <summary>
		/// Mark is the index the next line will take, so WaitFor(Mark, …) looks only at lines
		/// reported after the action.
		/// </summary>
		public int Mark { get { lock (_lines) return _lines.Count; } }

		public List<string> Lines(int from = 0) { lock (_lines) return _lines.Skip(from).ToList(); }

		/// <summary>True once every one of the lines has been reported at index from or later.</summary>
		public bool WaitFor(int from, int timeoutMs, params string[] lines)
		{
			// A fixed deadline keeps repeated wake-ups from stretching the total wait.
			DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			lock (_lines)
			{
				while (true)
				{
					// Lines are matched as a set, so order and repeats do not matter; each wake
					// rescans from the mark.
					var got = new HashSet<string>(_lines.Skip(from));
					TimeSpan left = end - DateTime.UtcNow;
					if (lines.All(got.Contains)) return true;
					if (left <= TimeSpan.Zero) return false;
					// Wait releases the lock until Add pulses it or the remaining time runs out,
					// and then the loop checks again.
					Monitor.Wait(_lines, left);
				}
			}
		}

		public void Dispose() { Vw.Dispose(); Sim.Stop(); }
	}

	public class VWProcessorTests : IClassFixture<VideoWallFixture>
	{
		readonly VideoWallFixture f;

		public VWProcessorTests(VideoWallFixture fixture)
		{
			f = fixture;
			// Access is open and the request log is empty, so each test sees only its own
			// requests.
			f.Sim.User = f.Sim.Password = null;
			f.Sim.ClearRequests();
		}

		RequestRecord Request(string method, string path, string body = null, int timeoutMs = 5000)
		{
			// Method and path must match exactly, and the body only when one is given; call sites
			// use ?. and Assert.NotNull because no match in time gives null.
			return f.Sim.WaitForRequest(r => r.Method == method && r.Path == path && (body == null || r.Body == body), timeoutMs);
		}

		void Expect(int mark, params string[] lines)
		{
			Assert.True(f.WaitFor(mark, 5000, lines), "expected " + string.Join(", ", lines) + "; got " + string.Join(" | ", f.Lines(mark)));
		}

		[Fact]
		public void ConnectPublishesDefaultNamesThenSubscribesAndSyncsWindowsAndCanvases()
		{
			var lines = f.Lines();
			int connected = lines.IndexOf("StrOut 1 = CONNECTED");
			// After CONNECTED come each window's switchable flag and source, then for each canvas
			// its mute, volume percent, volume on 0..65535 and preset. 50 percent reports as
			// 32767, which is 50 × 65535 / 100 truncated.
			Assert.Equal(Enumerable.Range(1, 4).Select(i => "StrOutArray 1[" + i + "] = Storyboard " + i), lines.Take(4));
			Assert.Equal(new[]
			{
				"StrOut 1 = CONNECTED", "DigitalOut 1 = 1",
				"DigitalOutArray 2[1] = 1", "StrOutArray 2[1] = Input1", "DigitalOutArray 2[2] = 1", "StrOutArray 2[2] = Input2",
				"DigitalOutArray 2[3] = 1", "StrOutArray 2[3] = Input3", "DigitalOutArray 2[4] = 1", "StrOutArray 2[4] = Input4",
				"DigitalOutArray 1[1] = 0", "AnalogOutArray 1[1] = 50", "AnalogOutArray 3[1] = 32767", "AnalogOutArray 2[1] = 0",
				"DigitalOutArray 1[2] = 0", "AnalogOutArray 1[2] = 50", "AnalogOutArray 3[2] = 32767", "AnalogOutArray 2[2] = 0",
			}, lines.Skip(connected).Take(18));
			// One subscriber per topic shows the driver subscribed once to each.
			Assert.Equal(1, f.Sim.SubscriberCount("CANVAS"));
			Assert.Equal(1, f.Sim.SubscriberCount("WINDOW"));
		}

		[Fact]
		public void IdleHeartbeatRepeatsTheGetsAndReportsWhichWindowsAreSwitchable()
		{
			// A label or a cropped source cannot be switched.
			lock (f.Sim.SyncRoot) { f.Sim.Windows[1].Type = "Label"; f.Sim.Windows[2].SourceCropTop = 8; }
			try
			{
				int mark = f.Mark;
				// The long timeout allows for the idle heartbeat interval before the GETs repeat.
				Assert.NotNull(Request("GET", "/api/v1/routing/canvases", timeoutMs: 75000));
				Assert.NotNull(Request("GET", "/api/v1/routing/windows"));
				// Windows is zero-based, so Windows[1] is window 2 (the label) and Windows[2] is
				// window 3 (cropped); those two report 0.
				Expect(mark, "DigitalOutArray 2[1] = 1", "DigitalOutArray 2[2] = 0", "DigitalOutArray 2[3] = 0", "DigitalOutArray 2[4] = 1");
			}
			finally
			{
				lock (f.Sim.SyncRoot) { f.Sim.Windows[1].Type = "Window"; f.Sim.Windows[2].SourceCropTop = 0; }
			}
		}

		[Fact]
		public void PresetSelectTakesTheStoryboardAndReportsItOnItsCanvas()
		{
			int mark = f.Mark;
			f.Vw.PresetSelect(3);
			Assert.Equal(200, Request("POST", "/api/v1/routing/storyboards/stbd3/Take")?.Status);
			// Storyboard 3 belongs to canvas 1, so it shows on canvas 1's preset join, 2[1].
			Expect(mark, "AnalogOutArray 2[1] = 3");
			Assert.Equal(3, f.Sim.LastTakenStoryboard);
		}

		[Fact]
		public void PresetNamesLoadForBothModels()
		{
			// A storyboard without a name keeps its default label.
			lock (f.Sim.SyncRoot) f.Sim.Storyboards[1].Name = "";
			try
			{
				int mark = f.Mark;
				f.Vw.getAllStoryboards();
				Assert.NotNull(Request("GET", "/api/v1/routing/storyboards"));
				Expect(mark, "StrOutArray 1[1] = Scene 1", "StrOutArray 1[3] = Scene 3", "StrOutArray 1[4] = Scene 4");
				// The unnamed storyboard 2 produces no line at all, so its default label stays.
				Assert.DoesNotContain(f.Lines(mark), l => l.StartsWith("StrOutArray 1[2] "));

				// Model 2 asks for the names only; starting again publishes the defaults at once and reconnects 10 s later.
				mark = f.Mark;
				// Restarting publishes the default names synchronously, which is why the lines are
				// checked here without waiting.
				f.Vw.InitializeConnections(0, VideoWallFixture.Ip, "admin", "secret", 2, 2);
				Assert.Contains("StrOutArray 1[2] = Storyboard 2", f.Lines(mark));
				f.Vw.getAllStoryboards();
				Assert.NotNull(Request("GET", "/api/v1/routing/storyboards?fields=value.Name"));
				Expect(mark, "StrOutArray 1[1] = Scene 1", "StrOutArray 1[4] = Scene 4");
				// The 25 s allows for the reconnect delay; both statuses must appear after the
				// mark, in any order.
				Assert.True(f.WaitFor(mark, 25000, "StrOut 1 = DISCONNECTED", "StrOut 1 = CONNECTED"));
				Assert.NotNull(Request("GET", "/api/v1/routing/canvases", timeoutMs: 10000));
			}
			finally
			{
				lock (f.Sim.SyncRoot) f.Sim.Storyboards[1].Name = "Scene 2";
			}
		}

		[Fact]
		public void WindowSourceSwitchesAndComesBackWithSlashes()
		{
			int mark = f.Mark;
			f.Vw.SetWindowSource(2, "HDMI.3");
			// The source is sent as given, and the feedback shows it with the dot turned into a
			// slash.
			Assert.Equal(200, Request("PUT", "/api/v1/routing/windows/window2", "{\"Input\":\"HDMI.3\"}")?.Status);
			Expect(mark, "StrOutArray 2[2] = HDMI/3");
		}

		[Fact]
		public void CanvasVolumeSetAsPercentAnalogAndStepsWithinZeroToHundred()
		{
			int mark = f.Mark;
			f.Vw.setCanvasVolume(2, 40);
			// The percent is sent unchanged and reported twice: as a percent on 1[2], and on 3[2]
			// as 40 × 65535 / 100 = 26214.
			Assert.NotNull(Request("PUT", "/api/v1/routing/canvases/Canvas2", "{\"AudioVolume\":40}"));
			Expect(mark, "AnalogOutArray 1[2] = 40", "AnalogOutArray 3[2] = 26214");
			// The analog form converts back: 13107 × 100 / 65535 = 20.
			f.Vw.setCanvasAnalogVolume(2, 13107);
			Assert.NotNull(Request("PUT", "/api/v1/routing/canvases/Canvas2", "{\"AudioVolume\":20}"));
			// A step moves one percent from the last value, so 20 becomes 21.
			f.Vw.setCanvasVolumeStep(2, "UP");
			Assert.NotNull(Request("PUT", "/api/v1/routing/canvases/Canvas2", "{\"AudioVolume\":21}"));
			f.Vw.setCanvasVolumeStep(2, "DOWN");
			// 150 is clamped to 100.
			f.Vw.setCanvasVolume(2, 150);
			Assert.NotNull(Request("PUT", "/api/v1/routing/canvases/Canvas2", "{\"AudioVolume\":100}"));
			// The step down's 20 is replaced by the 100 when both are still queued (one tag).
			Assert.InRange(f.Sim.GetRequests().Count(r => r.Body == "{\"AudioVolume\":20}"), 1, 2);
			Expect(mark, "AnalogOutArray 1[2] = 100");
			lock (f.Sim.SyncRoot) Assert.Equal(100, f.Sim.Canvases[1].AudioVolume);
		}

		[Fact]
		public void CanvasMuteAndToggleReachTheProcessorAndReportBack()
		{
			int mark = f.Mark;
			f.Vw.setCanvasMute(2, 1);
			Assert.NotNull(Request("PUT", "/api/v1/routing/canvases/Canvas2", "{\"AudioMute\":true}"));
			Expect(mark, "DigitalOutArray 1[2] = 1");
			mark = f.Mark;
			f.Vw.setCanvasMuteToggle(2);
			Assert.NotNull(Request("PUT", "/api/v1/routing/canvases/Canvas2", "{\"AudioMute\":false}"));
			Expect(mark, "DigitalOutArray 1[2] = 0");
			lock (f.Sim.SyncRoot) Assert.False(f.Sim.Canvases[1].AudioMute);
		}

		[Fact]
		public void ChangesMadeOnTheProcessorReachTheCallbacks()
		{
			int mark = f.Mark;
			// Changes made on the processor reach the driver without any command from it. Volume
			// 70 gives 45874 (70 × 65535 / 100, truncated), and storyboard 4 lands on canvas 2's
			// preset join, 2[2].
			f.Sim.SetWindowInput(3, "SDI.1");
			f.Sim.SetCanvasVolume(1, 70);
			f.Sim.SetCanvasMute(1, true);
			f.Sim.TakeStoryboard(4);
			Expect(mark, "StrOutArray 2[3] = SDI/1", "AnalogOutArray 1[1] = 70", "AnalogOutArray 3[1] = 45874", "DigitalOutArray 1[1] = 1", "AnalogOutArray 2[2] = 4");
		}

		[Fact]
		public void BasicCredentialsReachTheProcessor()
		{
			f.Sim.User = "admin";
			f.Sim.Password = "secret";
			int mark = f.Mark;
			f.Vw.PresetSelect(1);
			var take = Request("POST", "/api/v1/routing/storyboards/stbd1/Take");
			// The header must be Basic followed by the base64 of user:password in UTF-8.
			Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret")), take?.Authorization);
			Assert.Equal(200, take.Status);
			Expect(mark, "AnalogOutArray 2[1] = 1");
		}

		[Fact]
		public void ErrorStatusesChangeNoFeedbackAndTheNextCommandStillGoesOut()
		{
			int mark = f.Mark;
			// There is no storyboard 9 among the four, so the server answers 404.
			f.Vw.PresetSelect(9);
			Assert.Equal(404, Request("POST", "/api/v1/routing/storyboards/stbd9/Take")?.Status);
			f.Sim.User = "admin";
			f.Sim.Password = "other";
			// A wrong password gets 401. Neither failure may produce a preset line, as the last
			// assertion checks.
			f.Vw.PresetSelect(2);
			Assert.Equal(401, Request("POST", "/api/v1/routing/storyboards/stbd2/Take")?.Status);
			f.Sim.Password = "secret";
			// The next command still goes through, so an error status does not stall the queue.
			f.Vw.SetWindowSource(4, "DP.1");
			Expect(mark, "StrOutArray 2[4] = DP/1");
			Assert.DoesNotContain(f.Lines(mark), l => l.StartsWith("AnalogOutArray 2["));
		}

		[Fact]
		public void UnreachableProcessorDisconnectsDropsTheCommandAndResyncsWhenBack()
		{
			int mark = f.Mark;
			// Stopping the server must make the driver report DISCONNECTED and DigitalOut 1 = 0
			// within 10 s.
			f.Sim.Stop();
			try
			{
				Assert.True(f.WaitFor(mark, 10000, "StrOut 1 = DISCONNECTED", "DigitalOut 1 = 0"));
				// A command issued while disconnected is dropped: after the reconnect, no POST
				// reaches the server.
				f.Vw.PresetSelect(2);
				Thread.Sleep(1000);
			}
			finally
			{
				// Restarting in finally leaves a server for later tests even when an assertion
				// fails.
				f.Sim.Start(VideoWallFixture.Ip, 80);
			}
			Assert.True(f.WaitFor(mark, 20000, "StrOut 1 = CONNECTED", "DigitalOut 1 = 1"));
			Assert.NotNull(Request("GET", "/api/v1/routing/canvases"));
			// The resync brings a fresh canvas GET and a WebSocket subscription, and the count of
			// 1 shows one CANVAS subscription, not two.
			Assert.NotNull(f.Sim.WaitForRequest(r => r.Method == "WS" && r.Body.Contains("CANVAS"), 5000));
			Assert.Equal(1, f.Sim.SubscriberCount("CANVAS"));
			Assert.DoesNotContain(f.Sim.GetRequests(), r => r.Method == "POST");
		}

		[Fact]
		public void ConsoleCommandRunsEachDebugCommandOfTheLine()
		{
			try
			{
				// One line carries several commands separated by semicolons, with or without a
				// space. The bare "level 1" has no "debug" prefix, and Level stays at 3.
				f.Vw.ConsoleCommand("debug level 3; debug showsubsystem on;level 1");
				var status = JObject.Parse(Debug.Debug.ConsoleCommand(new[] { "debug", "api", "status" }));
				Assert.Equal(3, (int)status["Level"]);
				Assert.True((bool)status["ShowCategoryOn"]);
			}
			finally
			{
				// Debug settings are static and shared by every test, so they are reset in
				// finally.
				f.Vw.ConsoleCommand("debug level 0;debug showsubsystem off");
			}
		}

		[Fact]
		public void CwsRootListsTheRouteAndItsDebugPathAnswersJson()
		{
			using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
			string root = "http://127.0.0.1:" + HttpCwsServer.Port + "/janus2/slot1";
			// The root lists the registered paths as JSON under "paths". The debug path echoes the
			// console command and returns its output, and an unknown subpath gives 404.
			Assert.Contains("/janus2/slot1/vwprocessor", JObject.Parse(http.GetStringAsync(root).Result)["paths"].ToObject<string[]>());
			var reply = JObject.Parse(http.GetStringAsync(root + "/vwprocessor/debug?consolecommand=debug%20api%20status").Result);
			Assert.Equal("debug api status", (string)reply["consolecommand"]);
			Assert.Contains("Debug level:", (string)reply["output"]["Response"]);
			Assert.Equal(404, (int)http.GetAsync(root + "/vwprocessor/other").Result.StatusCode);
		}

		/// <summary>The library loaded afresh, as when the program starts again: its static debug settings come from the store.</summary>
		sealed class NewProgram : AssemblyLoadContext
		{
			/// <summary>
			/// Each context loads its own copies of the Janus and Crestron assemblies, so their
			/// static state starts fresh, as on a new program start.
			/// </summary>
			public NewProgram() : base(isCollectible: true) { }

			protected override Assembly Load(AssemblyName name)
			{
				// Returning null leaves every other assembly to the default context, so types such
				// as JObject stay shared with the test.
				return name.Name == "Janus" || name.Name == "Crestron" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
			}

			/// <summary>
			/// Types are found by name because the test's compile-time types belong to the default
			/// context's copies.
			/// </summary>
			Type Type(string assembly, string name) { return LoadFromAssemblyName(new AssemblyName(assembly)).GetType(name, true); }

			public void Run(params string[] consoleCommands)
			{
				var vw = (IDisposable)Activator.CreateInstance(Type("Janus", "VWProcessorSharp.VWProcessorCS"));
				var text = Type("Crestron", "Crestron.SimplSharp.SimplSharpString");
				foreach (string c in consoleCommands)
					vw.GetType().GetMethod("ConsoleCommand").Invoke(vw, new[] { Activator.CreateInstance(text, c) });
				vw.Dispose();
			}

			public JObject DebugStatus()
			{
				// Debug.ConsoleCommand is static, so Invoke gets null as its target.
				return JObject.Parse((string)Type("Janus", "Janus.Debug.Debug").GetMethod("ConsoleCommand").Invoke(null, new object[] { new[] { "debug", "api", "status" } }));
			}
		}

		[Fact]
		public void DebugPersistOnKeepsTheSettingsForANewInstance()
		{
			string dir = Path.Combine(Path.GetTempPath(), "janus-vw-" + Guid.NewGuid().ToString("N"));
			// JANUS_APP_DIR points the settings store at a fresh temp folder, and the old value is
			// restored in finally.
			string appDir = Environment.GetEnvironmentVariable("JANUS_APP_DIR");
			Environment.SetEnvironmentVariable("JANUS_APP_DIR", dir);
			try
			{
				new NewProgram().Run("debug persist on;debug level 2");
				// The store writes 2 s after a change.
				DateTime end = DateTime.UtcNow.AddSeconds(10);
				// Polls for up to 10 s for a JSON file under the folder that holds level 2. The
				// match text is Level\":2 with a backslash, so the level is found as JSON nested
				// inside a string value.
				while (!(Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*.json", SearchOption.AllDirectories).Any(p => File.ReadAllText(p).Contains("Level\\\":2"))) && DateTime.UtcNow < end)
					Thread.Sleep(100);
				// A second context starts with fresh statics and runs no commands, so level 2 and
				// PersistOn can only come from the store.
				var restarted = new NewProgram();
				restarted.Run();
				var status = restarted.DebugStatus();
				Assert.Equal(2, (int)status["Level"]);
				Assert.True((bool)status["PersistOn"]);
			}
			finally
			{
				Environment.SetEnvironmentVariable("JANUS_APP_DIR", appDir);
				// IOException is ignored during cleanup, so a file that is still held open does
				// not fail the test.
				try { Directory.Delete(dir, true); } catch (IOException) { }
			}
		}
	}
}
