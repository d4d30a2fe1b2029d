using System;
using System.IO;
using Janus.Debug;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Janus.Tests
{
	public class DebugTests : IDisposable
	{
		private static string Cmd(string line)
		{
			return Debug.Debug.ConsoleCommand(line.Split(' '));
		}

		// What reaches the console (CrestronConsole.PrintLine writes to Console.Out) while the action runs.
		internal static string CaptureConsole(Action action)
		{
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
			Assert.Contains("  Room: 4", status);
			Assert.Contains("  Room.quiet: off", status);
		}

		[Fact]
		public void RollingTraceKeepsLinesWhilePrintingIsOff()
		{
			Cmd("debug rolling on");
			var output = CaptureConsole(() => new Debug.Debug("Trace").e("traced line"));
			Assert.DoesNotContain("traced line", output);
			Assert.Contains("E traced line", Cmd("debug rolling print"));
		}

		[Fact]
		public void MaxLengthTruncatesLines()
		{
			Cmd("debug print on");
			Cmd("debug maxlength 8");
			var output = CaptureConsole(() => new Debug.Debug("Cut").e("0123456789"));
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
			Assert.Equal(0, (int)json["Level"]);

			json = JObject.Parse(Cmd("debug api frob"));
			Assert.StartsWith("Unrecognized command:", (string)json["Error"]);
			Assert.DoesNotContain("Debug commands:", (string)json["Response"]);
		}
	}
}
