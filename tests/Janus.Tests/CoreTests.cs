/*
 * xUnit tests for the JSON-backed DataStore, the AsyncTimer, the Locker lock and TS collections,
 * and the LevelHandler volume scaler. Each test class stands alone. DataStoreTests gives every
 * test its own store name and deletes that file afterwards. The timer and level tests poll with
 * AsyncTimerTests.WaitFor rather than fixed sleeps. Where a test must show that something does not
 * happen, it sleeps a little longer after the expected event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Janus.Components;
using Janus.Persist;
using Janus.ThreadSafe;
using Janus.Timer;
using Janus.Utils;
using Xunit;
using CIO = global::Crestron.SimplSharp.CrestronIO;
using Thread = System.Threading.Thread;

namespace Janus.Tests
{
	public class DataStoreTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own prefix and file,
		/// and tests never read each other's data.
		/// </summary>
		private readonly string _name = "coretest_" + Guid.NewGuid().ToString("N") + "_";
		private string FilePath { get { return DataStore.JANUS_PERSIST_PATH + _name + DataStore.JANUS_PERSIST_FILE; } }

		public void Dispose()
		{
			// Dispose runs after each test, so the store file is removed even when an assertion
			// failed.
			if (CIO.File.Exists(FilePath)) CIO.File.Delete(FilePath);
		}

		[Fact]
		public void ValuesWrittenByTheTimerAreReadByANewInstance()
		{
			var written = new ManualResetEventSlim();
			// onDataStoreChanged is static and may fire for other stores, so only a path
			// containing this test's name releases the wait.
			DataStore.DataStoreChangedEventHandler changed = path => { if (path.Contains(_name)) written.Set(); };
			DataStore.onDataStoreChanged += changed;
			try
			{
				var a = new DataStore(_name);
				a.SetInt("n", -42);
				a.SetString("s", "hello");
				a.SetBool("b", true);
				a.SetDouble("d", 1.5);
				// Setters do not write at once: straight after four sets the file is still absent,
				// and a timer writes it later.
				Assert.False(CIO.File.Exists(FilePath));
				Assert.True(written.Wait(5000));
				a.Dispose();
			}
			finally { DataStore.onDataStoreChanged -= changed; }

			using (var b = new DataStore(_name))
			{
				int n; string s; bool flag; double d;
				Assert.True(b.GetInt("n", out n) & b.GetString("s", out s) & b.GetBool("b", out flag) & b.GetDouble("d", out d));
				Assert.Equal(Tuple.Create(-42, "hello", true, 1.5), Tuple.Create(n, s, flag, d));
				Assert.True(b.LastUpdated() > 0);
				// A key stored as a string is not returned by GetInt.
				Assert.False(b.GetInt("s", out n));
				Assert.False(b.GetString("absent", out s));
			}
		}

		[Fact]
		public void RemovalsPersistAndDisposeFlushesThePendingWrite()
		{
			// Nothing waits for the write timer here, so the next instance seeing "keep" and
			// "drop" shows that Dispose flushed the pending write.
			using (var a = new DataStore(_name))
			{
				a.SetString("keep", "1");
				a.SetString("drop", "2");
			}
			using (var b = new DataStore(_name))
			{
				Assert.True(b.DeleteValue("drop"));
				// Deleting a key that is not there returns false.
				Assert.False(b.DeleteValue("absent"));
			}
			string v;
			using (var c = new DataStore(_name))
			{
				Assert.False(c.GetString("drop", out v));
				Assert.True(c.GetString("keep", out v));
				Assert.Equal("1", v);
				// After DeleteAll, a fresh instance must find nothing at all.
				Assert.True(c.DeleteAll());
			}
			using (var d = new DataStore(_name))
				Assert.False(d.GetString("keep", out v));
		}

		[Fact]
		public void EnumeratingKeysLeavesTheStoreWritableFromOtherThreads()
		{
			using (var a = new DataStore(_name))
			{
				a.SetString("k", "v");
				// ToList walks the keys. The writer thread must then finish within 3 s, which
				// fails if the walk left the store locked.
				Assert.Contains("k", a.ToList());
				var writer = new Thread(() => a.SetString("k2", "v2")) { IsBackground = true };
				writer.Start();
				Assert.True(writer.Join(3000));
			}
		}

		[Fact]
		public void ReplaceFileReloadsTheStoreSoAPendingWriteKeepsTheReplacement()
		{
			string v;
			using (var a = new DataStore(_name))
			{
				a.SetString("old", "1");
				// ReplaceFile takes the raw file bytes, here a one-key JSON object, and reloads
				// them at once. The store then has "new" and has lost "old".
				Assert.True(a.ReplaceFile(System.Text.Encoding.UTF8.GetBytes("{\"new\":\"2\"}")));
				Assert.True(a.GetString("new", out v));
				Assert.False(a.GetString("old", out v));
			}
			// The write still pending from SetString("old") is flushed on dispose. A fresh
			// instance still sees only "new", so the flush wrote the replaced contents.
			using (var b = new DataStore(_name))
			{
				Assert.True(b.GetString("new", out v));
				Assert.False(b.GetString("old", out v));
			}
		}

		[Fact]
		public void TwoServerStoresKeepTheirOwnFiles()
		{
			// On the Server platform, store files live under <application root>/user/JanusPersist.
			var root = CIO.Path.Combine(CIO.Path.Combine(CIO.Directory.GetApplicationRootDirectory(), "user"), "JanusPersist");
			// DevicePlatform is process-wide, so the finally block puts it back to Appliance and
			// deletes both files.
			global::Crestron.SimplSharp.CrestronEnvironment.DevicePlatform = global::Crestron.SimplSharp.eDevicePlatform.Server;
			try
			{
				using (var a = new DataStore(_name + "a_")) a.SetString("k", "a");
				using (var b = new DataStore(_name + "b_"))
				{
					string v;
					// Store b uses a different name, so it cannot see the key written through a.
					Assert.False(b.GetString("k", out v));
				}
				Assert.True(CIO.File.Exists(CIO.Path.Combine(root, _name + "a_" + DataStore.JANUS_PERSIST_FILE)));
			}
			finally
			{
				global::Crestron.SimplSharp.CrestronEnvironment.DevicePlatform = global::Crestron.SimplSharp.eDevicePlatform.Appliance;
				foreach (var f in new[] { "a_", "b_" })
					if (CIO.File.Exists(CIO.Path.Combine(root, _name + f + DataStore.JANUS_PERSIST_FILE))) CIO.File.Delete(CIO.Path.Combine(root, _name + f + DataStore.JANUS_PERSIST_FILE));
			}
		}
	}

	public class AsyncTimerTests
	{
		// Timers fire on the thread pool, which a two-core machine may take a second to serve: wait
		// for what must happen, then a short while for what must not.
		internal static bool WaitFor(Func<bool> condition, int ms = 3000)
		{
			// The condition is checked once more after the loop, so a change that lands just at
			// the deadline still counts.
			var end = DateTime.UtcNow.AddMilliseconds(ms);
			while (!condition() && DateTime.UtcNow < end) Thread.Sleep(10);
			return condition();
		}

		[Fact]
		public void OneShotFiresOnce()
		{
			int n = 0;
			using (var t = new AsyncTimer("once") { Callback = _ => Interlocked.Increment(ref n) })
			{
				t.Start(30);
				Assert.True(t.Running);
				Assert.True(WaitFor(() => n > 0));
				// This waits past the point where a second firing would show; a one-shot timer
				// also reports Running false once it has fired.
				Thread.Sleep(150);
				Assert.Equal(1, n);
				Assert.False(t.Running);
			}
		}

		[Fact]
		public void RepeatFiresUntilTheCallbackStopsItAndSurvivesAThrow()
		{
			int n = 0;
			using (var t = new AsyncTimer("repeat"))
			{
				t.Callback = timer =>
				{
					// The first call throws. The repeating timer keeps going, and the third call
					// stops it from inside the callback, so the count stays at exactly 3.
					if (Interlocked.Increment(ref n) == 1) throw new InvalidOperationException("first call");
					if (n == 3) timer.Stop();
				};
				t.CreateTimerWithRepeat(20, 20);
				Assert.True(WaitFor(() => !t.Running));
				Thread.Sleep(150);
				Assert.Equal(3, n);
			}
		}

		[Fact]
		public void RestartMovesTheTimerFromTheSlowQueue()
		{
			int n = 0;
			using (var t = new AsyncTimer("moved") { Callback = _ => Interlocked.Increment(ref n) })
			{
				var started = DateTime.UtcNow;
				t.Start(1000);
				// The second Start replaces the 1000 ms schedule with a 30 ms one.
				t.Start(30);
				Assert.True(WaitFor(() => n > 0));
				// This sleeps until 1300 ms after the first Start, for example about 1220 ms if
				// the firing was seen at 80 ms. That is past where the 1000 ms schedule would have
				// fired, so a count of 1 shows it was dropped.
				Thread.Sleep(Math.Max(0, 1300 - (int)(DateTime.UtcNow - started).TotalMilliseconds));
				Assert.Equal(1, n);
			}
		}

		[Theory]
		[InlineData("stop")]
		[InlineData("no callback")]
		public void TimerThatIsStoppedOrHasNoCallbackNeverFires(string how)
		{
			int n = 0;
			var t = new AsyncTimer(how);
			if (how != "no callback") t.Callback = _ => Interlocked.Increment(ref n);
			t.Start(30);
			if (how == "stop") t.Stop();
			// Running is false both after Stop and for a timer started with no callback.
			Assert.False(t.Running);
			Thread.Sleep(200);
			Assert.Equal(0, n);
		}
	}

	public class SyncTests
	{
		// Runs the body on two threads at once; a fault on either fails the test.
		private static void Twice(Action<int> body)
		{
			// Both threads write this field, so only one fault is kept, but any fault fails the
			// assertion at the end.
			Exception fault = null;
			var threads = Enumerable.Range(0, 2).Select(i => new Thread(() =>
			{
				try { body(i); } catch (Exception ex) { fault = ex; }
			})).ToList();
			threads.ForEach(t => t.Start());
			threads.ForEach(t => t.Join());
			Assert.Null(fault);
		}

		[Fact]
		public void LockerSerialisesReadModifyWrite()
		{
			var locker = new Locker("count");
			int counter = 0;
			Twice(_ =>
			{
				for (int i = 0; i < 20000; i++)
					using (locker.Acquire()) { var c = counter; counter = c + 1; }
			});
			Assert.Equal(40000, counter);
		}

		[Fact]
		public void LockerIsReentrantAndHeldUntilEveryLevelIsReleased()
		{
			var locker = new Locker("nested");
			var entered = new ManualResetEventSlim();
			// The same thread takes the lock twice. The other thread stays blocked after the inner
			// release and only enters once the outer one is released.
			var outer = locker.Acquire();
			var inner = locker.Acquire();
			var other = new Thread(() => { using (locker.Acquire()) entered.Set(); });
			other.Start();
			Assert.False(entered.Wait(100));
			inner.Dispose();
			Assert.False(entered.Wait(100));
			outer.Dispose();
			Assert.True(entered.Wait(2000));
			other.Join();
		}

		[Fact]
		public void TSListEnumerationHoldsOffWritersUntilDone()
		{
			var list = new TSList<int>(Enumerable.Range(0, 50));
			var started = new ManualResetEventSlim();
			int seen = 0;
			Twice(t =>
			{
				if (t == 0)
					foreach (var x in list) { started.Set(); Thread.Sleep(2); seen++; }
				else
				{
					started.Wait();
					for (int i = 0; i < 100; i++) list.Add(i);
				}
			});
			Assert.Equal(50, seen);
			Assert.Equal(150, list.Count);
		}

		[Fact]
		public void TSDictionaryTakesAddsAndHeldUpdatesFromTwoThreads()
		{
			var dict = new TSDictionary<string, int>();
			Twice(t =>
			{
				for (int i = 0; i < 10000; i++)
				{
					// Keys such as "0:5" and "1:5" never clash, so each thread adds 10000 and the
					// count is 20000 plus the single "total" key.
					dict.Add(t + ":" + i, i);
					// Acquire holds the lock across the read and the write of "total", so none of
					// the 20000 increments is lost.
					using (dict.Acquire())
					{
						int v;
						dict["total"] = dict.TryGetValue("total", out v) ? v + 1 : 1;
					}
				}
			});
			Assert.Equal(20001, dict.Count);
			Assert.Equal(20000, dict["total"]);
			Assert.True(dict.ContainsKey("1:9999"));
		}

		[Fact]
		public void TSDictionaryKeysAndValuesWalkedWithoutUsingLeaveTheLockFree()
		{
			var dict = new TSDictionary<string, int>();
			dict.Add("a", 1);
			foreach (var k in dict.Keys) Assert.Equal("a", k);
			foreach (var v in dict.Values) Assert.Equal(1, v);
			Assert.True(dict.Keys.Count == 1);
			// The write from another task must finish within 2 s, which fails if walking Keys or
			// Values left the lock held.
			Assert.True(System.Threading.Tasks.Task.Run(() => dict["b"] = 2).Wait(2000));
		}
	}

	public class LevelHandlerTests
	{
		// A Blaze zone: native 0..80.
		private static LevelHandler Zone(List<float> outputs, List<float> feedback, LevelHandler.ScaleType scale = LevelHandler.ScaleType.LINEAR)
		{
			// Range 0..80. For example, native 60 is 75 percent and 0.75 × 65535 gives analog
			// 49151.
			var h = new LevelHandler(0, 80, scale);
			h.onOutputLevelChange = outputs.Add;
			h.onFeedbackLevelChange = feedback.Add;
			return h;
		}

		[Theory]
		[InlineData("native", 60, 60, 75, 49151)]
		[InlineData("native", 95, 80, 100, 65535)]
		[InlineData("native", -5, 0, 0, 0)]
		[InlineData("percent", 50, 40, 50, 32767)]
		[InlineData("analog", 65535, 80, 100, 65535)]
		[InlineData("log percent", 10, 40, 10, 255)]
		[InlineData("log percent", 0, 0, 1, 1)]
		[InlineData("log analog", 256, 40, 10, 255)]
		public void SetsAndReportsTheLevelInEachScale(string how, float input, float level, int percent, int analog)
		{
			var outputs = new List<float>();
			// The "log" prefix picks the scale and the suffix picks the setter, so a single case
			// table covers all three input kinds.
			bool log = how.StartsWith("log");
			using (var h = Zone(outputs, new List<float>(), log ? LevelHandler.ScaleType.LOGARITHMIC : LevelHandler.ScaleType.LINEAR))
			{
				if (how.EndsWith("native")) h.Level = input;
				else if (how.EndsWith("percent")) h.SetPercentLevel = input;
				else h.SetAnalogLevel = input;
				// Each set sends exactly one output level.
				Assert.Equal(new[] { level }, outputs);
				Assert.Equal(level, h.Level);
				Assert.Equal(percent, h.PercentLevel);
				Assert.Equal(analog, h.AnalogLevel);
			}
		}

		[Fact]
		public void FeedbackIsHeldWhileTheThrottleRuns()
		{
			var outputs = new List<float>();
			var feedback = new List<float>();
			using (var unwired = new LevelHandler(0, 80))
			{
				unwired.Level = 40;
				// With no onOutputLevelChange wired, setting Level leaves it at 0.
				Assert.Equal(0, unwired.Level);
			}
			using (var h = Zone(outputs, feedback))
			{
				h.LevelUpdateThrottleTime = 100;
				h.Level = 40;
				// Within the 100 ms throttle after a set, a device report of 38 is held back:
				// Level stays 40 and feedback shows only 40 until the throttle ends.
				h.UpdateLevelToActualValue(38);
				Assert.Equal(40, h.Level);
				Assert.Equal(new float[] { 40 }, feedback);
				Assert.True(AsyncTimerTests.WaitFor(() => feedback.Count > 1));
				Assert.Equal(new float[] { 40, 38 }, feedback);
				Assert.Equal(38, h.Level);
				// Once the throttle has run out, a report is passed through at once.
				h.UpdateLevelToActualValue(30);
				Assert.Equal(30, feedback.Last());
			}
		}

		[Theory]
		[InlineData(true, 60, new float[] { 70, 80 })]
		[InlineData(false, 20, new float[] { 10, 0 })]
		public void RampStepsToTheLimitAndStops(bool up, float from, float[] expected)
		{
			var outputs = new List<float>();
			using (var h = Zone(outputs, new List<float>()))
			{
				h.Step = 10;
				h.RampRate = 30;
				// ForceLevel sends no output, so only the ramp steps are recorded. Stepping by 10
				// stops at the limit: 60 goes to 70 and 80, and 20 goes to 10 and 0.
				h.ForceLevel = from;
				if (up) h.RampUp(); else h.RampDown();
				Assert.True(AsyncTimerTests.WaitFor(() => outputs.Count >= expected.Length));
				// The extra wait shows that no further step follows once the limit is reached.
				Thread.Sleep(150);
				Assert.Equal(expected, outputs);
			}
		}

		[Fact]
		public void StopRampEndsTheRamp()
		{
			var outputs = new List<float>();
			using (var h = Zone(outputs, new List<float>()))
			{
				h.RampRate = 200;
				h.ForceLevel = 40;
				h.RampUp();
				h.StopRamp();
				Thread.Sleep(400);
				// RampUp sends its first step, 40 to 41, at once, and StopRamp ends the ramp
				// before the next step is due.
				Assert.Equal(new float[] { 41 }, outputs);
			}
		}
	}
}
