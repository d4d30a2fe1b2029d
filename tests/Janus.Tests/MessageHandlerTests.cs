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

		public static LineHandler Over(int port)
		{
			var tcp = new TCPSocketClient();
			tcp.Initialise("127.0.0.1", port, 1024);
			var h = new LineHandler();
			h.Initialize(tcp);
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
				dev.Answer = l => l == "X" ? (++x == 3 ? "ok\n" : null) : (++y == 3 ? "ok\n" : null);
				h.AddMessage(LineHandler.M("X", 300, 2));
				h.OpenComms();
				Expect(dev.Seen, "1:X", "1:X", "1:X");
				Expect(h.Lines, "X>ok");
				// Once the queue has run empty, X has left the retry list that a reconnect re-sends.
				Assert.True(System.Threading.SpinWait.SpinUntil(() => h._currentMessage == null, Loop.WaitMs));
				h.AddMessage(LineHandler.M("Y", 300, 1));
				Expect(dev.Seen, "1:Y", "1:Y", "1:closed", "2:Y");
				Expect(h.Lines, "Y>ok");
			}
		}

		[Fact]
		public void ReconnectsAfterRefusalAndResendsAfterPeerClose()
		{
			int port = Loop.FreeTcpPort(), z = 0;
			using (var h = LineHandler.Over(port))
			{
				h.AddMessage(LineHandler.M("Z", 10000));
				h.OpenComms();
				System.Threading.Thread.Sleep(700);
				// The device drops the first connection on receiving Z; Z goes again on the next.
				using (var dev = new LineDevice(port) { Answer = l => ++z == 1 ? LineDevice.Close : "ok\n" })
				{
					Expect(dev.Seen, "1:Z", "1:closed", "2:Z");
					Expect(h.Lines, "Z>ok");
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
				// A new block replaces a queued block with the same tag.
				h.AddMessageSequence(new[] { LineHandler.M("a"), LineHandler.M("b"), LineHandler.M("c") }, "seq");
				h.AddMessageSequence(new[] { LineHandler.M("d"), LineHandler.M("e") }, "seq");
				h.OpenComms();
				Expect(dev.Seen, "1:urgent", "1:low", "1:d", "1:e");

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
	}
}
