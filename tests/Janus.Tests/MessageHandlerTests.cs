using System.Collections.Concurrent;
using System.Linq;
using Janus.Comms;
using Janus.MessageHandler;
using Xunit;
using JPoller = Janus.Poller.Poller;

namespace Janus.Tests
{
	/// <summary>
	/// A line protocol over TCPSocketClient: each reply line is recorded as "sent>line". A line
	/// starting '+' is unsolicited, one starting '-' has more to come; any other answers the message.
	/// </summary>
	class LineHandler : MessageHandler.MessageHandler
	{
		public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
		public JPoller Polls;

		LineHandler()
		{
			CONNECTION_TIMEOUT = 1500;
			DEFERRED_CONNECT_TIME = 200;
			PING_TIME_PERIOD = 0;
		}

		/// <summary>With spacing, text goes a character at a time, each released by an echo or, with
		/// no echo, by the echo timer of spacingMs.</summary>
		public static LineHandler Over(int port, bool spacing = false, int spacingMs = 0)
		{
			var tcp = new TCPSocketClient();
			tcp.Initialise("127.0.0.1", port, 1024);
			var h = new LineHandler();
			h.ECHO_CHAR_CONNECTION_TIMEOUT = spacingMs;
			h.Initialize(tcp, false, spacing);
			return h;
		}

		public static MessageItem M(string text, int timeout = 3000, int retries = 0)
		{
			return new MessageItem(text + "\n", timeout, retries);
		}

		protected override string OnHandleInput(string buffer, MessageItem lastSent, out bool more, out bool async)
		{
			int nl = buffer.IndexOf('\n');
			more = async = false;
			if (nl < 0) return null;
			string line = buffer.Substring(0, nl);
			async = line.StartsWith("+");
			more = line.StartsWith("-");
			Lines.Add((lastSent?.Message as string)?.TrimEnd('\n') + ">" + line);
			return buffer.Substring(nl + 1);
		}

		protected override void SendNextPoll()
		{
			var poll = Polls?.GetNextPollMessage();
			if (poll != null) AddMessage(poll.Msg);
		}

	}

	/// <summary>A handler that keeps the base class's input parser.</summary>
	class PlainHandler : MessageHandler.MessageHandler
	{
		public PlainHandler(int port)
		{
			PING_TIME_PERIOD = 0;
			var tcp = new TCPSocketClient();
			tcp.Initialise("127.0.0.1", port, 1024);
			Initialize(tcp);
		}
	}

	public class MessageHandlerTests
	{
		static void Expect(BlockingCollection<string> items, params string[] expected)
		{
			Assert.Equal(expected, expected.Select(e => items.Next()).ToArray());
		}

		[Fact]
		public void QueuedRequestsAreAnsweredInTurn()
		{
			using (var dev = new LineDevice { Answer = l => "ok " + l + "\n" })
			using (var h = LineHandler.Over(dev.Port))
			{
				h.AddMessage(LineHandler.M("A"));
				h.AddMessage(LineHandler.M("B"));
				h.OpenComms();
				Expect(dev.Seen, "1:A", "1:B");
				Expect(h.Lines, "A>ok A", "B>ok B");
				h.Dispose();
				Expect(dev.Seen, "1:closed");
			}
		}

		[Fact]
		public void UnsolicitedAndPartialRepliesHoldTheQueue()
		{
			using (var dev = new LineDevice { Answer = l => l == "C" ? "+event\n-part\n" : "ok\n" })
			using (var h = LineHandler.Over(dev.Port))
			{
				h.AddMessage(LineHandler.M("C"));
				h.AddMessage(LineHandler.M("D"));
				h.OpenComms();
				Expect(dev.Seen, "1:C");
				Expect(h.Lines, "C>+event", "C>-part");
				Assert.True(dev.Seen.Quiet(300));
				dev.Send("done\n");
				Expect(h.Lines, "C>done");
				Expect(dev.Seen, "1:D");
			}
		}

		[Fact]
		public void TimedOutMessagesAreRetriedThenTheConnectionIsRenewed()
		{
			int x = 0, y = 0;
			using (var dev = new LineDevice())
			using (var h = LineHandler.Over(dev.Port))
			{
				// X is answered on its third sending; Y only on a new connection after its retry.
				dev.Answer = l => l == "X" ? (++x == 3 ? "ok\n" : null) : l == "Y" ? (++y == 3 ? "ok\n" : null) : "ok\n";
				h.AddMessage(LineHandler.M("X", 300, 2));
				h.OpenComms();
				Expect(dev.Seen, "1:X", "1:X", "1:X");
				Expect(h.Lines, "X>ok");
				// Once the queue has run empty, X has left the retry list that a reconnect re-sends.
				Assert.True(System.Threading.SpinWait.SpinUntil(() => h._currentMessage == null, Loop.WaitMs));
				// V, queued behind Y, follows it on the new connection.
				h.AddMessage(LineHandler.M("Y", 300, 1));
				h.AddMessage(LineHandler.M("V"));
				Expect(dev.Seen, "1:Y", "1:Y", "1:closed", "2:Y", "2:V");
				Expect(h.Lines, "Y>ok", "V>ok");
			}
		}

		[Fact]
		public void ReconnectsAfterRefusalAndResendsAfterPeerClose()
		{
			int port = Loop.FreeTcpPort(), z = 0;
			using (var h = LineHandler.Over(port))
			{
				h.AddMessage(LineHandler.M("Y", 10000));
				h.AddMessage(LineHandler.M("Z", 10000));
				h.AddMessage(LineHandler.M("W", 10000));
				h.OpenComms();
				System.Threading.Thread.Sleep(700);
				// The device drops the first connection on receiving Z; Z goes again on the next, ahead
				// of W still queued, and Y, answered already, does not.
				using (var dev = new LineDevice(port) { Answer = l => l == "Z" && ++z == 1 ? LineDevice.Close : "ok\n" })
				{
					Expect(dev.Seen, "1:Y", "1:Z", "1:closed", "2:Z", "2:W");
					Expect(h.Lines, "Y>ok", "Z>ok", "W>ok");
				}
			}
		}

		[Fact]
		public void QueueOrderFollowsPriorityAndBlockTags()
		{
			using (var dev = new LineDevice { Answer = l => l == "f" ? null : "ok\n" })
			using (var h = LineHandler.Over(dev.Port))
			{
				h.AddMessage(LineHandler.M("low"));
				var urgent = LineHandler.M("urgent");
				urgent.Priority = 5;
				h.AddMessage(urgent);
				// A tagged message replaces a queued one with its tag.
				h.AddMessage(new MessageItem("v1\n", "vol", 3000));
				h.AddMessage(new MessageItem("v2\n", "vol", 3000));
				// A new block replaces a queued block with the same tag.
				h.AddMessageSequence(new[] { LineHandler.M("a"), LineHandler.M("b"), LineHandler.M("c") }, "seq");
				h.AddMessageSequence(new[] { LineHandler.M("d"), LineHandler.M("e") }, "seq");
				h.OpenComms();
				Expect(dev.Seen, "1:urgent", "1:low", "1:v2", "1:d", "1:e");

				// A block already started is finished before the next one with its tag.
				h.AddMessageSequence(new[] { LineHandler.M("f"), LineHandler.M("g"), LineHandler.M("h") }, "seq");
				Expect(dev.Seen, "1:f");
				h.AddMessageSequence(new[] { LineHandler.M("i"), LineHandler.M("j") }, "seq");
				dev.Send("ok\n");
				Expect(dev.Seen, "1:g", "1:h", "1:i", "1:j");
			}
		}

		[Fact]
		public void PollsGoOutWhenTheQueueRunsEmpty()
		{
			using (var dev = new LineDevice { Answer = l => "ok\n" })
			using (var h = LineHandler.Over(dev.Port))
			{
				h.Polls = new JPoller();
				h.Polls.Add(LineHandler.M("P1"), "p1", JPoller.PRIORITY_HIGH, JPoller.POLL_SINGLE);
				h.Polls.Add(LineHandler.M("P2"), "p2", JPoller.PRIORITY_LOW, JPoller.POLL_SINGLE);
				h.AddMessage(LineHandler.M("M"));
				h.OpenComms();
				Expect(dev.Seen, "1:M", "1:P1", "1:P2");
				Assert.True(dev.Seen.Quiet(300));
			}
		}

		[Fact]
		public void UnansweredMessagesTimeOutWithCharacterSpacingOrTheBaseParser()
		{
			using (var dev = new LineDevice())
			using (var h = LineHandler.Over(dev.Port, spacing: true, spacingMs: 20))
			{
				// Bytes go whole, and their timeout moves the queue on.
				h.AddMessage(new MessageItem(Loop.Bytes("A\n"), 300, MessageHandlerBase.EXPECT_NO_RESPONSE));
				h.AddMessage(new MessageItem(Loop.Bytes("B\n"), 300, MessageHandlerBase.EXPECT_NO_RESPONSE));
				// Without echo each character follows the last after spacingMs; with the timer
				// inhibited the text is never timed out.
				h.AddMessage(new MessageItem("CD\n", 300, 0) { InhibitTimer = true });
				h.OpenComms();
				Expect(dev.Seen, "1:A", "1:B", "1:CD");
				Assert.True(dev.Seen.Quiet(700));
			}
			using (var dev = new LineDevice { Answer = l => "ok\n" })
			using (var h = new PlainHandler(dev.Port))
			{
				// The base parser takes no reply, so E's timeout sends F.
				h.AddMessage(new MessageItem("E\n", 300, MessageHandlerBase.EXPECT_NO_RESPONSE));
				h.AddMessage(new MessageItem("F\n", 300, MessageHandlerBase.EXPECT_NO_RESPONSE));
				h.OpenComms();
				Expect(dev.Seen, "1:E", "1:F");
			}
		}
	}

	public class PollerTests
	{
		[Fact]
		public void PrioritiesAndRepeatModesSetTheOrder()
		{
			var p = new JPoller();
			foreach (var (tag, prio, mode) in new[] {
				("H1", JPoller.PRIORITY_HIGH, JPoller.POLL_REPEAT), ("H2", JPoller.PRIORITY_HIGH, JPoller.POLL_REPEAT),
				("X", JPoller.PRIORITY_HIGH, JPoller.POLL_SINGLE), ("L1", JPoller.PRIORITY_LOW, JPoller.POLL_REPEAT),
				("D", JPoller.PRIORITY_LOW, JPoller.POLL_DISABLE) })
				p.Add(new MessageItem(tag), tag, prio, mode);
			string Next(int n) => string.Join(" ", Enumerable.Range(0, n).Select(_ => p.GetNextPollMessage().Tag));

			// Until a full cycle high and low take turns; the single poll goes once, the disabled never.
			Assert.Equal("H1 L1 H2 L1 X", Next(5));
			Assert.True(p.PollCycleComplete());
			// Then ten high polls go out for each low one.
			Assert.Equal("H1 H2 H1 H2 H1 H2 H1 H2 H1 L1", Next(10));
			Assert.True(p.ChangeMessageRepeatMode("D", JPoller.POLL_REPEAT));
			p.Remove("H2");
			Assert.Equal("H1 H1 H1 H1 H1 H1 H1 H1 H1 H1 D", Next(11));
		}

		[Fact]
		public void ACycleCompletesAfterEverySingleItemRetired()
		{
			var p = new JPoller();
			p.Add(new MessageItem("S"), "S", JPoller.PRIORITY_HIGH, JPoller.POLL_SINGLE);
			Assert.Equal("S", p.GetNextPollMessage().Tag);
			Assert.True(p.PollCycleComplete());
			p.Add(new MessageItem("H"), "H", JPoller.PRIORITY_HIGH, JPoller.POLL_REPEAT);
			Assert.Equal("H", p.GetNextPollMessage().Tag);
			Assert.True(p.PollCycleComplete());
		}
	}
}
