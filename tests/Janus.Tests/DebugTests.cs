/*
 * Tests for the static Debug logger, driven mostly through its console commands: print and level
 * gating, subsystem patterns, the rolling trace, line truncation, persistence, usage answers, the
 * JSON "api" form and the broadcaster's HTTP port request. The settings live in static state, so
 * Dispose sends console commands that put back the defaults after each test. CaptureConsole swaps
 * Console.Out to see what a log call actually prints.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Crestron.SimplSharp.WebScripting;
using Janus.Debug;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Janus.Tests
{
	public class DebugTests : IDisposable
	{
		private static string Cmd(string line)
		{
			// ConsoleCommand takes the arguments already split, so "debug level 3" becomes three
			// words.
			return Debug.Debug.ConsoleCommand(line.Split(' '));
		}

		// What reaches the console (CrestronConsole.PrintLine writes to Console.Out) while the action runs.
		internal static string CaptureConsole(Action action)
		{
			// The saved writer is restored in finally, so a throwing action does not leave later
			// tests writing into the capture.
			var saved = System.Console.Out;
			var capture = new StringWriter();
			System.Console.SetOut(capture);
			try { action(); }
			finally { System.Console.SetOut(saved); }
			return capture.ToString();
		}

		// The debug settings are process-wide: put back the defaults after every test.
		public void Dispose()
		{
			foreach (var line in new[] { "debug print off", "debug rolling off", "debug level 0",
				"debug subsystems *", "debug maxlength 10000", "debug showsubsystem off" })
				Cmd(line);
		}

		[Fact]
		public void LevelSetByConsoleCommandShowsInStatus()
		{
			Debug.Debug.ConsoleCommand(new[] { "debug", "level", "3" });
			Assert.Contains("Debug level: 3", Debug.Debug.ConsoleCommand(new[] { "debug", "status" }));
			Debug.Debug.ConsoleCommand(new[] { "debug", "level", "0" });
		}

		[Theory]
		[InlineData(false, 4u, Debug.Debug.LEVEL_ERROR, false)]
		[InlineData(true, 1u, Debug.Debug.LEVEL_WARNING, true)]
		[InlineData(true, 1u, Debug.Debug.LEVEL_INFO, false)]
		public void LineReachesConsoleOnlyWhenPrintingAndLevelAllow(bool print, uint level, uint msgLevel, bool shown)
		{
			Cmd("debug print " + (print ? "on" : "off"));
			Cmd("debug level " + level);
			var output = CaptureConsole(() => new Debug.Debug("Gate").msg("gate line", msgLevel));
			Assert.Equal(shown, output.Contains("gate line"));
		}

		[Fact]
		public void SubsystemPatternPicksNamesAndTheirDottedChildren()
		{
			Cmd("debug print on");
			Cmd("debug level 1");
			// "Room:4" lets even verbose Room lines through. "-Room.quiet" turns off Room's
			// "quiet" child, named by the second argument to e. Neither "Roomy" nor "Other"
			// matches the pattern.
			Cmd("debug subsystems Room:4,-Room.quiet");
			var output = CaptureConsole(() =>
			{
				new Debug.Debug("Room").v("room verbose");
				new Debug.Debug("Room").e("quiet error", "quiet");
				new Debug.Debug("Roomy").e("roomy error");
				new Debug.Debug("Other").e("other error");
			});
			Assert.Contains("room verbose", output);
			Assert.DoesNotContain("quiet error", output);
			Assert.DoesNotContain("roomy error", output);
			Assert.DoesNotContain("other error", output);

			var status = Cmd("debug status");
			Assert.Contains("Debug subsystem pattern: Room:4,-Room.quiet", status);
			// Status lists each pattern entry with its level, or "off".
			Assert.Contains("  Room: 4", status);
			Assert.Contains("  Room.quiet: off", status);
		}

		[Fact]
		public void RollingTraceKeepsLinesWhilePrintingIsOff()
		{
			Cmd("debug rolling on");
			var output = CaptureConsole(() => new Debug.Debug("Trace").e("traced line"));
			// Printing is off after Dispose, so the line only reaches the rolling buffer, where it
			// carries the "E " prefix.
			Assert.DoesNotContain("traced line", output);
			Assert.Contains("E traced line", Cmd("debug rolling print"));
		}

		[Fact]
		public void RollingTraceTakesMoreBlocksWhileOn()
		{
			Cmd("debug subsystems *,rolling_trace_blocks=1");
			Cmd("debug rolling on");
			// The block count is raised while rolling is on. After 1001 lines, the last one must
			// still be in the buffer.
			Cmd("debug subsystems *,rolling_trace_blocks=2");
			var dbg = new Debug.Debug("Blocks");
			for (int i = 0; i <= 1000; i++) dbg.e("block line " + i);
			Assert.Contains("block line 1000", Cmd("debug rolling print"));
		}

		[Fact]
		public void LoggingGoesOnWhileAnotherThreadChangesTraceAndPatterns()
		{
			Cmd("debug rolling on");
			// 20000 lines across 50 subsystem names while the main thread keeps switching the
			// trace and the patterns. A fault in the logger task makes Wait throw, which fails the
			// test.
			var logger = Task.Run(() => { for (int i = 0; i < 20000; i++) new Debug.Debug("Busy" + i % 50).e("busy line"); });
			while (!logger.IsCompleted)
				foreach (var line in new[] { "debug rolling off", "debug rolling on", "debug subsystems *,Busy1:4", "debug subsystems *" })
					Cmd(line);
			Assert.True(logger.Wait(20000));
		}

		[Fact]
		public void PrintingSwitchedOnFromCodeAtStartUsesTheDefaultPattern()
		{
			// As at start: no pattern has been processed yet.
			var patterns = typeof(Debug.Debug).GetField("_subsystemPatterns", BindingFlags.NonPublic | BindingFlags.Static);
			// Setting the static pattern field to a new empty instance of its own type recreates
			// the state before any pattern was processed.
			patterns.SetValue(null, Activator.CreateInstance(patterns.FieldType));
			Debug.Debug.setPrint(true);
			Assert.Contains("fresh line", CaptureConsole(() => new Debug.Debug("Fresh").e("fresh line")));
		}

		[Fact]
		public void SubsystemNamesAreTakenLiterally()
		{
			Cmd("debug print on");
			// Both answers are joined, so the stored pattern text may appear in either. Brackets,
			// commas and plus signs in names are matched as written.
			Assert.Contains("Debug subsystem pattern: Room(,:3", Cmd("debug subsystems Room(,:3") + Cmd("debug status"));
			Cmd("debug subsystems Outer+Inner");
			Assert.Contains("nested line", CaptureConsole(() => new Debug.Debug("Outer+Inner").e("nested line")));
		}

		[Fact]
		public void PersistOffStoresNoLaterChange()
		{
			Debug.Debug.SetPersistPath("http://127.0.0.1/debugtests");
			Cmd("debug persist off");
			Cmd("debug level 2");
			// Nothing was stored since persist went off, so there is nothing to delete.
			Assert.Contains("Failed to delete persistent debug status", Cmd("debug persist off"));
		}

		[Theory]
		[InlineData("40000", 200)]
		[InlineData("abc", 404)]
		public void BroadcastPortRequestAnswers(string port, int status)
		{
			var context = new HttpCwsContext("GET", "/debug", new NameValueCollection { { "port", port } });
			DebugBroadcaster.Get().ProcessRequest(context);
			DebugBroadcaster.Get().ProcessRequest(new HttpCwsContext("GET", "/debug", new NameValueCollection { { "port", "8900" } }));
			Assert.Equal(status, context.Response.StatusCode);
		}

		[Fact]
		public void MaxLengthTruncatesLines()
		{
			Cmd("debug print on");
			Cmd("debug maxlength 8");
			var output = CaptureConsole(() => new Debug.Debug("Cut").e("0123456789"));
			// The kept text "E 012345" is eight characters including the level prefix, followed by
			// dots.
			Assert.Contains("E 012345.....", output);
			Assert.DoesNotContain("0123456789", output);
		}

		[Theory]
		[InlineData("debug frob", "Debug commands:")]
		[InlineData("debug a b c", "Debug commands:")]
		[InlineData("debug level 5", "debug level <0-4>")]
		[InlineData("debug maxlength -3", "debug maxlength <length>")]
		[InlineData("debug print maybe", "debug print <on|off>")]
		[InlineData("debug rolling x", "debug rolling <on|off|print>")]
		public void BadCommandAnswersUsage(string line, string usage)
		{
			Assert.Contains(usage, Cmd(line));
		}

		[Fact]
		public void ApiCarriesErrorsInJsonWithoutHelp()
		{
			var json = JObject.Parse(Cmd("debug api level 9"));
			Assert.Equal("debug level <0-4>", (string)json["Error"]);
			// The rejected level 9 leaves Level at 0, and errors come back in the Error field
			// instead of the help text.
			Assert.Equal(0, (int)json["Level"]);

			json = JObject.Parse(Cmd("debug api frob"));
			Assert.StartsWith("Unrecognized command:", (string)json["Error"]);
			Assert.DoesNotContain("Debug commands:", (string)json["Response"]);
		}
	}
}
