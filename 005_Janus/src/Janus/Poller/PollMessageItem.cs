namespace Janus.Poller
{
	/// <summary>
	/// A 'Message' to be polled at regular intervals, with an number indicating the repeat
	/// mode which can be POLL_DISABLE, POLL_SINGLE or POLL_REPEAT (on repeat).
	/// </summary>
	public class PollMessageItem
	{
		/// <summary>
		/// Actual data that is sent in the poll request.
		/// </summary>
        public Janus.MessageHandler.MessageItem Msg { get; set; }

		/// <summary>
		/// Identifies this poll request for changing repeat status, removing or adding
		/// to the poll queue
		/// </summary>
		public string Tag { get; set; }

		/// <summary>
		/// The queue priority of the poll queue (normally Poller.PRIORITY_HIGH or Poller.PRIORITY_LOW).
		/// </summary>
		public int Priority { get; set; }

		/// <summary>
		/// Repeat status of this poll item - can be POLL_DISABLE, POLL_SINGLE or POLL_REPEAT.
		/// </summary>
		public int Repeat { get; set; }

		/// <summary>
		/// Construct a 'Poll' object or 'request' that can be placed onto the poll queue
		/// and sent at the appropriate time.
		/// </summary>
		/// <param name="messageItem">Data object to be sent - eg serial expression or http request.</param>
		/// <param name="tag">An identifier for the poll request, used to add, remove and change repeat status.</param>
		/// <param name="priority">The poll priority - normally Poller.PRIORITY_HIGH or Poller.PRIORITY_LOW, </param>
		/// <param name="repeat">An identifier for the repeat mode - normally Poller.POLL_DISABLE, POLL_SINGLE or POLL_REPEAT</param>
        public PollMessageItem(Janus.MessageHandler.MessageItem messageItem, string tag,
			int priority, int repeat) 
		{
			// Priority and repeat are stored as given; the Poller's Add is what clamps priority
			// into range.
			Msg      = messageItem;
			Tag      = tag;
			Priority = priority;
			// The Poller changes Repeat after use: a single poll turns itself disabled once it has
			// been returned.
			Repeat   = repeat;
		}

		public override string ToString ()
		{
			return string.Format ("Tag : {0} - Repeat : {1}", this.Tag, this.Repeat);
		}
	}
}
