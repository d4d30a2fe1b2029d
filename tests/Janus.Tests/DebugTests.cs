using Janus.Debug;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Janus.Tests
{
	public class DebugTests
	{
		[Fact]
		public void LevelSetByConsoleCommandShowsInStatus()
		{
			Debug.Debug.ConsoleCommand(new[] { "debug", "level", "3" });
			Assert.Contains("Debug level: 3", Debug.Debug.ConsoleCommand(new[] { "debug", "status" }));
			Debug.Debug.ConsoleCommand(new[] { "debug", "level", "0" });
		}

		[Fact]
		public void ApiStatusAnswersJson()
		{
			var json = JObject.Parse(Debug.Debug.ConsoleCommand(new[] { "debug", "api", "status" }));
			Assert.Contains("Debug level:", (string)json["Response"]);
		}
	}
}
